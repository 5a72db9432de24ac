/*
 * What the tests share: the folder that stubs/server serves, the studio user's install, and
 * Window, which runs a program's Main on its own STA thread and works its window as a user would.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CylaVik.Studio.Tests {
  static class Studio {
    internal static readonly string Downloads = Path.Combine(Environment.GetEnvironmentVariable("STUDIO_SERVED") ?? "/srv/cylavik", "assets", "downloads");
    internal static readonly string Feed = Path.Combine(Downloads, "CylaVik-Voice-Studio-stable.json");
    internal static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CylaVik Voice Studio");

    internal static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "studio-test-" + Guid.NewGuid().ToString("N"))).FullName; }

    /// <summary>The record of a published package, read from the file itself.</summary>
    internal static Release Package(string version, string folder = "", string delivery = null) {
      var name = "CylaVik-Voice-Studio-Offline-" + version + ".zip";
      using (var file = File.OpenRead(Path.Combine(Downloads, folder, name)))
        return new Release { version = version, name = name, sha = ComponentInstall.Digest(file), size = file.Length, delivery = delivery };
    }

    internal static void Publish(Release release) { File.WriteAllText(Feed, new JavaScriptSerializer().Serialize(release)); }

    /// <summary>Nothing installed or running, and no feed published.</summary>
    internal static void Reset() {
      foreach (var app in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Distribution.Exe))) using (app) { app.Kill(); app.WaitForExit(); }
      if (Directory.Exists(Home)) Directory.Delete(Home, true);
      Registry.CurrentUser.DeleteSubKeyTree(@"Software\CylaVik", false);
      File.Delete(Feed);
    }

    /// <summary>Extracts a package into a new folder with Distribution.Prepare, as the updater does.</summary>
    internal static string Unpack(Release release, string folder = "") {
      var dir = Temp();
      using (var file = File.OpenRead(Path.Combine(Downloads, folder, release.name))) Distribution.Prepare(file, release, dir, s => { }, CancellationToken.None);
      return dir;
    }

    /// <summary>Installs a full package with its own installer, after a Reset; returns the app.</summary>
    internal static string Install(string version) {
      Reset();
      var setup = Path.Combine(Unpack(Package(version, "studio-full"), "studio-full"), "CylaVik-Voice-Studio-Setup-" + version + ".exe");
      using (var process = Distribution.Start(setup)) { process.WaitForExit(); Assert.Equal(0, process.ExitCode); }
      return Distribution.Installed();
    }

    internal static Version Installed() { return Distribution.InstalledVersion(Distribution.Installed()); }

    internal static void Link(string target, string link) { using (var ln = Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")) ln.WaitForExit(); }
  }

  /// <summary>
  /// Every program runs on one STA thread kept for the whole run: under Mono, async continuations
  /// of a window reach only the thread that created the first one.
  /// </summary>
  sealed class Window : IDisposable {
    static readonly BlockingCollection<Action> programs = new BlockingCollection<Action>();
    readonly ManualResetEventSlim done = new ManualResetEventSlim();
    Form form;
    int result = -1;

    static Window() {
      var ui = new Thread(() => { foreach (var run in programs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
      ui.SetApartmentState(ApartmentState.STA);
      ui.Start();
    }

    internal Window(Func<int> main) {
      programs.Add(() => { try { result = main(); } catch (Exception) { } finally { done.Set(); } });
      Until(() => (form = Open(f => !IsMessage(f))) != null || done.IsSet);
    }

    /// <summary>The updater, started as its users start it.</summary>
    internal Window(params string[] args) : this(() => { Program.Main(args); return 0; }) { }

    internal string Title { get { return On(() => form.Text); } }
    internal string Status { get { return On(() => form.Controls.OfType<Label>().First().Text); } }

    /// <summary>Waits until the status line begins with text.</summary>
    internal void Shows(string text) {
      string now = null;
      try { Until(() => (now = Status).StartsWith(text)); } catch (TimeoutException) { Assert.StartsWith(text, now); }
    }

    /// <summary>Waits until a button of that text can be clicked, and clicks it.</summary>
    internal void Click(string text) { Press(form, text); }

    /// <summary>Waits for a message box (Mono's MessageBoxForm), answers it with that button, returns its message.</summary>
    internal string Answer(string button) {
      Form box = null;
      Until(() => (box = Open(IsMessage)) != null);
      var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
      Press(box, button);
      return text;
    }

    /// <summary>Waits until the program's Main returns, and gives its result.</summary>
    internal int Exit() { Until(() => done.IsSet); return result; }

    /// <summary>Closes what a failed test left open, message boxes first, so the next program can run.</summary>
    public void Dispose() {
      for (var tries = 0; tries < 40 && !done.IsSet; tries++) {
        var open = Open(IsMessage) ?? Open(f => f == form);
        if (open != null) open.BeginInvoke(new Action(open.Close));
        done.Wait(250);
      }
    }

    T On<T>(Func<T> read) { return (T)form.Invoke(read); }

    static void Press(Form owner, string text) {
      Func<Button> button = () => Buttons(owner).FirstOrDefault(b => b.Text == text && b.Visible && b.Enabled);
      Until(() => owner.IsHandleCreated && owner.Invoke(button) != null);
      owner.BeginInvoke(new Action(() => button().PerformClick()));
    }

    static IEnumerable<Button> Buttons(Control parent) {
      return parent.Controls.Cast<Control>().SelectMany(c => c is Button ? new[] { (Button)c } : Buttons(c));
    }

    static bool IsMessage(Form f) { return f.GetType().Name == "MessageBoxForm"; }

    static Form Open(Func<Form, bool> which) {
      try { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && f.Visible && which(f)); } catch (InvalidOperationException) { return null; }
    }

    static void Until(Func<bool> done) {
      for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(20))
        if (watch.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException();
    }
  }
}
