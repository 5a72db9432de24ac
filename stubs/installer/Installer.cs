/*
 * Stand-in for the full package's own installer (a host program, not rebuilt here). Run as
 * CylaVik-Voice-Studio-Setup-<version>.exe from the folder that Distribution.Prepare filled, it
 * installs the app tree of the studio-runtime.zip beside it into
 * LocalApplicationData/Programs/CylaVik Voice Studio, gives the app its run bit, points
 * HKCU\Software\CylaVik\VoiceStudio Location at that folder and exits 0; any failure exits 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;

static class Installer {
  static int Main() {
    try {
      var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CylaVik Voice Studio");
      if (Directory.Exists(target)) Directory.Delete(target, true);
      ZipFile.ExtractToDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "studio-runtime.zip"), target);
      using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + Path.Combine(target, "CylaVik Voice Studio.exe") + "\"") { UseShellExecute = false })) {
        chmod.WaitForExit();
        if (chmod.ExitCode != 0) return 1;
      }
      Registry.SetValue(@"HKEY_CURRENT_USER\Software\CylaVik\VoiceStudio", "Location", target);
      return 0;
    } catch (Exception ex) {
      Console.Error.WriteLine(ex.Message);
      return 1;
    }
  }
}
