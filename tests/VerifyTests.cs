/*
 * Runs VerifyAndRun on copies of executables from the serve folder. Except in the hash test, each
 * manifest is computed from the copy's own bytes, so only the signature and publisher checks can
 * reject it. When every check passes, the setup runs, records its version in the registry, and its
 * exit code is returned.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CydaRo
{
    // VerifyAndRun: 해시, Authenticode 서명(stubs/wintrust.c), 게시자를 확인한 뒤에만 실행한다.
    [Collection("serve")]
    public class VerifyTests
    {
        private static string Signed()
        {
            return Path.Combine(Env.ServeDir, "user", "LorsaLor-Setup-1.2.3.exe");
        }

        private static int Verify(string file)
        {
            // Each file is copied under the setup name the manifest expects, replacing any earlier
            // copy.
            string copy = Path.Combine(Path.GetTempPath(), "LorsaLor-Setup-1.2.3.exe");
            File.Copy(file, copy, true);
            return new Installer().VerifyAndRun(Env.ManifestOf(File.ReadAllBytes(copy)), copy);
        }

        [Fact]
        public void SetupSignedForThePublisherRunsAndItsExitCodeComesBack()
        {
            Env.Serve("1.2.3");
            Env.Uninstall();
            Assert.Equal(0, Verify(Signed()));
            Assert.Equal("1.2.3", Installer.InstalledVersion());
            Env.Uninstall();
        }

        [Fact]
        public void UnsignedUntrustedOrOtherPublisherIsNotRun()
        {
            Env.Serve("1.2.3");
            Assert.Equal("authenticode", Env.Fails(() => Verify(Path.Combine(Env.ServeDir, "unsigned.exe"))));
            // 게시자 이름이 맞아도 믿는 루트에 닿지 않는 서명은 WinVerifyTrust 가 막는다.
            Env.Run("bash", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -keyout self.key -out self.pem -days 30 -utf8 -subj /C=KR/CN=가나다상사"
                + " && osslsigncode sign -certs self.pem -key self.key -in unsigned.exe -out self.exe\"");
            Assert.Equal("authenticode", Env.Fails(() => Verify(Path.Combine(Env.ServeDir, "self.exe"))));
            // The certificate is issued by the serve folder's ca.pem, which passes the trust
            // check, but it carries a different name, so the result is publisher.
            Env.Run("bash", "-c \"openssl req -newkey rsa:2048 -nodes -keyout other.key -out other.csr -utf8 -subj /C=KR/CN=다른상사"
                + " && openssl x509 -req -in other.csr -CA ca.pem -CAkey ca.key -days 30 -extfile sign.ext -out other.pem"
                + " && osslsigncode sign -certs other.pem -key other.key -in unsigned.exe -out other.exe\"");
            Assert.Equal("publisher", Env.Fails(() => Verify(Path.Combine(Env.ServeDir, "other.exe"))));
        }

        [Fact]
        public void BytesChangedAfterDownloadGiveHashAndAreDeleted()
        {
            Env.Serve("1.2.3");
            string file = Path.Combine(Path.GetTempPath(), "changed.exe");
            File.Copy(Signed(), file, true);
            // The manifest is taken before every byte is inverted, so the size still matches but
            // the hash does not, and the file must be deleted after the failure.
            Manifest m = Env.ManifestOf(File.ReadAllBytes(file));
            File.WriteAllBytes(file, File.ReadAllBytes(file).Select(b => (byte)~b).ToArray());
            Assert.Equal("hash", Env.Fails(() => new Installer().VerifyAndRun(m, file)));
            Assert.False(File.Exists(file));
        }
    }
}
