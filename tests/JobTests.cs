/*
 * Drives the installer from outside. One test starts the installer assembly as its own process and
 * then checks the registry and the log; the other tests open MainForm on a separate UI thread and
 * find controls by their visible text. Show blocks until the form's Shown event, and every control
 * access goes through Invoke, because WinForms controls may only be used on the thread that
 * created them. The outcome is read from MainForm.Result after that thread ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CydaRo
{
    // 프로그램이 하는 일 그대로: 설치기를 실행하고, 창을 띄워 누른다.
    [Collection("serve")]
    public class JobTests
    {
        [Fact]
        public void InstallerExeInstallsTheServedVersion()
        {
            Env.Serve("1.2.3");
            Env.Uninstall();
            // The assembly is run with no arguments and must exit with 0 within two minutes.
            using (Process p = Process.Start(new ProcessStartInfo("mono", typeof(Installer).Assembly.Location) { UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(120000));
                Assert.Equal(0, p.ExitCode);
            }
            Assert.Equal("1.2.3", Installer.InstalledVersion());
            // A successful install leaves no download folder, and the last log line ends with ok
            // and the version.
            Assert.False(Directory.Exists(Env.Download));
            string log = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "LorsaLor-Setup.log")).Last();
            Assert.EndsWith(" ok 1.2.3", log);
        }

        private static MainForm Show(out Thread ui)
        {
            MainForm form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            // Application.Run needs a thread with its own message loop; form is set on that thread
            // and read here only after shown is signalled.
            ui = new Thread(delegate()
            {
                form = new MainForm();
                form.Shown += delegate { shown.Set(); };
                Application.Run(form);
            });
            ui.Start();
            Assert.True(shown.WaitOne(30000));
            return form;
        }

        private static Control Visible(MainForm f, string text)
        {
            // Returns the first visible control whose text starts with the given text (ordinal
            // comparison), or null if there is none.
            return (Control)f.Invoke((Func<Control>)(() =>
                f.Controls.Cast<Control>().FirstOrDefault(c => c.Visible && c.Text.StartsWith(text, StringComparison.Ordinal))));
        }

        private static void Click(MainForm f, string text)
        {
            Control b = Visible(f, text);
            // The matched control is cast to Button, and PerformClick runs on the UI thread.
            f.Invoke((MethodInvoker)(() => ((Button)b).PerformClick()));
        }

        [Fact]
        public void WindowShowsFailureThenRetrySucceeds()
        {
            Env.Serve("1.2.3");
            Env.Uninstall();
            // With latest.json moved away the first attempt fails and the failure screen appears;
            // the file is put back before Retry so the second attempt succeeds.
            File.Move(Env.Latest, Env.Latest + ".off");
            Thread ui;
            MainForm f = Show(out ui);
            Env.Until(() => Visible(f, "다시 시도") != null);
            Assert.NotNull(Visible(f, "설치하지 못했습니다"));
            Assert.NotNull(Visible(f, Texts.Server));
            Assert.NotNull(Visible(f, "설치 도움말: " + BootConfig.HelpUrl));
            Assert.NotNull(Visible(f, "닫기"));

            File.Move(Env.Latest + ".off", Env.Latest);
            Click(f, "다시 시도");
            // The UI thread ends when Application.Run returns, that is, once the form has closed.
            Assert.True(ui.Join(120000));
            Assert.Equal(0, f.Result);
        }

        [Fact]
        public void CancelWhileWorkingGivesTwo()
        {
            // 연결은 받되 답하지 않는 서버: 설치 정보를 기다리는 동안 취소한다.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener accepts connections but never replies, so the manifest request stays
            // pending and the checking message stays on screen.
            silent.Start();
            Environment.SetEnvironmentVariable("LORSALOR_SETUP_BASE_URL",
                "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/user/");
            try
            {
                Thread ui;
                MainForm f = Show(out ui);
                Env.Until(() => Visible(f, "설치 정보를 확인하는 중입니다") != null);
                Click(f, "취소");
                Assert.True(ui.Join(30000));
                Assert.Equal(2, f.Result);
            }
            finally { silent.Stop(); }
        }
    }
}
