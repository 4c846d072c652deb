/*
 * Checks an installer file's Authenticode signature through WinVerifyTrust and reads the signing
 * certificate's subject name and country. Call copies the file path into unmanaged memory, points
 * a WinTrustData block at it and asks WinTrust for a verdict with no UI. Verify runs that with
 * revocation checks first. Signer works on its own from the certificate embedded in the file.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CydaRo
{
    // WinTrust 로 설치 파일의 서명을 확인한다.
    internal static class Authenticode
    {
        // CRYPT_E_REVOCATION_OFFLINE
        private const int RevocationOffline = unchecked((int)0x80092013);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustFileInfo
        {
            /// <summary>
            /// The native side uses cbStruct to know how large a block the caller passed, so it
            /// holds the marshalled size.
            /// </summary>
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private sealed class WinTrustData
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = 2; // WTD_UI_NONE
            public uint fdwRevocationChecks;
            public uint dwUnionChoice = 1; // WTD_CHOICE_FILE
            public IntPtr pFile;
            public uint dwStateAction; // WTD_STATEACTION_IGNORE
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings = IntPtr.Zero;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid action,
            [In] WinTrustData data);

        private static readonly Guid GenericVerifyV2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private static int Call(string path, bool revocation)
        {
            WinTrustFileInfo info = new WinTrustFileInfo();
            info.pcwszFilePath = path;
            // WinTrustData carries the file-info block only as a raw pointer in pFile, so the
            // block must live in unmanaged memory.
            IntPtr buf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(info, buf, false);
                WinTrustData data = new WinTrustData();
                data.pFile = buf;
                // With revocation off, both the check flag and the provider flag are zero, so no
                // revocation lookup is made on the second try.
                data.fdwRevocationChecks = (uint)(revocation ? 1 : 0);
                data.dwProvFlags = (uint)(revocation ? 0x80 : 0); // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, data);
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
                // made, and it runs before the block itself is released, even if WinVerifyTrust
                // throws.
                Marshal.DestroyStructure(buf, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(buf);
            }
        }

        // 0 이 정상. 폐기 확인이 닿지 않아 실패하면 폐기 확인을 끄고 한 번 더 본다.
        public static int Verify(string path)
        {
            int hr = Call(path, true);
            if (hr == RevocationOffline)
                hr = Call(path, false);
            return hr;
        }

        // 서명자 이름과 국가. 서명이 없거나 읽지 못하면 null.
        public static string[] Signer(string path)
        {
            try
            {
                X509Certificate2 c =
                    new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                string name = c.GetNameInfo(X509NameType.SimpleName, false);
                string country = "";
                // The subject is decoded one RDN per line. Each line starting with C= overwrites
                // country, so the last country entry wins, and country stays empty when there is
                // none.
                foreach (string part in c.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines)
                             .Split('\n'))
                {
                    string t = part.Trim();
                    if (t.StartsWith("C=", StringComparison.Ordinal))
                        country = t.Substring(2);
                }
                return new string[] { name ?? "", country };
            }
            catch (CryptographicException)
            {
                // A file with no embedded signature makes CreateFromSignedFile throw here, which
                // is how callers get null for unsigned files.
                return null;
            }
        }
    }
}
