// Stand-in for the product's own setup, LorsaLor-Setup-X.Y.Z.exe: registers "LorsaLor X.Y.Z"
// for this user in HKCU's Uninstall list, as the real setup leaves it, and exits 0.
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class Setup
{
  private static int Main()
  {
    string version = Regex.Match(Assembly.GetEntryAssembly().Location, @"LorsaLor-Setup-(\d+\.\d+\.\d+)\.exe$").Groups[1].Value;
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorsaLor"))
    {
      k.SetValue("DisplayName", "LorsaLor " + version);
      k.SetValue("DisplayVersion", version);
    }
    return 0;
  }
}
