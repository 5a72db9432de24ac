/*
 * One test a job of ../shared/JOBS.md, through the programs' own Main against stubs/server, where
 * stubs/publish.py has put 1.2.0 as a full release and 1.3.0 as a component delivery.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CylaVik.Studio.Tests {
  /// <summary>
  /// Each test drives the updater or the setup through its own Main inside Window. Tests run one at
  /// a time, so the shared install, registry key and feed carry over between them. That is why
  /// every test opens with Reset, or with Install, which resets first.
  /// </summary>
  public class Updater {
    [Fact]
    public void U1_OpenShowsWhatIsInstalled() {
      // After Reset there is no install, no registry key and no feed, so the first window can only
      // show the not-installed status. The second window must pick up the version that Install has
      // just written.
      Studio.Reset();
      using (var window = new Window()) window.Shows("録音・制作アプリは未インストールです。");
      Studio.Install("1.2.0");
      using (var window = new Window()) window.Shows("インストール済み： 1.2.0");
    }

    [Fact]
    public void U2_LaunchStartsTheAppAndReportsAMissingInstall() {
      var app = Studio.Install("1.2.0");
      using (var window = new Window()) {
        window.Shows("インストール済み： 1.2.0");
        // The key is deleted only after the window has shown 1.2.0. Launch must therefore look up
        // the install when the button is clicked, not rely on what the window saw when it opened.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\CylaVik");
        window.Click("起動");
        window.Shows("録音ラボが見つかりません。");
      }
      // Install returns the app's exe, so its directory is the folder that the installer wrote to
      // Location.
      Registry.SetValue(@"HKEY_CURRENT_USER\Software\CylaVik\VoiceStudio", "Location", Path.GetDirectoryName(app));
      using (var window = new Window()) {
        window.Click("起動");
        // Exit waits until Main returns. The check after it then shows that the launched app
        // outlives the updater's window.
        window.Exit();
      }
      Assert.True(Distribution.Running());
    }

    [Fact]
    public void U3_InstallRunsTheSetupOfThePublishedRelease() {
      Studio.Reset();
      // Package reads the digest and size from the served file itself, so the updater's download
      // checks pass for this record.
      Studio.Publish(Studio.Package("1.2.0"));
      using (var window = new Window()) {
        window.Click("インストール");
        // Answer returns the confirm box's text and then presses OK. The download and setup run
        // after that.
        Assert.StartsWith("録音ラボ 1.2.0 をダウンロードしてインストールしますか？", window.Answer("OK"));
        window.Shows("録音ラボ 1.2.0 をインストールしました。");
      }
      // The version is read back from the install on disk. This proves the setup actually ran and
      // the status line is not the only evidence.
      Assert.Equal(new Version("1.2.0"), Studio.Installed());
    }

    [Fact]
    public void U4_FirstInstallOffersTheBuiltInReleaseWhenNoneIsPublished() {
      Studio.Reset();
      using (var window = new Window()) {
        // No feed is published, so this first install offers the built-in 1.1.1 record. Cancelling
        // at the confirm box must not start any download.
        window.Click("インストール");
        Assert.StartsWith("録音ラボ 1.1.1 をダウンロード", window.Answer("Cancel"));
        window.Shows("キャンセルしました。");
      }
    }

    [Fact]
    public void U5_UpdateCheckFindsTheSameVersionLatest() {
      Studio.Install("1.2.0");
      Studio.Publish(Studio.Package("1.2.0"));
      using (var window = new Window()) {
        window.Click("アップデート確認");
        window.Shows("最新版です（1.2.0）。");
      }
    }

    [Fact]
    public void U6_UpdateIsRefusedWhileTheAppRuns() {
      // Disposing the Process handle does not end the app, so it is still running when the update
      // check is clicked.
      using (Distribution.Start(Studio.Install("1.2.0"))) { }
      // Folder "" means the top of the downloads folder. The delivery value marks 1.3.0 as a
      // component delivery.
      Studio.Publish(Studio.Package("1.3.0", "", "components-v1"));
      using (var window = new Window()) {
        window.Click("アップデート確認");
        window.Shows("録音内容を保存して録音ラボを閉じてから、もう一度お試しください。");
      }
      Assert.Equal(new Version("1.2.0"), Studio.Installed());
    }

    [Fact]
    public void U7_CancelStopsTheDownloadAndKeepsTheWindowUsable() {
      Studio.Reset();
      // SetLength gives the file 1L << 32 = 4,294,967,296 bytes, so the download is still running
      // when Cancel is clicked.
      var big = Path.Combine(Studio.Downloads, "CylaVik-Voice-Studio-Offline-9.0.0.zip");
      using (var file = File.Create(big)) file.SetLength(1L << 32);
      // The h3-studio-* temp folders are listed before the run. An equal list after cancelling
      // shows that the work folder was removed.
      var before = Directory.GetDirectories(Path.GetTempPath(), "h3-studio-*");
      try {
        Studio.Publish(new Release { version = "9.0.0", name = Path.GetFileName(big), sha = new string('0', 64), size = 1L << 32 });
        using (var window = new Window()) {
          window.Click("インストール");
          window.Answer("OK");
          window.Shows("取得・検証中  ");
          window.Click("キャンセル");
          window.Shows("キャンセルしました。");
          Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "h3-studio-*"));
          // Close must still work after a cancel, and Exit confirms that Main returns. The finally
          // block deletes the 4 GiB file even if an assertion fails.
          window.Click("閉じる");
          window.Exit();
        }
      } finally { File.Delete(big); }
    }

    [Fact]
    public void U8_SelfModeHandsOffUpdatesAndRestartsTheApp() {
      using (Distribution.Start(Studio.Install("1.2.0"))) { }
      Studio.Publish(Studio.Package("1.3.0", "", "components-v1"));
      // No button is clicked in self mode. Handing off, installing and restarting happen on their
      // own, and the assertions after Exit check both the new version and a running app.
      using (var window = new Window("--self")) {
        Assert.Equal("録音ラボの更新", window.Title);
        window.Exit();
      }
      Assert.Equal(new Version("1.3.0"), Studio.Installed());
      Assert.True(Distribution.Running());
    }

    [Fact]
    public void U9_RecoveryTreatsAMissingFeedAsAnError() {
      Studio.Reset();
      // Recovery mode gets no built-in fallback, so a missing feed ends in an error status.
      using (var window = new Window("--recovery")) {
        Assert.Equal("録音ラボの更新", window.Title);
        window.Click("インストール");
        window.Shows("更新情報はまだ公開されていません。");
      }
    }

    [Fact]
    public void U10_APackageOfAnotherDigestIsRefused() {
      Studio.Reset();
      var release = Studio.Package("1.2.0");
      // The published digest no longer matches the served bytes, so verification fails. Reset left
      // nothing installed, and nothing may be installed afterwards.
      release.sha = new string('0', 64);
      Studio.Publish(release);
      using (var window = new Window()) {
        window.Click("インストール");
        window.Answer("OK");
        window.Shows("配布ファイルの検証に失敗しました。");
      }
      Assert.Null(Distribution.Installed());
    }

    [Fact]
    public void U11_AComponentDeliveryRunsTheComponentSetup() {
      Studio.Install("1.2.0");
      Studio.Publish(Studio.Package("1.3.0", "", "components-v1"));
      using (var window = new Window()) {
        window.Click("アップデート確認");
        // A component delivery's confirm text mentions the file check, unlike the full-release
        // text checked in U3.
        Assert.Contains("必要なファイルを確認します。", window.Answer("OK"));
        window.Shows("録音ラボ 1.3.0 をインストールしました。");
      }
      Assert.Equal(new Version("1.3.0"), Studio.Installed());
    }
  }

  /// <summary>
  /// SmartSetup.Main runs in-process. It reads studio-runtime.zip from the test assembly's base
  /// directory, and Beside fills that file.
  /// </summary>
  public class Setup {
    /// <summary>Puts the list of a published package beside the setup, as the package does.</summary>
    static void Beside(string version, string folder = "") {
      // The package is extracted through Prepare, as the updater would do. The studio-runtime.zip
      // inside it overwrites whatever an earlier test left beside the setup.
      var list = Path.Combine(Studio.Unpack(Studio.Package(version, folder), folder), "studio-runtime.zip");
      File.Copy(list, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "studio-runtime.zip"), true);
    }

    /// <summary>
    /// The installed registration is replaced by a file that holds only this modelRevision, so it
    /// differs from the revision in the package's list.
    /// </summary>
    static string Revision { set { File.WriteAllText(Path.Combine(Studio.Home, "resources", "app", "offline-studio.json"), "{\"modelRevision\":\"" + value + "\"}"); } }

    /// <summary>Runs the setup, answers its message box with that button, and gives its exit code.</summary>
    static int Answered(string button, string message) {
      // Answered expects a message box before exit and fails if none appears.
      using (var setup = new Window(SmartSetup.Main)) {
        Assert.StartsWith(message, setup.Answer(button));
        return setup.Exit();
      }
    }

    [Fact]
    public void S1_PatchBuildsTheNewTree() {
      Studio.Install("1.2.0");
      Beside("1.3.0");
      // Installed 1.2.0 with a matching revision lets the patch run without any question.
      using (var setup = new Window(SmartSetup.Main)) Assert.Equal(0, setup.Exit());
      Assert.Equal(new Version("1.3.0"), Studio.Installed());
    }

    [Fact]
    public void S2_AnotherModelRevisionGetsTheFullInstall() {
      Studio.Install("1.2.0");
      Revision = "voice-model-0";
      Beside("1.3.0");
      // A revision mismatch turns the patch into a full-install offer. Accepting it still ends
      // with exit 0 and 1.3.0 installed.
      Assert.Equal(0, Answered("OK", "音声モデルのバージョンが異なります。完全版"));
      Assert.Equal(new Version("1.3.0"), Studio.Installed());
    }

    [Fact]
    public void S3_AnotherListIsRefused() {
      Studio.Install("1.2.0");
      // The list comes from the full package in studio-full instead of the published component
      // package, so its verification fails.
      Beside("1.2.0", "studio-full");
      Assert.Equal(1, Answered("OK", "更新一覧の検証に失敗しました。"));
    }

    [Fact]
    public void S4_AnInterruptedSwapIsUndoneFirst() {
      Studio.Install("1.2.0");
      // Moving app to .h3-studio-app-previous leaves the state of a swap cut off midway. The setup
      // must restore it before patching.
      Directory.Move(Path.Combine(Studio.Home, "resources", "app"), Path.Combine(Studio.Home, "resources", ".h3-studio-app-previous"));
      Beside("1.3.0");
      using (var setup = new Window(SmartSetup.Main)) Assert.Equal(0, setup.Exit());
      Assert.Equal(new Version("1.3.0"), Studio.Installed());
    }

    [Fact]
    public void S5_ARunningAppOrANewerInstallIsRefused() {
      // Install's Reset does not touch the zip beside the assembly, so the list placed here lasts
      // for the whole test.
      Beside("1.3.0");
      using (Distribution.Start(Studio.Install("1.2.0"))) { }
      Assert.Equal(1, Answered("OK", "録音ラボを閉じてから更新してください。"));
      // Install resets again, which kills the app left running above.
      Studio.Install("1.2.0");
      // Raising package.json to 1.4.0 makes the install newer than the 1.3.0 list. The setup must
      // refuse and leave that version untouched.
      File.WriteAllText(Path.Combine(Studio.Home, "resources", "app", "package.json"), "{\"version\":\"1.4.0\"}");
      Assert.Equal(1, Answered("OK", "新しいバージョンがインストール済みです。"));
      Assert.Equal(new Version("1.4.0"), Studio.Installed());
    }

    [Fact]
    public void S6_DecliningTheFullInstallChangesNothing() {
      Studio.Install("1.2.0");
      Revision = "voice-model-0";
      Beside("1.3.0");
      // Cancel gives exit 1, and neither the version nor the registration file may change.
      Assert.Equal(1, Answered("Cancel", "音声モデルのバージョンが異なります。"));
      Assert.Equal(new Version("1.2.0"), Studio.Installed());
      Assert.Contains("voice-model-0", File.ReadAllText(Path.Combine(Studio.Home, "resources", "app", "offline-studio.json")));
    }
  }
}
