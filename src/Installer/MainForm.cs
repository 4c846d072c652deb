/*
 * Runs a single-window bootstrap installer whose process exit code is MainForm.Result: 0 on
 * success, 1 on failure, 2 when cancelled. Once the form is shown, Start makes a fresh Installer
 * and a background thread runs Work, which fetches the manifest, downloads, verifies and runs the
 * installer, then cleans up. The worker reaches the UI only through Ui, which posts delegates to
 * the form thread. Errors become a BootFailure shown by Fail, whose retry button calls Start
 * again. Closing the form while work runs aborts the current installer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace CydaRo
{
  /// <summary>
  /// Fixed settings; the help link and OpenHelp use HelpUrl.
  /// </summary>
  internal static class BootConfig
  {
    public const string BaseUrl = "https://dl.product-site.example/user/";
    public const string PublicKey = "shaNZ4MGFN3vJujjVZ091nBavhF3//pGRs+rNurEaK0=";
    public const string Publisher = "가나다상사";
    public const string PublisherCountry = "KR";
    public const string MinVersion = "0.0.53";
    public const string HelpUrl = "https://product-site.example/start.html#install-help";
  }

  /// <summary>
  /// User-facing messages; Help is appended to the detail line after every failure, and Server also
  /// covers unexpected exceptions.
  /// </summary>
  internal static class Texts
  {
    public const string Network = "인터넷 연결을 확인하세요. 연결된 뒤 「다시 시도」를 누르세요.";
    public const string Server = "지금 서버에서 설치 파일을 받을 수 없습니다. 잠시 뒤 다시 실행하세요.";
    public const string Damaged = "설치 파일이 손상되어 다시 받습니다.";
    public const string DamagedAgain = "설치 파일이 계속 손상된 채로 받아집니다. 잠시 뒤 다시 실행하세요.";
    public const string NotTrusted = "받은 설치 파일의 서명을 확인하지 못해 설치하지 않았습니다. 잠시 뒤 다시 실행하세요.";
    public const string Save = "설치 파일을 저장하지 못했습니다. 저장 공간을 확인하거나, 보안 프로그램이 막았는지 확인하세요.";
    public const string Launch = "설치 파일을 실행하지 못했습니다. 보안 프로그램이 막았을 수 있습니다.";
    public const string Help = "그래도 안 되면 홈페이지 설치 도움말에서 전체 설치 파일을 직접 받을 수 있습니다.";
  }

  internal sealed class MainForm : Form
  {
    private readonly Label head;
    private readonly Label status;
    private readonly Label detail;
    private readonly ProgressBar bar;
    private readonly Button retry;
    private readonly Button close;
    private readonly LinkLabel help;
    /// <summary>
    /// Replaced on every Start; the worker thread keeps its own reference.
    /// </summary>
    private Installer installer;
    /// <summary>
    /// True from Start until Work succeeds or Fail runs on the UI thread; it decides whether
    /// closing aborts.
    /// </summary>
    private bool working;
    /// <summary>
    /// Exit code: stays 1 unless success sets 0 or cancellation sets 2.
    /// </summary>
    public int Result = 1;

    public MainForm()
    {
      SuspendLayout();
      Text = "이미캔 설치";
      Font = new Font("Malgun Gothic", 9.75f);
      AutoScaleDimensions = new SizeF(96f, 96f);
      // DPI scaling from a 96-DPI design keeps the fixed bounds below proportional.
      AutoScaleMode = AutoScaleMode.Dpi;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = true;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(480, 230);
      // If icon extraction fails, the default icon stays.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
      catch (ArgumentException) { }

      head = new Label();
      head.Text = "이미캔 최신 버전을 설치합니다";
      head.Font = new Font("Malgun Gothic", 12f, FontStyle.Bold);
      head.SetBounds(20, 16, 440, 28);
      status = new Label();
      status.SetBounds(20, 52, 440, 40);
      bar = new ProgressBar();
      bar.SetBounds(20, 96, 440, 18);
      bar.Style = ProgressBarStyle.Marquee;
      detail = new Label();
      detail.SetBounds(20, 120, 440, 36);
      detail.ForeColor = SystemColors.GrayText;
      help = new LinkLabel();
      help.SetBounds(20, 156, 440, 22);
      help.Text = "설치 도움말: " + BootConfig.HelpUrl;
      help.Visible = false;
      help.LinkClicked += delegate { OpenHelp(); };
      retry = new Button();
      retry.Text = "다시 시도";
      retry.SetBounds(256, 188, 100, 30);
      retry.Visible = false;
      retry.Click += delegate { Start(); };
      close = new Button();
      close.Text = "취소";
      close.SetBounds(364, 188, 96, 30);
      close.Click += delegate { OnClose(); };

      Controls.AddRange(new Control[] { head, status, bar, detail, help, retry, close });
      // Esc triggers the cancel button and so OnClose.
      CancelButton = close;

      // Work starts only after the window is shown, so the handle exists and Ui can post to it.
      Shown += delegate { Start(); };
      // Also covers closing by the title bar or the system menu.
      FormClosing += delegate(object s, FormClosingEventArgs e)
      {
        if (working && installer != null) { installer.Abort(); Result = 2; }
      };
      ResumeLayout(false);
      PerformLayout();
    }

    private void OpenHelp()
    {
      try
      {
        // Shell execution opens the address in the default browser; a failure to launch is
        // ignored.
        Process.Start(new ProcessStartInfo(BootConfig.HelpUrl) { UseShellExecute = true });
      }
      catch (System.ComponentModel.Win32Exception) { }
    }

    private void OnClose()
    {
      if (working && installer != null) { installer.Abort(); Result = 2; }
      Close();
    }

    private void Ui(MethodInvoker a)
    {
      try
      {
        // BeginInvoke is asynchronous; callbacks arriving after the form is gone are dropped, and
        // the exception covers the handle being destroyed in between.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(a);
      }
      catch (InvalidOperationException) { }
    }

    private void Start()
    {
      working = true;
      retry.Visible = false;
      help.Visible = false;
      detail.Text = "";
      close.Text = "취소";
      head.Text = "이미캔 최신 버전을 설치합니다";
      bar.Style = ProgressBarStyle.Marquee;
      installer = new Installer();
      // Called on the worker thread; a negative pct means unknown progress (marquee), otherwise
      // the value is clamped, so 130 shows as 100.
      installer.Status = (text, pct) => Ui(delegate
      {
        status.Text = text;
        if (pct >= 0) { bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(100, pct)); }
        else bar.Style = ProgressBarStyle.Marquee;
      });
      // The thread works on this job even if a retry replaces the installer field.
      var job = installer;
      // A background thread does not keep the process alive once the form closes and Main returns.
      new Thread(delegate() { Work(job); }) { IsBackground = true }.Start();
    }

    private void Work(Installer job)
    {
      try
      {
        Manifest manifest = job.FetchManifest();
        string file = job.Download(manifest);
        int code = job.VerifyAndRun(manifest, file);
        Installer.Log("installer-exit " + code.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A nonzero exit from the launched installer counts as failure; Cleanup and the success
        // log run only after code 0.
        if (code != 0)
          throw new BootFailure("installer-exit", "설치가 끝나지 않았습니다. 「다시 시도」를 누르거나 설치 도움말을 보세요.", "설치 프로그램 끝 코드 " + code.ToString(System.Globalization.CultureInfo.InvariantCulture));
        job.Cleanup();
        Installer.Log("ok " + manifest.Version);
        // Clearing working before Close keeps FormClosing from aborting and setting Result to 2.
        Ui(delegate { working = false; Result = 0; Close(); });
      }
      catch (BootFailure f) { Fail(job, f); }
      catch (Exception e)
      {
        // Any other exception gets the generic server text, with its type name and message as
        // detail.
        Fail(job, new BootFailure("unexpected", Texts.Server, e.GetType().Name + ": " + e.Message));
      }
    }

    private void Fail(Installer job, BootFailure f)
    {
      Installer.Log("fail " + f.Code + " " + f.Message + " | " + f.Detail);
      Ui(delegate
      {
        working = false;
        // A cancelled job closes with exit code 2 instead of showing the error.
        if (job.Cancelled) { Result = 2; Close(); return; }
        head.Text = "설치하지 못했습니다";
        status.Text = f.Message;
        // A detail such as "IOException: disk full" is shown as "(IOException: disk full) "
        // followed by the help text; an empty detail leaves only the help text.
        detail.Text = (f.Detail.Length > 0 ? "(" + f.Detail + ") " : "") + Texts.Help;
        bar.Style = ProgressBarStyle.Continuous;
        bar.Value = 0;
        help.Visible = true;
        retry.Visible = true;
        close.Text = "닫기";
        Result = 1;
      });
    }
  }

  internal static class Program
  {
    [STAThread]
    private static int Main()
    {
      // Setting TLS 1.3 throws NotSupportedException where it is unavailable, and then only TLS
      // 1.2 is enabled.
      try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
      catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      MainForm form = new MainForm();
      Application.Run(form);
      // Read after the message loop ends, so it reflects the last Result set on the UI thread.
      return form.Result;
    }
  }
}
