/*
 * The rules that the jobs rest on: release records and the feed, where an install may lie, the
 * package checks, and the component setup's paths, reasons, patching and part downloads.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CylaVik.Studio.Tests {
  /// <summary>
  /// These tests call the rule-bearing members directly, without any window.
  /// </summary>
  public class Rules {
    /// <summary>
    /// ReleaseOf builds a record whose digest and size match data, which defaults to a single zero
    /// byte. Check can then fail only on the field a test changes.
    /// </summary>
    static Release ReleaseOf(string version, byte[] data = null) {
      data = data ?? new byte[1];
      return new Release { version = version, name = "CylaVik-Voice-Studio-Offline-" + version + ".zip", sha = ComponentInstall.Digest(new MemoryStream(data)), size = data.Length };
    }

    /// <summary>
    /// Part takes both the size and the digest from the same UTF-8 bytes, so the record describes
    /// the content exactly.
    /// </summary>
    static Part Part(string path, string content) {
      var data = Encoding.UTF8.GetBytes(content);
      return new Part { path = path, size = data.Length, sha = ComponentInstall.Digest(new MemoryStream(data)) };
    }

    /// <summary>
    /// Write creates the parent folders first. Paths are written with '/' and passed to
    /// Path.Combine as they are.
    /// </summary>
    static void Write(string root, string path, string content) {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
      File.WriteAllText(Path.Combine(root, path), content);
    }

    [Fact]
    public void CheckRefusesMalformedRecords() {
      // These versions are refused: two parts, four parts, a leading zero and a negative part.
      ReleaseOf("1.2.3").Check();
      foreach (var version in new[] { "1.2", "1.2.3.4", "01.2.3", "1.2.-3" })
        Assert.Throws<InvalidDataException>(() => ReleaseOf(version).Check());
      // Each change breaks one field: a name for another version, an uppercase digest, a
      // 63-character digest, a zero size, and 12884901889, which is 3 × 2^32 + 1, one byte over 12
      // GiB.
      foreach (var change in new Action<Release>[] { r => r.name = "CylaVik-Voice-Studio-Offline-1.2.4.zip", r => r.sha = r.sha.ToUpperInvariant(),
          r => r.sha = r.sha.Substring(1), r => r.size = 0, r => r.size = 12884901889L }) {
        // A fresh record is built for each change, so the broken fields never add up.
        var release = ReleaseOf("1.2.3");
        change(release);
        Assert.Throws<InvalidDataException>(() => release.Check());
      }
    }

    [Fact]
    public async Task LatestFallsBackOnlyOnTheFirstCheckAndCapsTheBody() {
      File.Delete(Studio.Feed);
      using (var http = new HttpClient()) {
        // With the feed deleted, only the first check (true) falls back to 1.1.1. A later check
        // (false) throws the not-yet-published IOException.
        Assert.Equal("1.1.1", (await Release.Latest(http, true, CancellationToken.None)).version);
        var missing = await Assert.ThrowsAsync<IOException>(() => Release.Latest(http, false, CancellationToken.None));
        Assert.Equal("更新情報はまだ公開されていません。", missing.Message);
        // The note alone holds 8192 characters, so the body goes over the cap. It is refused as
        // invalid data even on a first check, where a missing feed would fall back.
        File.WriteAllText(Studio.Feed, "{\"version\":\"1.2.0\",\"note\":\"" + new string('x', 8192) + "\"}");
        await Assert.ThrowsAsync<InvalidDataException>(() => Release.Latest(http, true, CancellationToken.None));
      }
    }

    [Fact]
    public void LocatedTakesOnlyAPlainFolderUnderPrograms() {
      var root = Studio.Temp();
      var programs = Path.Combine(root, "Programs");
      // Programs2 shares the text prefix of Programs, and real lies outside it. The link under
      // Programs points at real.
      foreach (var dir in new[] { "Programs/app", "Programs2/app", "real/app" }) Write(root, dir + "/" + Distribution.Exe, "");
      Studio.Link(Path.Combine(root, "real"), Path.Combine(programs, "link"));
      Assert.Equal(Path.Combine(programs, "app", Distribution.Exe), Distribution.Located(programs, Path.Combine(programs, "app")));
      // Refused cases: a folder outside Programs, a sibling that only shares its prefix, a path
      // through a symlink, and a folder with no exe.
      Assert.Null(Distribution.Located(programs, Path.Combine(root, "real", "app")));
      Assert.Null(Distribution.Located(programs, Path.Combine(root, "Programs2", "app")));
      Assert.Null(Distribution.Located(programs, Path.Combine(programs, "link", "app")));
      Assert.Null(Distribution.Located(programs, Path.Combine(programs, "none")));
    }

    [Fact]
    public void CheckExternalTargetRefusesAChangedOrNewerInstallThenARunningApp() {
      var host = Studio.Temp();
      var exe = Path.Combine(host, Distribution.Exe);
      Write(host, "resources/app/package.json", "{\"version\":\"1.2.0\"}");
      // With false as the last argument, matching paths and two nulls both pass.
      Distribution.CheckExternalTarget(exe, exe, new Version("1.3.0"), false);
      Distribution.CheckExternalTarget(null, null, new Version("1.3.0"), false);
      const string changed = "録音ラボのインストール状態が変わりました。更新を確認し直してください。";
      // With true, differing paths or a target version no newer than the installed 1.2.0 give the
      // changed-state message. Only when both agree does the running-app message appear.
      Assert.Equal(changed, Assert.Throws<IOException>(() => Distribution.CheckExternalTarget(null, exe, new Version("1.3.0"), true)).Message);
      Assert.Equal(changed, Assert.Throws<IOException>(() => Distribution.CheckExternalTarget(exe, exe, new Version("1.2.0"), true)).Message);
      Assert.StartsWith("録音内容を保存して", Assert.Throws<IOException>(() => Distribution.CheckExternalTarget(exe, exe, new Version("1.3.0"), true)).Message);
    }

    /// <summary>
    /// Prepare returns the exception's message, or null on success, so each line below compares one
    /// outcome.
    /// </summary>
    static string Prepare(byte[] package, Action<Release> change = null) {
      var release = ReleaseOf("1.2.3", package);
      if (change != null) change(release);
      try { Distribution.Prepare(new MemoryStream(package), release, Studio.Temp(), s => { }, CancellationToken.None); return null; }
      catch (Exception ex) { return ex.Message; }
    }

    static byte[] Zip(params string[] names) {
      var data = new MemoryStream();
      // Entries are stored uncompressed and hold their own names. The archive is disposed before
      // ToArray so that its central directory has been written.
      using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true))
        foreach (var name in names) using (var entry = new StreamWriter(zip.CreateEntry(name, CompressionLevel.NoCompression).Open())) entry.Write(name);
      return data.ToArray();
    }

    [Fact]
    public void PrepareRefusesAnotherLengthDigestOrLayout() {
      const string setup = "CylaVik-Voice-Studio-Setup-1.2.3.exe", runtime = "studio-runtime.zip";
      Assert.Null(Prepare(Zip(setup, runtime)));
      // One byte short gives the length message, but one byte over gives the digest message. A
      // missing runtime or a duplicated entry fails the layout check.
      Assert.Equal("容量が一致しません。", Prepare(Zip(setup, runtime), r => r.size--));
      Assert.Equal("配布ファイルの検証に失敗しました。", Prepare(Zip(setup, runtime), r => r.size++));
      Assert.Equal("配布ファイルの検証に失敗しました。", Prepare(Zip(setup, runtime), r => r.sha = new string('0', 64)));
      Assert.Equal("配布物の構成が不正です。", Prepare(Zip(setup)));
      Assert.Equal("配布物の構成が不正です。", Prepare(Zip(setup, runtime, runtime)));
    }

    [Fact]
    public void SafeRefusesNamesThatEscapeOrAliasAndLinks() {
      var root = Studio.Temp();
      // Names are refused when they are empty, "." or "..", or end in a dot or a space, which
      // Windows path rules strip and so alias.
      Assert.Equal(Path.Combine(root, "a", "b"), ComponentInstall.Safe(root, "a/b"));
      foreach (var name in new[] { "", ".", "..", "x.", "x " })
        Assert.Equal("更新パスが不正です。", Assert.Throws<InvalidDataException>(() => ComponentInstall.Safe(root, name)).Message);
      Studio.Link(Studio.Temp(), Path.Combine(root, "link"));
      // Any component of the path that is a symlink is refused with an IOException, not an
      // invalid-data error.
      Assert.Equal("リンク先は更新できません。", Assert.Throws<IOException>(() => ComponentInstall.Safe(root, "link/file")).Message);
    }

    [Fact]
    public void NeedFullGivesEachReason() {
      // The reasons come in order: no host, no registration, unreadable JSON, another revision,
      // and a missing probe.
      var plan = new Plan { revision = "r1", probes = new[] { Part("runtime/engine.bin", "engine") } };
      var host = Studio.Temp();
      Assert.Equal("初回インストール", ComponentInstall.NeedFull(null, plan));
      Assert.Equal("オフライン環境の登録情報がありません", ComponentInstall.NeedFull(host, plan));
      Write(host, "resources/app/offline-studio.json", "not json");
      Assert.Equal("オフライン環境の登録情報を読み取れません", ComponentInstall.NeedFull(host, plan));
      Write(host, "resources/app/offline-studio.json", "{\"modelRevision\":\"r2\"}");
      Assert.Equal("音声モデルのバージョンが異なります", ComponentInstall.NeedFull(host, plan));
      Write(host, "resources/app/offline-studio.json", "{\"modelRevision\":\"r1\"}");
      const string probe = "必要な実行環境が不足しているか、内容が異なります（engine.bin）";
      Assert.Equal(probe, ComponentInstall.NeedFull(host, plan));
      // "engime" has the same length as "engine", so only the digest tells it apart.
      Write(host, "runtime/engine.bin", "engime");
      Assert.Equal(probe, ComponentInstall.NeedFull(host, plan));
      Write(host, "runtime/engine.bin", "engine");
      Assert.Null(ComponentInstall.NeedFull(host, plan));
    }

    [Fact]
    public void ApplySwapsOnlyAfterEveryFileVerifies() {
      var host = Studio.Temp();
      Write(host, "resources/app/same.txt", "same");
      Write(host, "resources/app/old.txt", "old");
      var plan = new Plan { app = new[] { Part("same.txt", "same"), Part("voices/new.txt", "new") } };
      Func<string, Func<Part, Stream>> serve = body => p => new MemoryStream(Encoding.UTF8.GetBytes(body));
      // Each body fails differently: one character short, one over, and the right length with the
      // wrong content. Each throws invalid data.
      foreach (var body in new[] { "ne", "neww", "nex" })
        Assert.IsType<InvalidDataException>(Record.Exception(() => ComponentInstall.Apply(host, plan, serve(body), s => { }, () => { })));
      // The last callback throws after the files have verified. Only app may remain under
      // resources, with old.txt intact, so nothing was swapped or left staged.
      Assert.Throws<IOException>(() => ComponentInstall.Apply(host, plan, serve("new"), s => { }, () => { throw new IOException(); }));
      Assert.Equal(new[] { Path.Combine(host, "resources", "app") }, Directory.GetDirectories(Path.Combine(host, "resources")));
      Assert.Equal("old", File.ReadAllText(Path.Combine(host, "resources", "app", "old.txt")));
      Assert.Equal(3, ComponentInstall.Apply(host, plan, serve("new"), s => { }, () => { }));
      // 15 is the length of "/resources/app/", leaving paths relative to app. old.txt is gone, so
      // the new tree holds exactly the plan's files.
      Assert.Equal(new[] { "same.txt", "voices/new.txt" }, Directory.GetFiles(Path.Combine(host, "resources", "app"), "*", SearchOption.AllDirectories)
        .Select(f => f.Substring(host.Length + 15)).OrderBy(f => f));
    }

    [Fact]
    public void DownloadPartTakesOnlyTheListedSize() {
      var file = new FileInfo(Directory.GetFiles(Path.Combine(Studio.Downloads, "studio-parts")).First());
      // The served part's file name without its extension is used as its digest.
      var part = new Part { path = "x", sha = Path.GetFileNameWithoutExtension(file.Name), size = file.Length };
      using (var http = new HttpClient()) {
        Assert.Equal(file.Length, ComponentInstall.DownloadPart(http, part).Length);
        // One byte more than the served file is refused, and so is 67108865, one byte over 64 MiB.
        part.size++;
        Assert.Throws<InvalidDataException>(() => ComponentInstall.DownloadPart(http, part));
        part.size = 67108865;
        Assert.Throws<InvalidDataException>(() => ComponentInstall.DownloadPart(http, part));
      }
    }
  }
}
