/*
 * Runs FetchManifest against the latest.json written by the serve script, changing one part of
 * that file's text at a time and checking which BootFailure code comes back. Env.Serve rewrites a
 * validly signed manifest, so each edit starts from a good file. Registry entries are removed or
 * written where the installed version decides the result.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CydaRo
{
    // FetchManifest: stubs/serve 가 서명한 latest.json 을 받아들이고, 모양·서명·버전이 어긋나면 막는다.
    [Collection("serve")]
    public class ManifestTests
    {
        private static string Fetch()
        {
            return new Installer().FetchManifest().Version;
        }

        private static void Edit(string from, string to)
        {
            string json = File.ReadAllText(Env.Latest);
            // Asserting that the text is present stops an edit that changes nothing from passing
            // unnoticed.
            Assert.Contains(from, json);
            File.WriteAllText(Env.Latest, json.Replace(from, to));
        }

        [Fact]
        public void SignedManifestFromTheSetServerIsAcceptedAndLogged()
        {
            Env.Serve("1.2.3");
            Env.Uninstall();
            Assert.Equal("1.2.3", Fetch());
            Assert.Contains(" manifest 1.2.3 installed none",
                File.ReadAllText(Path.Combine(Path.GetTempPath(), "LorsaLor-Setup.log")));
        }

        [Fact]
        public void SignatureIsCheckedAndCurrentKeySignatureComesFirst()
        {
            Env.Serve("1.2.3");
            Env.Uninstall();
            string good = File.ReadAllText(Env.Latest);
            // 23 is the length of the quoted key with its colon and opening quote; 88 characters
            // is the Base64 length of a 64-byte Ed25519 signature.
            string sig = good.Substring(good.IndexOf("\"currentKeySignature\":\"", StringComparison.Ordinal) + 23, 88);
            // Changing only the first character spoils the signature but keeps its length and
            // Base64 form.
            string bad = (sig[0] == 'A' ? "B" : "A") + sig.Substring(1);

            Edit(sig, bad);
            Assert.Equal("signature", Env.Fails(() => Fetch()));
            // signature 에 맞는 서명이 있어도 currentKeySignature 가 틀리면 막는다.
            Edit("\"currentKeySignature\"", "\"signature\":\"" + sig + "\",\"currentKeySignature\"");
            Assert.Equal("signature", Env.Fails(() => Fetch()));
            // A wrong signature field next to a correct currentKeySignature is not checked, so the
            // manifest is accepted.
            File.WriteAllText(Env.Latest, good.Replace("\"currentKeySignature\"", "\"signature\":\"" + bad + "\",\"currentKeySignature\""));
            Assert.Equal("1.2.3", Fetch());
            // currentKeySignature 가 없을 때만 signature 를 본다.
            File.WriteAllText(Env.Latest, good.Replace("\"currentKeySignature\"", "\"signature\""));
            Assert.Equal("1.2.3", Fetch());
        }

        [Fact]
        public void SetupNameMustMatchTheVersion()
        {
            Env.Serve("1.2.3");
            // A setup name that names another version is refused with the server code.
            Edit("\"setup\":\"LorsaLor-Setup-1.2.3.exe\"", "\"setup\":\"LorsaLor-Setup-1.2.4.exe\"");
            Assert.Equal("server", Env.Fails(() => Fetch()));
        }

        [Fact]
        public void VersionBelowTheFloorOrTheInstalledOneIsRefused()
        {
            Env.Uninstall();
            // 0.0.52 is below the lowest version the installer accepts, so the result is floor.
            Env.Serve("0.0.52");
            Assert.Equal("floor", Env.Fails(() => Fetch()));
            Env.Serve("1.2.3");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorsaLor"))
            {
                // 1.10.0 shows that versions compare by number: as text, "1.10.0" would sort below
                // "1.2.3".
                k.SetValue("DisplayName", "LorsaLor 1.10.0");
                k.SetValue("DisplayVersion", "1.10.0");
            }
            Assert.Equal("rollback", Env.Fails(() => Fetch()));
            Env.Uninstall();
        }

        [Fact]
        public void MissingManifestIsServerAndNoServerIsNetwork()
        {
            Env.Serve("1.2.3");
            File.Delete(Env.Latest);
            // With latest.json gone the server still answers, and that is reported as server.
            Assert.Equal("server", Env.Fails(() => Fetch()));
            // A fresh port with nothing listening gets no HTTP answer at all, which gives network
            // instead.
            Environment.SetEnvironmentVariable("LORSALOR_SETUP_BASE_URL", "http://127.0.0.1:" + Env.FreePort() + "/user/");
            Assert.Equal("network", Env.Fails(() => Fetch()));
        }
    }
}
