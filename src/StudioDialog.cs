/*
 * Drives a Windows Forms install and update window for the studio app. It shows what is installed,
 * then on request fetches the latest release, confirms with the user, downloads and prepares the
 * package into a unique temp folder, runs the bundled setup executable and checks the installed
 * version afterwards. The pending token source marks a run in progress, and installing marks the
 * stage that can no longer be cancelled; RefreshButtons reads both to set the buttons. In self
 * mode the run starts as soon as the window is shown, asks the caller's handoff to shut the app
 * down, and relaunches it when done.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CylaVik.Studio {
  internal sealed class StudioDialog : Form {
    private readonly Label status = new Label();
    private readonly Button install = new Button();
    private readonly Button open = new Button();
    private readonly Button cancel = new Button();
    private readonly bool self;
    private readonly bool recovery;
    private readonly Func<bool> handoff;
    private CancellationTokenSource pending;
    private bool installing;

    public StudioDialog(bool self = false, Func<bool> handoff = null, bool recovery = false) {
      this.self = self; this.handoff = handoff; this.recovery = recovery;
      Text = self || recovery ? "録音ラボの更新" : "録音ラボ（録音・制作）"; Font = new Font("Yu Gothic UI", 10F);
      AutoScaleMode = AutoScaleMode.Dpi;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(450, 118);
      FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
      var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45, FlowDirection = FlowDirection.RightToLeft };
      foreach (Button button in new[] { cancel, open, install }) { button.AutoSize = true; buttons.Controls.Add(button); }
      cancel.Text = "閉じる"; open.Text = "起動"; status.Dock = DockStyle.Fill;
      status.TextAlign = ContentAlignment.MiddleLeft; Padding = new Padding(12); Controls.Add(status); Controls.Add(buttons);
      // While a run is pending, this button cancels it instead of closing, and does nothing once
      // the setup stage has begun.
      cancel.Click += (s, e) => { if (pending == null) Close(); else if (!installing) pending.Cancel(); };
      open.Click += (s, e) => { try { var installed = Distribution.Installed(); if (installed == null) throw new IOException("録音ラボが見つかりません。"); using (Distribution.Start(installed)) { } Close(); } catch (Exception ex) { status.Text = ex.Message; RefreshButtons(false); } };
      install.Click += async (s, e) => await Run();
      // Closing is refused while a run is pending, so the temp folder cleanup in Run's finally
      // always gets to run first.
      FormClosing += (s, e) => { if (pending != null) { e.Cancel = true; if (!installing) pending.Cancel(); } };
      Shown += async (s, e) => { RefreshButtons(true); if (self && install.Enabled) await Run(); };
    }

    /// <summary>
    /// The message flag decides whether the status line is replaced with the installed-state text;
    /// callers pass false to keep the progress text. Any failure reading the installation disables
    /// both action buttons.
    /// </summary>
    private void RefreshButtons(bool message) {
      try {
        var installed = Distribution.Installed();
        open.Visible = !self; open.Enabled = installed != null && pending == null;
        install.Text = self || installed != null ? "アップデート確認" : "インストール";
        install.Visible = true;
        // In self mode, checking for updates requires an existing installation.
        install.Enabled = pending == null && (!self || installed != null);
        if (message) status.Text = installed == null ? "録音・制作アプリは未インストールです。" : "インストール済み： " + Distribution.InstalledVersion(installed);
      } catch { open.Enabled = install.Enabled = false; if (message) status.Text = "録音ラボの登録情報を確認できません。"; }
      cancel.Text = pending == null ? "閉じる" : "キャンセル"; cancel.Enabled = !installing;
    }

    private async Task Run() {
      // Guards against re-entry, for example a click during the automatic self-mode run.
      if (pending != null) return;
      pending = new CancellationTokenSource();
      var token = pending.Token;
      string dir = null;
      Release release = null;
      IProgress<string> progress = new Progress<string>(ShowProgress);
      try {
        using (var mutex = new Mutex(false, "Local\\CylaVik-VoiceStudio-Setup-v1")) {
          // Non-blocking attempt on a session-wide named mutex, so a second setup window fails at
          // once; an abandoned mutex still counts as acquired.
          bool locked = false; try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
          if (!locked) throw new IOException("別の画面でセットアップ中です。");
          try {
          Distribution.Ordinary(); RefreshButtons(false); status.Text = "更新情報を確認中…";
          var installed = Distribution.Installed();
          if (self && installed == null) throw new IOException("録音ラボのインストール先を確認できません。");
          using (var handler = new HttpClientHandler() { AllowAutoRedirect = false })
          using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromHours(2) }) {
            release = await Release.Latest(http, installed == null && !recovery, token);
            // An installed version equal to or newer than the release ends the run here, and the
            // finally blocks still release the mutex and reset state.
            if (installed != null && Distribution.InstalledVersion(installed) >= new Version(release.version)) { status.Text = "最新版です（" + Distribution.InstalledVersion(installed) + "）。"; return; }
            if (!self) {
              Distribution.CheckExternalTarget(installed, Distribution.Installed(), new Version(release.version), Distribution.Running());
              var action = installed == null ? "インストール" : Distribution.InstalledVersion(installed) + " → " + release.version + " に更新";
              // Size is shown in decimal gigabytes, e.g. 3,500,000,000 bytes gives "3.50".
              var size = release.delivery == "components-v1" ? "必要なファイルを確認します。初回導入や修復で完全版が必要な場合は、容量を表示して確認します。" : "約" + (release.size / 1000000000.0).ToString("0.00") + " GB。空き容量の目安は20 GBです。";
              // The default button is Cancel, so pressing Enter does not start a download.
              if (MessageBox.Show(this, "録音ラボ " + release.version + " をダウンロードして" + action + "しますか？\n登録した声と設定は残ります。" + size, "録音ラボ", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) { status.Text = "キャンセルしました。"; return; }
            }
            // The 20,000,000,000-byte free-space check applies only to full packages and looks at
            // the drive holding the temp folder.
            if (release.delivery != "components-v1" && new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace < 20000000000L) throw new IOException("一時フォルダーのドライブに20 GB以上の空き容量が必要です。");
            dir = Path.Combine(Path.GetTempPath(), "h3-studio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            status.Text = "ダウンロードを開始しています…";
            // Redirects are disabled on the handler, so a redirect response fails
            // EnsureSuccessStatusCode here.
            using (var response = await http.GetAsync("https://updates.example/assets/downloads/" + release.name, HttpCompletionOption.ResponseHeadersRead, token)) {
              response.EnsureSuccessStatusCode();
              // Size is checked only when the server sends Content-Length; otherwise it is left to
              // Prepare.
              if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.size)
                throw new InvalidDataException("配布サイズが一致しません。");
              using (var source = await response.Content.ReadAsStreamAsync()) {
                // Disposing the stream on cancellation unblocks a read that Prepare may be waiting
                // on in its worker thread.
                using (token.Register(source.Dispose)) await Task.Run(() => Distribution.Prepare(source, release, dir, progress.Report, token));
              }
            }
            token.ThrowIfCancellationRequested();
            // Repeated after the download because the installed state may have changed while it
            // ran.
            if (!self) Distribution.CheckExternalTarget(installed, Distribution.Installed(), new Version(release.version), Distribution.Running());
            // From here on, Cancel and window closing no longer abort the run.
            installing = true; RefreshButtons(false); status.Text = "セットアップ中…";
            if (self && !await Task.Run(handoff)) throw new IOException("録音ラボを終了できなかったため、更新を中止しました。");
            using (var proc = Distribution.Start(Path.Combine(dir, "CylaVik-Voice-Studio-Setup-" + release.version + ".exe")))
              { await Task.Run(() => proc.WaitForExit()); if (proc.ExitCode != 0) throw new IOException("セットアップが完了しませんでした。"); }
            installed = Distribution.Installed();
            // Only an exact match with the release version counts as success.
            if (installed == null || Distribution.InstalledVersion(installed) != new Version(release.version)) throw new IOException("インストールの完了を確認できませんでした。");
            status.Text = "録音ラボ " + release.version + " をインストールしました。";
            // Close is posted rather than called, so it runs after the finally block clears
            // pending; otherwise FormClosing would refuse it.
            if (self) { using (Distribution.Start(installed)) { } BeginInvoke(new Action(Close)); }
          }
        } finally { mutex.ReleaseMutex(); }
        }
      } catch (Exception ex) { status.Text = token.IsCancellationRequested ? "キャンセルしました。" : ex is OperationCanceledException ? "通信がタイムアウトしました。" : ex.Message; }
      finally {
        try {
          // File.Delete ignores missing files. The non-recursive directory delete fails if
          // anything else remains, and that failure is swallowed, leaving the folder behind.
          if (dir != null && release != null) foreach (var n in new[] { release.name, "studio-runtime.zip", ("CylaVik-Voice-Studio-Setup-" + release.version + ".exe") }) File.Delete(Path.Combine(dir, n));
          if (dir != null && release != null) Directory.Delete(dir, false);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        pending.Dispose(); pending = null; installing = false; RefreshButtons(false);
      }
    }

    /// <summary>
    /// Progress was created on the UI thread, so this runs there; reports are dropped once setup
    /// starts or the form is gone.
    /// </summary>
    private void ShowProgress(string s) { if (!IsDisposed && pending != null && !installing) status.Text = s; }
  }
}
