/*
 * Checks for and installs updates to a per-user desktop app. Release describes one published
 * package: it comes either from the small JSON fetched by Latest or from the built-in Initial
 * values, and Check must pass before it is used. Distribution finds the installed executable
 * through the per-user registry and reads its version from package.json. CheckExternalTarget
 * confirms that the install has not changed and that the app is closed. Prepare streams the
 * package to disk, verifying size and SHA-256 as it goes, then extracts the setup executable and
 * runtime archive. Start launches a file, but only without administrator rights.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CylaVik.Studio
{
    /// <summary>
    /// One release record. The lower-case property names match the JSON keys that
    /// JavaScriptSerializer fills in, both from the release feed and from package.json.
    /// </summary>
    sealed class Release
    {
        internal const string Origin = "https://downloads.example/assets/downloads/";
        public string version { get; set; }
        public string name { get; set; }
        public string sha { get; set; }
        public long size { get; set; }
        public string delivery { get; set; }

        internal static Release Initial()
        {
            return new Release {
                version = "1.1.1",
                name = "CylaVik-Voice-Studio-Offline-1.1.1.zip",
                size = 5340985645,
                sha = "e7089815e5c823fbd1703491aaa672953b83af6497edb777cdcf867ea1fa429d"
            };
        }

        internal void Check()
        {
            Version parsed;
            if (!Version.TryParse(version, out parsed) || parsed.Build < 0 || parsed.Revision >= 0 ||
                parsed.ToString() != version ||
                name != "CylaVik-Voice-Studio-Offline-" + version + ".zip" ||
                !Regex.IsMatch(sha ?? "", @"\A[0-9a-f]{64}\z") ||
                size <= 0 || size > 12884901888L)
                throw new InvalidDataException("更新情報が不正です。");
        }

        /// <summary>
        /// The linked source applies a 15-second limit on top of the caller's token, covering both
        /// the headers and the body read.
        /// </summary>
        internal static async Task<Release> Latest(HttpClient client, bool first, CancellationToken ct)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                timeout.CancelAfter(15000);
                using (var response = await client.GetAsync(Origin + "CylaVik-Voice-Studio-stable.json",
                        HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
                    // A 404 counts as "nothing published yet". On the first check the built-in
                    // release is used instead; on later checks it is an error.
                    if (response.StatusCode == HttpStatusCode.NotFound && first) return Release.Initial();
                    if (response.StatusCode == HttpStatusCode.NotFound) throw new IOException("更新情報はまだ公開されていません。");
                    response.EnsureSuccessStatusCode();

                    using (var body = await response.Content.ReadAsStreamAsync())
                    using (var buffer = new MemoryStream()) {
                        var data = new byte[1024];
                        int read;
                        while ((read = await body.ReadAsync(data, 0, data.Length, timeout.Token)) > 0) {
                            // Caps the JSON body at 8192 bytes, so an oversized response fails
                            // before it is buffered.
                            if (buffer.Length + read > 8192) throw new InvalidDataException();
                            buffer.Write(data, 0, read);
                        }
                        var release = new JavaScriptSerializer().Deserialize<Release>(Encoding.UTF8.GetString(buffer.ToArray()));
                        if (release == null) throw new InvalidDataException();
                        // Fetched data is validated just like the built-in release, so callers
                        // always receive a checked record.
                        release.Check();
                        return release;
                    }
                }
            }
        }
    }

    static class Distribution
    {
        internal const string Exe = "CylaVik Voice Studio.exe";

        /// <summary>
        /// Returns the executable path only when dir is absolute, the file lies under programs and
        /// exists, and no component from the file up to the programs folder is a reparse point.
        /// Otherwise it returns null.
        /// </summary>
        internal static string Located(string programs, string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Path.IsPathRooted(dir)) return null;
            // The trailing separator stops a sibling such as "Programs2" from passing the prefix
            // test.
            var root = Path.GetFullPath(programs).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(Path.Combine(dir, Exe));
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file)) return null;
            // The walk stops once the path is shorter than root minus its separator. The programs
            // folder itself is therefore the last one checked, and its parents are not.
            for (var path = file; path.Length >= root.Length - 1; path = Path.GetDirectoryName(path))
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
            return file;
        }

        internal static string Installed()
        {
            // A missing key or value yields null, which Located turns into null.
            string dir = Registry.GetValue(@"HKEY_CURRENT_USER\Software\CylaVik\VoiceStudio", "Location", null) as string;
            return Located(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), dir);
        }

        internal static Version InstalledVersion(string exe)
        {
            // The version comes from resources\app\package.json beside the executable, read
            // through the same Release shape.
            string path = Path.Combine(Path.GetDirectoryName(exe), "resources", "app", "package.json");
            var current = new JavaScriptSerializer().Deserialize<Release>(File.ReadAllText(path));
            return new Version(current.version);
        }

        internal static bool Running()
        {
            var all = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe));
            // The finally block disposes every Process object the lookup returned.
            try { return all.Length > 0; }
            finally { foreach (var p in all) p.Dispose(); }
        }

        /// <summary>
        /// Throws if the install location differs from the one seen earlier (case-insensitive), or
        /// if the current install is already at or above the remote version. Only after those
        /// checks does it test whether the app is running.
        /// </summary>
        internal static void CheckExternalTarget(string previous, string current, Version remote, bool running)
        {
            if (!string.Equals(previous, current, StringComparison.OrdinalIgnoreCase) ||
                current != null && InstalledVersion(current) >= remote)
                throw new IOException("録音ラボのインストール状態が変わりました。更新を確認し直してください。");
            if (running) throw new IOException("録音内容を保存して録音ラボを閉じてから、もう一度お試しください。");
        }

        internal static void Ordinary()
        {
            using (var identity = WindowsIdentity.GetCurrent())
                if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new InvalidOperationException("管理者としてではなく、通常権限でアプリを開いてください。");
        }

        internal static Process Start(string file)
        {
            Ordinary();
            // The working directory is set to the executable's folder. UseShellExecute is false,
            // so the file starts directly rather than through the shell.
            return Process.Start(new ProcessStartInfo(file) {
                WorkingDirectory = Path.GetDirectoryName(file),
                UseShellExecute = false
            });
        }

        internal static void Prepare(Stream source, Release release, string dir, Action<string> report, CancellationToken ct)
        {
            // Validated again here because size and sha drive every check below.
            release.Check();
            // CreateNew below makes this fail if a file of that name already exists in dir.
            string staged = Path.Combine(dir, release.name);
            var data = new byte[262144];
            long copied = 0;
            int count;
            var watch = Stopwatch.StartNew();
            using (var hash = SHA256.Create())
            using (var file = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // Each read is awaited synchronously, so the method blocks its caller until the
                // copy finishes.
                while ((count = source.ReadAsync(data, 0, data.Length, ct).GetAwaiter().GetResult()) > 0) {
                    ct.ThrowIfCancellationRequested();
                    copied += count;
                    // The size is checked before writing, so no more than release.size bytes ever
                    // reach disk.
                    if (copied > release.size) throw new InvalidDataException("容量が一致しません。");
                    file.Write(data, 0, count);
                    hash.TransformBlock(data, 0, count, data, 0);
                    // Progress is reported at most every 320 ms. For example, 2,670,492,822 bytes
                    // of 5,340,985,645 reports 50%.
                    if (watch.ElapsedMilliseconds > 320) {
                        report("取得・検証中  " + (copied * 100 / release.size) + "%");
                        watch.Restart();
                    }
                }
                // Completes the digest with an empty final block. BitConverter yields upper-case
                // hex with dashes, hence the Replace and the case-insensitive compare.
                hash.TransformFinalBlock(data, 0, 0);
                if (copied != release.size || !string.Equals(BitConverter.ToString(hash.Hash).Replace("-", ""),
                        release.sha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("配布ファイルの検証に失敗しました。");
            }

            report("セットアップファイルを展開中…");
            using (var stream = File.OpenRead(staged))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
                string[] names = { "CylaVik-Voice-Studio-Setup-" + release.version + ".exe", "studio-runtime.zip" };
                foreach (var name in names) {
                    // Each required name must match exactly one entry by full path, with a length
                    // between 1 and the package size.
                    var entries = archive.Entries.Where(e => e.FullName == name).ToArray();
                    if (entries.Length != 1 || entries[0].Length <= 0 || entries[0].Length > release.size)
                        throw new InvalidDataException("配布物の構成が不正です。");
                    using (var input = entries[0].Open())
                    using (var output = new FileStream(Path.Combine(dir, name), FileMode.CreateNew)) {
                        long extracted = 0;
                        // The extracted byte count must equal the entry's declared Length: more
                        // throws mid-copy, and less throws afterwards.
                        while ((count = input.Read(data, 0, data.Length)) > 0) {
                            ct.ThrowIfCancellationRequested();
                            extracted += count;
                            if (extracted > entries[0].Length) throw new InvalidDataException();
                            output.Write(data, 0, count);
                        }
                        if (extracted != entries[0].Length) throw new EndOfStreamException();
                    }
                }
            }
            // The verified archive is removed only after both files have been extracted.
            File.Delete(staged);
        }
    }
}
