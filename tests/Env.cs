/*
 * Shared helpers for the serve test collection. Env finds the repository root, picks free ports,
 * runs external commands, starts the serve script and applies the variables it exports, builds
 * manifests for byte arrays and polls conditions. Serving is the collection fixture: when the
 * whole collection finishes, its Dispose kills the process whose id is in the pid file. Files
 * under ServeDir, such as Latest, exist only after Serve has run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CydaRo
{
    // 모든 시험이 한 모음에서 차례로 돈다. 끝나면 stubs/serve 의 nginx 를 멈춘다.
    [CollectionDefinition("serve")]
    public sealed class Serving : ICollectionFixture<Serving>, IDisposable
    {
        public void Dispose()
        {
            string pid = Path.Combine(Env.ServeDir, "nginx.pid");
            if (File.Exists(pid))
                Env.Run("kill", File.ReadAllText(pid).Trim());
        }
    }

    // 시험 공용: stubs/serve 로 띄운 서버, 임시 폴더, HKCU. HOME 과 TMPDIR 은 README 의 시험 명령이 임시 폴더로 돌린다.
    internal static class Env
    {
        /// <summary>
        /// Walks up from the test binaries' folder until a folder containing stubs/serve is found.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string ServeDir = Path.Combine(Path.GetTempPath(), "lorsalor-serve");
        /// <summary>
        /// Chosen once per process, so every Serve call reuses the same port and Url stays valid.
        /// </summary>
        public static readonly int Port = FreePort();
        public static readonly string Url = "http://127.0.0.1:" + Port + "/user/";
        public static readonly string Latest = Path.Combine(ServeDir, "user", "latest.json");
        public static readonly string Download = Path.Combine(Path.GetTempPath(), "LorsaLor-Setup");

        private static string FindRoot(string dir)
        {
            // File.Exists, not Directory.Exists, because stubs/serve is a script file.
            while (!File.Exists(Path.Combine(dir, "stubs", "serve")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port, which is read back and released.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Run(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // Once ServeDir exists, commands run there, so generated keys and signed copies land
            // beside the served files.
            psi.WorkingDirectory = Directory.Exists(ServeDir) ? ServeDir : Root;
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit so that a full pipe cannot stall
                // the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        // VERSION 을 내놓고, stubs/serve 가 찍은 export 줄을 이 프로세스(와 그 자식)에 건다.
        public static void Serve(string version)
        {
            string output = Run("bash", Path.Combine(Root, "stubs", "serve") + " " + version + " " + Port);
            // Each line of the form export NAME=VALUE sets that variable; the value is taken as
            // written, quotes included.
            foreach (Match m in Regex.Matches(output, @"^export (\w+)=(.*)$", RegexOptions.Multiline))
                Environment.SetEnvironmentVariable(m.Groups[1].Value, m.Groups[2].Value);
            // The script must have pointed the base URL at this process's port.
            Assert.Equal(Url, Environment.GetEnvironmentVariable("LORSALOR_SETUP_BASE_URL"));
            new Installer().Cleanup();
        }

        // 설치된 버전을 지운다(이 프로세스의 레지스트리 캐시도 함께 버려진다).
        public static void Uninstall()
        {
            // Passing false means a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorsaLor", false);
        }

        public static Manifest ManifestOf(byte[] body)
        {
            // Version and setup name are fixed at 1.2.3, the name the download tests write; Sha512
            // is the Base64 SHA-512 of body and Size is its length.
            using (SHA512 h = SHA512.Create())
                return new Manifest
                {
                    Version = "1.2.3",
                    Setup = "LorsaLor-Setup-1.2.3.exe",
                    Sha512 = Convert.ToBase64String(h.ComputeHash(body)),
                    Size = body.Length,
                };
        }

        public static string Fails(Action a)
        {
            // Returns the Code of the BootFailure thrown by the action; returning normally or
            // throwing anything else fails the test.
            return Assert.Throws<BootFailure>(a).Code;
        }

        public static void Until(Func<bool> condition)
        {
            // Checks every 50 ms and fails the test after 60 seconds.
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "60초 안에 되지 않음");
                Thread.Sleep(50);
            }
        }
    }
}
