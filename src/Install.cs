/*
 * Installs or updates the application from a signed component list shipped beside the setup
 * program. Main takes a single-instance mutex and shows a status window. Once the window is shown,
 * it loads the list and asks NeedFull whether the installed tree can be patched. If so, Apply
 * builds a new resources/app tree from reused and downloaded files and swaps it in with two
 * directory moves; otherwise the full package is downloaded, unpacked and its setup run. The guard
 * delegate runs again before each swap or launch, and success requires the installed version to
 * equal the list's version.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CylaVik.Studio {
 sealed class Part{public string path{get;set;} public long size{get;set;} public string sha{get;set;}}
 /// <summary>
 /// Bound from plan.json inside the list archive; revision is compared with the installed
 /// modelRevision, app lists every file of the new tree and probes lists files that must already
 /// match for patching.
 /// </summary>
 sealed class Plan{public Release full{get;set;} public string revision{get;set;} public Part[] app{get;set;} public Part[] probes{get;set;}}
 static class ComponentInstall {
  /// <summary>
  /// Lowercase hex SHA-256 of the stream from its current position, so callers must rewind before
  /// reusing the stream.
  /// </summary>
  internal static string Digest(Stream input) { using (var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(input)).Replace("-","").ToLowerInvariant(); }
  internal static Plan Load(string sidecar) {
   string expected; using(var r=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PlanSha"))) expected=r.ReadToEnd().Trim();
   // The list is rejected above 2097152 bytes (2 MiB) or when its digest differs from the embedded
   // one, before the zip is parsed; Position is reset because hashing consumed the stream.
   using(var stream=File.OpenRead(sidecar)) { if(stream.Length>2097152||Digest(stream)!=expected) throw new InvalidDataException("更新一覧の検証に失敗しました。"); stream.Position=0; using(var zip=new ZipArchive(stream,ZipArchiveMode.Read)) using(var r=new StreamReader(zip.GetEntry("plan.json").Open())) { var p=new JavaScriptSerializer().Deserialize<Plan>(r.ReadToEnd()); p.full.Check(); return p; } }
  }
  /// <summary>
  /// Missing paths pass silently, so checks can run on files and directories that do not exist yet.
  /// </summary>
  static void NoLink(string path){ try{ if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("リンク先は更新できません。"); }catch(FileNotFoundException){}catch(DirectoryNotFoundException){} }
  internal static string Safe(string root,string name){
   // Every ancestor up to the drive root is checked, so a junction anywhere above the host also
   // stops the update.
   var current=Path.GetFullPath(root); for(string d=current;d!=null;d=Path.GetDirectoryName(d)) NoLink(d);
   // Each '/'-separated segment must be a plain name, so "a/../b", "a//b" or "x." throw instead of
   // escaping or aliasing the root.
   foreach(var p in name.Split('/')) { if(p==""||p=="."||p==".."||p.TrimEnd(' ','.')!=p||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new InvalidDataException("更新パスが不正です。"); current=Path.Combine(current,p); NoLink(current); } return current;
  }
  /// <summary>
  /// The size check runs first so a different-length file is rejected without hashing it.
  /// </summary>
  internal static bool Matches(string path, Part f) { if(!File.Exists(path)||new FileInfo(path).Length!=f.size) return false; using(var s=File.OpenRead(path)) return Digest(s)==f.sha; }
  static string Tree(string host){ return Safe(host,"resources/app"); }
  /// <summary>
  /// Undoes a swap interrupted between its two moves, when the live tree is gone but the backup
  /// survived.
  /// </summary>
  internal static void Recover(string host) { string c=Tree(host),p=Safe(host,"resources/.h3-studio-app-previous"); if(!Directory.Exists(c)&&Directory.Exists(p)) Directory.Move(p,c); }
  /// <summary>
  /// Returns null when patching is possible, otherwise a user-facing reason that triggers the full
  /// install.
  /// </summary>
  internal static string NeedFull(string host,Plan p) {
   if(host==null) return "初回インストール"; var f=Safe(host,"resources/app/offline-studio.json"); if(!File.Exists(f)) return "オフライン環境の登録情報がありません";
   // Malformed JSON is reported as a reason rather than an error, so it leads to the full-install
   // offer.
   Dictionary<string,object> d; try{ d=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(f)); }catch(ArgumentException){ return "オフライン環境の登録情報を読み取れません"; }
   // A missing key and a revision of another type both count as mismatches, because object.Equals
   // compares type and value.
   if(d==null||!d.ContainsKey("modelRevision")||!object.Equals(d["modelRevision"],p.revision)) return "音声モデルのバージョンが異なります";
   foreach(Part probe in p.probes) if(!Matches(Safe(host,probe.path),probe)) return "必要な実行環境が不足しているか、内容が異なります（"+Path.GetFileName(probe.path)+"）"; return null;
  }
  /// <summary>
  /// Deletes files one by one after a link check, so a junction inside the tree throws instead of
  /// being followed.
  /// </summary>
  static void Clean(string root) { if(!Directory.Exists(root))return; NoLink(root); foreach(var f in Directory.GetFiles(root)){NoLink(f);File.Delete(f);} foreach(var d in Directory.GetDirectories(root))Clean(d); Directory.Delete(root,false); }
  internal static long Apply(string host,Plan plan,Func<Part,Stream> fetch,Action<string> status,Action guard) {
   // A GUID-named staging folder keeps leftovers from an earlier run from colliding with this one.
   string tree=Tree(host),previous=Safe(host,"resources/.h3-studio-app-previous"),next=Safe(host,"resources/.h3-studio-next-"+Guid.NewGuid().ToString("N")); long downloaded=0; Directory.CreateDirectory(next);
   try {
    foreach(Part f in plan.app) {
    var source=Safe(tree,f.path); var dest=Safe(next,f.path); Directory.CreateDirectory(Path.GetDirectoryName(dest));
    // A file already identical in the live tree is copied locally; a duplicate path in plan.app
    // makes the copy or CreateNew throw.
    if(Matches(source,f)) File.Copy(source,dest); else {
    status("変更分を取得中："+f.path); using(var body=fetch(f))using(var o=new FileStream(dest,FileMode.CreateNew)) {
     var b=new byte[65536];long left=f.size;int r;
     // At most f.size bytes are read; for size 100000 the loop writes 65536 then 34464 bytes.
     while(left>0&&(r=body.Read(b,0,(int)Math.Min(b.Length,left)))>0){o.Write(b,0,r);left-=r;}
     // A short body leaves left above zero, and any extra byte after size is reached fails the
     // part.
     if(left!=0||body.ReadByte()!=-1) throw new InvalidDataException("差分のサイズが一致しません。");
    } downloaded+=f.size; }
    // Every staged file, copied or downloaded, is rehashed, so the live tree is untouched until
    // all parts verify.
    if(!Matches(dest,f)) throw new InvalidDataException("差分の検証に失敗しました。元の録音ラボは変更していません。");
    }
    // The guard runs just before the swap, since the user may have started the application during
    // downloads.
    guard(); if(Directory.Exists(previous)) Clean(previous);
    // If the second move fails, the backup is moved back so the install is never left without
    // resources/app.
    Directory.Move(tree,previous); try{Directory.Move(next,tree);}catch{Directory.Move(previous,tree);throw;} return downloaded;
   } finally { if(Directory.Exists(next))Clean(next); }
  }
  internal static Stream DownloadPart(HttpClient client,Part f) { using(var response=client.GetAsync(Release.Origin+"studio-parts/"+f.sha+".bin",HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) { response.EnsureSuccessStatusCode(); if(f.size<0||f.size>67108864) throw new InvalidDataException("差分のサイズが一致しません。"); var length=response.Content.Headers.ContentLength; if(length!=f.size)throw new InvalidDataException("差分のサイズが一致しません。"); var b=new MemoryStream((int)f.size); using(var body=response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()) { var chunk=new byte[65536]; int r; while((r=body.Read(chunk,0,chunk.Length))>0){if(b.Length+r>f.size) throw new InvalidDataException();b.Write(chunk,0,r);} } b.Position=0;return b; } }
 }
 static class SmartSetup {
  /// <summary>
  /// Returns 0 only when the final version check passes; refusal, cancellation and every error
  /// leave 1.
  /// </summary>
  [STAThread] internal static int Main() {
   System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12; Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false); int result=1;
   using (var mutex=new Mutex(false,@"Local\CylaVik-Studio-Components-v1")) { using (var window=new Form{Text="録音ラボのセットアップ",ClientSize=new Size(475,78),StartPosition=FormStartPosition.CenterScreen,ControlBox=false}) using(var label=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Text="インストール状態を確認しています…"}) {
    // An abandoned mutex still grants ownership, so a crashed earlier run does not block updates.
    bool owned;try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;} if(!owned){MessageBox.Show("別の録音ラボ更新が進行中です。");return 1;}window.Controls.Add(label);
    window.Shown+=async (s,e) => {
     try {
      // Progress is built on the UI thread, so reports from background tasks update the label
      // there.
      IProgress<string> report=new Progress<string>(msg=>label.Text=msg); Action<string> status=report.Report;
      Distribution.Ordinary(); var plan=ComponentInstall.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"studio-runtime.zip")); string exe=Distribution.Installed(),host=exe==null?null:Path.GetDirectoryName(exe);
      // The guard fails if the installed executable path changed since this check or the
      // application is running.
      Action guard=delegate { if(Distribution.Installed()!=exe||Distribution.Running()) throw new IOException("録音ラボを閉じてから更新してください。"); }; guard();
      // Recover runs before anything reads the tree, and a newer installed version is never
      // downgraded.
      if(host!=null) { ComponentInstall.Recover(host); if(Distribution.InstalledVersion(exe)>new Version(plan.full.version)) throw new IOException("新しいバージョンがインストール済みです。"); }
      string need=await Task.Run(()=>ComponentInstall.NeedFull(host,plan)); bool fullMode=need!=null;
      // Redirects and cookies are off, so each request reaches only the URL it names.
      using (var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}) using(var client=new HttpClient(handler){Timeout=TimeSpan.FromHours(2)}) {
       if(!fullMode) await Task.Run(()=>ComponentInstall.Apply(host,plan,p=>ComponentInstall.DownloadPart(client,p),status,guard));
       else { if(MessageBox.Show(window,need+"。完全版（約"+(plan.full.size/1e9).ToString("0.00")+" GB）を取得しますか？\n登録音声と設定は残ります。",window.Text,MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.OK) return;
        // Needs 20000000000 bytes free on the temporary folder's drive before anything is
        // downloaded.
        if(new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace<20000000000L) throw new IOException("完全版の展開には20 GB以上の空き容量が必要です。");
        var dir=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"h3-studio-full-"+Guid.NewGuid().ToString("N"))).FullName;
        try {
         var full=plan.full;
         // The advertised length must equal the list's size before unpacking starts on a
         // background thread.
         using (var response=await client.GetAsync(Release.Origin+"studio-full/"+full.name,HttpCompletionOption.ResponseHeadersRead)) { response.EnsureSuccessStatusCode(); long? advertised=response.Content.Headers.ContentLength; if(advertised!=full.size)throw new InvalidDataException(); using(var body=await response.Content.ReadAsStreamAsync()) { await Task.Run(()=>Distribution.Prepare(body,full,dir,status,CancellationToken.None)); } }
         // The setup file name is built from the list's version; a non-zero exit code fails the
         // install.
         guard(); label.Text="完全版をインストール中…"; string setup=Path.Combine(dir,"CylaVik-Voice-Studio-Setup-"+full.version+".exe"); using(var p=Distribution.Start(setup)) { await Task.Run(()=>p.WaitForExit()); if(p.ExitCode!=0)throw new IOException("完全版のインストールに失敗しました。"); }
        } finally { foreach(var name in new[]{plan.full.name,"studio-runtime.zip","CylaVik-Voice-Studio-Setup-"+plan.full.version+".exe"}) File.Delete(Path.Combine(dir,name)); Directory.Delete(dir,false); }
       }
      }
      // Both paths converge here; for list version 2.1.0 the installed executable must report
      // exactly 2.1.0.
      string installed=Distribution.Installed(); if(installed==null||Distribution.InstalledVersion(installed)!=new Version(plan.full.version)) throw new IOException("更新後のバージョンを確認できませんでした。"); result=0;
     } catch(Exception ex) { MessageBox.Show(window,ex.Message,window.Text,MessageBoxButtons.OK,MessageBoxIcon.Warning); }
     finally{window.Close();}
    }; try{Application.Run(window);}finally{mutex.ReleaseMutex();} } }
   return result;  }
 }
}
