/*
 * Verifies signed update catalogs, maps catalog paths into the install folder, rewrites strings
 * inside mail files, and keeps one launcher running per install folder. Main first routes WebView2
 * assembly loads to a subfolder, then does one of three things: it checks a catalog from the
 * command line and exits, it starts a companion process for a running game, or it takes the
 * single-instance lock and runs the main form. Verify checks the RSA signature over the raw
 * manifest bytes before parsing them, and then sends every entry through SafePath. Hash and
 * HashProgress return 64-character lowercase hex digests, the length Verify requires of each
 * entry.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
public class Entry { public string path; public string sha256; public long size; }
public class Release { public string version; public string updateId; public string releasedAt; public int fileCount; public Entry[] files; }
public static class Launcher {
  public const string Build="2026.10.23.1", Site="https://launcher-site.example", UpdateSite="https://downloads.launcher-site.example";
  public static EventWaitHandle Activation;
  public static string SettingsFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Selnovan Jalrolix");
  public static string Root = AppDomain.CurrentDomain.BaseDirectory;
  public static string Hash(string p){using(var h=new SHA256CryptoServiceProvider())using(var f=File.OpenRead(p))return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// The buffer is the file length divided by 16, rounded up and kept between 1 and 65536, so small
  /// files still report in about 16 steps. For example, a 102400-byte file reads 6400 bytes at a
  /// time and reports 6, 12, 18 and so on. A percentage is reported only when it changes, and a
  /// final 100 is forced, so an empty file reports 0 and then 100.
  /// </summary>
  public static string HashProgress(string path,IProgress<int> progress){using(var h=new SHA256CryptoServiceProvider())using(var f=File.OpenRead(path)){var b=new byte[(int)Math.Max(1,Math.Min(65536L,(f.Length+15)/16))];int n,last=-1;long total=0;progress.Report(0);while((n=f.Read(b,0,b.Length))>0){h.TransformBlock(b,0,n,null,0);total+=n;var p=(int)(total*100/Math.Max(1,f.Length));if(p!=last){progress.Report(p);last=p;}}h.TransformFinalBlock(new byte[0],0,0);if(last!=100)progress.Report(100);return BitConverter.ToString(h.Hash).Replace("-","").ToLowerInvariant();}}
  /// <summary>
  /// Backslashes, a leading slash, colons, and empty, "." or ".." segments are rejected. The path
  /// must then start with Data/ (case-insensitive) or exactly match one of the listed names. The
  /// final check adds a trailing separator to Root, so a sibling folder whose name merely begins
  /// with Root's name fails.
  /// </summary>
  public static string SafePath(string rel){ if(string.IsNullOrEmpty(rel)||rel.Contains("\\")||rel.StartsWith("/")||rel.Contains(":")||rel.Split('/').Any(x=>(x=="..")||(x==".")||(x==""))) throw new InvalidDataException("Unsafe update path"); if(!rel.StartsWith("Data/",StringComparison.OrdinalIgnoreCase)&&!new[]{"JalrolixCore.dat","basics.dll","DEUtil.dll","GL.dll","IFC22.dll","MSVCRTD.dll","fs.his"}.Contains(rel))throw new InvalidDataException("Unexpected update file"); var full=Path.GetFullPath(Path.Combine(Root,rel.Replace('/',Path.DirectorySeparatorChar))); if(!full.StartsWith(Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid path"); return full; }
  /// <summary>
  /// The key comes from the embedded public.xml, and the signature is checked before any JSON is
  /// parsed. A fileCount of 0 skips the count check. Duplicate paths are found without regard to
  /// case. JalrolixCore.dat must be listed, and SafePath accepts only that exact spelling.
  /// </summary>
  public static Release Verify(byte[] manifest,byte[] signature){using(var rsa=new RSACryptoServiceProvider()){var asm=Assembly.GetExecutingAssembly();using(var stream=asm.GetManifestResourceStream("public.xml"))using(var reader=new StreamReader(stream)){rsa.FromXmlString(reader.ReadToEnd());if(!rsa.VerifyData(manifest,CryptoConfig.MapNameToOID("SHA256"),signature))throw new InvalidDataException("Update signature is invalid.");}}var r=new JavaScriptSerializer{MaxJsonLength=4194304}.Deserialize<Release>(Encoding.UTF8.GetString(manifest));if(r==null||r.files==null||r.files.Length==0||r.files.Length>10000)throw new InvalidDataException("Invalid update catalog.");Version tmpVersion;if(!Version.TryParse(r.version,out tmpVersion))throw new InvalidDataException("Invalid release version.");if(r.fileCount!=0&&r.fileCount!=r.files.Length)throw new InvalidDataException("File count does not match catalog.");if(r.updateId!=null&&(r.updateId.Length>80||r.updateId.Length<1))throw new InvalidDataException("Invalid update ID.");DateTime tmpDate;if(r.releasedAt!=null&&!DateTime.TryParse(r.releasedAt,out tmpDate))throw new InvalidDataException("Invalid release date.");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var e in r.files){SafePath(e.path);if(!seen.Add(e.path)||e.size<0||e.size>1000000000||e.sha256==null||e.sha256.Length!=64||e.sha256.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Invalid file entry.");} if(!seen.Contains("JalrolixCore.dat"))throw new InvalidDataException("Game engine missing from catalog.");return r;}
  public static void Open(string page){ Process.Start(new ProcessStartInfo(Site+"/?page="+page){UseShellExecute=true}); }
  public static void TranslateSystemMail(){
    var src=Assembly.GetExecutingAssembly().GetManifestResourceStream("mail-translations.json"); if(src==null) return;
    Dictionary<string,string> pairs; using(var reader=new StreamReader(src)) pairs=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(reader.ReadToEnd());
    // Each hex key is decoded pairwise into a byte pattern, and each value is encoded as ASCII.
    var replacements=pairs.Select(x=>new KeyValuePair<byte[],byte[]>(Enumerable.Range(0,x.Key.Length/2).Select(i=>Convert.ToByte(x.Key.Substring(i*2,2),16)).ToArray(),Encoding.ASCII.GetBytes(x.Value))).ToArray();
    var dir=Path.Combine(Root,"UserSet"); if(!Directory.Exists(dir)) return;
    foreach(var path in Directory.GetFiles(dir,"*.mail")){
      // Files larger than 10 MB are left unchanged.
      var data=File.ReadAllBytes(path); if(data.Length>10*1024*1024) continue; bool changed=false;
      using(var output=new MemoryStream()){
        for(int pos=0;pos<data.Length;){
          KeyValuePair<byte[],byte[]> hit=default(KeyValuePair<byte[],byte[]>);
          // Treats the next four bytes as a length in machine byte order. A match needs that
          // length to equal the key's length, to fit in the remaining data, and to be followed by
          // exactly the key's bytes.
          if(pos+4<=data.Length){uint declared=BitConverter.ToUInt32(data,pos); foreach(var item in replacements) if(declared==item.Key.Length && declared<=data.Length-pos-4){ bool same=true; for(int i=0;i<item.Key.Length;i++) if(data[pos+4+i]!=item.Key[i]){same=false;break;} if(same){hit=item;break;} }}
          // On a match, the prefix and text are replaced. For example, 03 00 00 00 followed by a
          // 3-byte key becomes the value's length plus its bytes, and pos moves ahead by 7.
          // Otherwise one byte is copied, so every offset is tried.
          if(hit.Key!=null){byte[] len=BitConverter.GetBytes(hit.Value.Length); output.Write(len,0,4);output.Write(hit.Value,0,hit.Value.Length);pos+=4+hit.Key.Length;changed=true;}else output.WriteByte(data[pos++]);
        }
        // The backup is made only once, so the first original survives repeated runs. Writing to a
        // .tmp file and then calling File.Replace swaps the whole file in at once.
        if(changed){ string backup=path+".before-english"; if(!File.Exists(backup)) File.Copy(path,backup); string tmp=path+".tmp"; File.WriteAllBytes(tmp,output.ToArray()); File.Replace(tmp,path,null); }
      }
    }
  }
  [STAThread]
  public static int Main(string[] args){
    // Only the two WebView2 assemblies are redirected to Data/System/Launcher. Returning null for
    // any other name lets normal resolution failure proceed.
    AppDomain.CurrentDomain.AssemblyResolve+=delegate(object sender,ResolveEventArgs eventArgs){
      var name=new AssemblyName(eventArgs.Name).Name;
      if(name!="Microsoft.Web.WebView2.Core"&&name!="Microsoft.Web.WebView2.WinForms")return null;
      return Assembly.LoadFrom(Path.Combine(Root,"Data/System/Launcher",name+".dll"));
    };
    // Returns 0 for a valid catalog. An invalid one throws out of Main.
    if(args.Length==3&&args[0]=="--verify"){Verify(File.ReadAllBytes(args[1]),File.ReadAllBytes(args[2]));return 0;}
    try{DisplayLayout.SetProcessDpiAwarenessContext(new IntPtr(-4));}catch(EntryPointNotFoundException){}
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // Requires mode M or R and exactly 64 lowercase hex characters.
    if(args.Length==3&&args[0]=="--service"&&(args[1]=="M"||args[1]=="R")&&args[2].Length==64&&args[2].All(c=>"0123456789abcdef".Contains(c)))
    {
      // Reading MainModule for another process can throw, so those processes count as no match.
      // The game must also have a main window.
      var game=Process.GetProcesses().FirstOrDefault(p=>{try{return string.Equals(p.MainModule.FileName,Path.Combine(Root,"JalrolixCore.dat"),StringComparison.OrdinalIgnoreCase)&&p.MainWindowHandle!=IntPtr.Zero;}catch{return false;}});
      if(game==null)return 1;
      // Passes the game's process id as 8 hex digits.
      var psi=new ProcessStartInfo(Path.Combine(Root,"Data/System/JalrolixPanel.exe"),"--service "+args[1]+" "+args[2]+" "+game.Id.ToString("x8"));psi.UseShellExecute=false;psi.WorkingDirectory=Root;Process.Start(psi);return 0;
    }
    // Any arguments other than none or --resume-start end the process with 1.
    bool resume=args.Length==1&&args[0]=="--resume-start";if(args.Length!=0&&!resume)return 1;
    // Hashing the upper-cased full path gives every spelling of one folder the same lock name,
    // while different install folders get separate instances.
    string instance; using(var sha=SHA256.Create())instance=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(Root).ToUpperInvariant()))).Replace("-","");
    // A second launcher for the same folder signals Activation and exits with 0 instead of opening
    // another window.
    bool created; using(var once=new Mutex(true,"Local\\JalrolixLauncher-"+instance,out created))using(Activation=new EventWaitHandle(false,EventResetMode.AutoReset,"Local\\JalrolixLauncherActivate-"+instance)){if(!created){Activation.Set();return 0;}try{RunLauncher(resume);}finally{once.ReleaseMutex();}}return 0;
  }
  [MethodImpl(MethodImplOptions.NoInlining)] static void RunLauncher(bool resume){Application.Run(new MainForm(true,null,resume));}
}
/// <summary>
/// Sets TLS 1.2 for the whole process, which affects every later connection, not just this client.
/// </summary>
public class NetClient : WebClient { public NetClient(){ ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; }
 /// <summary>
 /// Each request times out after 15 seconds.
 /// </summary>
 protected override WebRequest GetWebRequest(Uri uri){var request=base.GetWebRequest(uri);request.Timeout=15000;return request;} }
public class DisplayChoice { public string Mode="Windowed",Resolution="1024 × 768",Language="en"; }
public class FileProgressSnapshot { public int sequence,file,total,checkedFiles,totalFiles;public string path,phase; }
