/*
 * Checks and orders three-part numeric versions. Re allows one to five digits per part. Compare
 * splits each string on dots and compares the first three parts as integers, returning at the
 * first difference, so 1.10.0 ranks above 1.9.0.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CydaRo
{
    internal static class Versions
    {
        public static readonly Regex Re = new Regex(@"^\d{1,5}\.\d{1,5}\.\d{1,5}$");

        // -1 / 0 / 1
        public static int Compare(string a, string b)
        {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < 3; i++)
            {
                int c = int.Parse(x[i], CultureInfo.InvariantCulture)
                    .CompareTo(int.Parse(y[i], CultureInfo.InvariantCulture));
                if (c != 0)
                    return c;
            }
            return 0;
        }
    }
}
