/*
 * Starts the updater window: no argument gives the normal window, --recovery the recovery mode
 * and --self the self mode, whose handoff shuts the running app down before the setup runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CylaVik.Studio {
  static class Program {
    [STAThread] internal static void Main(string[] args) {
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new StudioDialog(self: args.Contains("--self"), handoff: Handoff, recovery: args.Contains("--recovery")));
    }

    /// <summary>
    /// Asks every running app to close and waits up to 30 seconds for each; true only when none is
    /// left running.
    /// </summary>
    internal static bool Handoff() {
      foreach (var app in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Distribution.Exe)))
        using (app) { app.CloseMainWindow(); app.WaitForExit(30000); }
      return !Distribution.Running();
    }
  }
}
