/*
 * Records launcher activity as diagnostic reports, keeps them under a per-installation folder in
 * local application data, and uploads them over HTTPS with a pinned server certificate and an
 * RSA-signed request. LauncherJournal rewrites a journal file for the running session after every
 * action, so a later launcher start can find a session whose process is gone and queue it as an
 * interrupted error. Queued reports wait in a "pending" folder, each named by its SHA-256.
 * DiagnosticQueue.Sync sends them oldest first, stores the server receipt as an ack file, moves
 * each report to "sent", and prunes old acks. Named mutexes derived from the diagnostics root keep
 * log writes and uploads from overlapping across processes. VerifiedFiles remembers the size and
 * write time of files whose hash matched, so they can later be checked as unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
/// <summary>
/// Owns one launcher session. Every Record call rewrites the session's journal file, Flush moves
/// the collected actions into the upload queue, and Close ends the session and starts an upload
/// pass.
/// </summary>
public sealed class LauncherJournal
{
    /// <summary>
    /// Holds the actions gathered since the last successful Flush, which empties the list after
    /// queueing it.
    /// </summary>
    private readonly DiagnosticReport report;
    /// <summary>
    /// Checked, Total and Changed are copied into every action that Record adds, and this class
    /// never changes them itself.
    /// </summary>
    public int Checked;
    public int Total;
    public int Changed;
    public string Session { get { return report.session_id; } }
    /// <summary>
    /// Holds one journal per running launcher session, named by session id, which is how the
    /// constructor finds sessions left behind.
    /// </summary>
    private static string Folder { get { return Path.Combine(DiagnosticQueue.Root, "launcher-active"); } }
    /// <summary>
    /// A journal counts as live only when its pid is running this same executable and started
    /// within 5 seconds of the recorded session start, which rules out a reused pid. For example, a
    /// recorded start of 10:00:00 and a process start of 10:00:03 give 3 s, so the journal is live.
    /// Any exception, such as an exited process, denied access or an unparsable date, counts as
    /// dead.
    /// </summary>
    private static bool Alive(DiagnosticReport r)
    {
        try
        {
            using (Process p = Process.GetProcessById(r.game_pid))
                return !p.HasExited && string.Equals(p.MainModule.FileName,ApplicationPath(),StringComparison.OrdinalIgnoreCase) && Math.Abs((p.StartTime.ToUniversalTime()-DateTime.Parse(r.session_started_utc).ToUniversalTime()).TotalSeconds)<5;
        }catch{return false;}
    }
    private static string ApplicationPath(){return Process.GetCurrentProcess().MainModule.FileName;}
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    public string Phase="open";
    public string Version=DiagnosticConfig.Version;
    public string Manifest=new string('0',64);
    public string FileHash=new string('0',64);
    /// <summary>
    /// GameRoot must be set before DiagnosticBridge.Root is read, because Root is computed from it.
    /// The recovery pass then runs before this session writes its own journal.
    /// </summary>
    public LauncherJournal()
    {
        DiagnosticQueue.GameRoot=Path.GetFullPath(Launcher.Root).TrimEnd(Path.DirectorySeparatorChar);
        DiagnosticQueue.Root=DiagnosticBridge.Root;
        Directory.CreateDirectory(Folder);
        // Each leftover journal whose owner is not live is marked launcher_error with exit code
        // FFFFFFFF, given a "recovered" action (the oldest is dropped at 128), queued, and then
        // deleted. If queueing fails, the file stays and is retried on the next start.
        foreach(string path in Directory.GetFiles(Folder,"*.json"))
            try{DiagnosticReport r=DiagnosticQueue.Json.Deserialize<DiagnosticReport>(File.ReadAllText(path)); if(!Alive(r)){r.kind="launcher_error";r.client_utc=DateTime.UtcNow.ToString("o");r.exit_code="FFFFFFFF"; if(r.actions.Count>=128)r.actions.RemoveAt(0); r.actions.Add(new DiagnosticAction{time=r.client_utc,action="recovered",phase="open",result="interrupted",code="FFFFFFFF"});DiagnosticQueue.Enqueue(r);File.Delete(path);}}catch{DiagnosticQueue.Log("launcher_recovery_failed");}
        // Uses the process start time rather than the current time, so Alive's 5-second comparison
        // against session_started_utc holds for this process.
        string start=Process.GetCurrentProcess().StartTime.ToUniversalTime().ToString("o");
        report=new DiagnosticReport{component="launcher",session_id=Guid.NewGuid().ToString("N"),kind="launcher_session",client_utc=start,session_started_utc=start,game_pid=Process.GetCurrentProcess().Id,engine_sha256=new string('0',64)};
        // Writes the journal at once, so a crash right after startup still leaves a file to
        // recover.
        Record("open","ok");
    }
    /// <summary>
    /// Errors here are logged and swallowed, so diagnostics never break the caller.
    /// </summary>
    public void Record(string action,string result,Exception error=null)
    {
        try
        {
            string type=error==null?"":error.GetType().Name;
            // Any exception type outside this list is reported as "Other", which keeps error_type
            // to a fixed set of values. It stays empty when there is no error.
            string[] stable={"IOException","InvalidDataException","WebException","Win32Exception","UnauthorizedAccessException","CryptographicException","TimeoutException","InvalidOperationException","ArgumentException","FileNotFoundException"};
            if(type!=""&&!stable.Contains(type))type="Other";
            report.client_utc=DateTime.UtcNow.ToString("o");
            report.client_version=Version;
            // Capped at 604800000 ms, which is seven days.
            report.duration_ms=Math.Min(604800000L,elapsed.ElapsedMilliseconds);
            // At 128 actions the current batch is queued as its own report and the list is
            // cleared. A long session therefore becomes several reports that share one session_id.
            // When the queue refuses the batch, the oldest action is dropped so the list stays at 128.
            if(report.actions.Count>=128)Flush(false); if(report.actions.Count>=128)report.actions.RemoveAt(0);
            // The code is the exception's HRESULT as eight uppercase hex digits, such as
            // "80070002" for a missing file, and "00000000" when there is no error.
            report.actions.Add(new DiagnosticAction{time=report.client_utc,action=action,phase=Phase,result=result,checked_files=Checked,total_files=Total,changed_files=Changed,version=Version,manifest_sha256=Manifest,file_sha256=FileHash,code=error==null?"00000000":((uint)Marshal.GetHRForException(error)).ToString("X8"),error_type=type});
            // Rewrites the whole journal atomically after every action, so it always holds the
            // complete current batch.
            DiagnosticQueue.Atomic(Path.Combine(Folder,Session+".json"),System.Text.Encoding.UTF8.GetBytes(DiagnosticQueue.Json.Serialize(report)));
        }catch(Exception e){DiagnosticQueue.Log("launcher_journal_error_type="+e.GetType().Name);}
    }
    public void Engine(string hash){report.engine_sha256=hash;}
    /// <summary>
    /// Replaces the report's default display values (800x600, 96 dpi, windowed) with the launcher's
    /// actual plan.
    /// </summary>
    public void Display(DisplayPlan plan){report.display=new DiagnosticDisplay{width=plan.width,height=plan.height,dpi=plan.dpi,windowed=plan.windowed};}
    /// <summary>
    /// Queues the batch as launcher_error immediately, rather than waiting for the 128-action flush
    /// or Close.
    /// </summary>
    public void Failure(Exception error){Record("failure","error",error);Flush(true);}
    public void Flush(bool failed=false)
    {
        // An empty batch is never queued. kind is set per batch, so one session can yield both
        // session and error reports.
        try{ if(report.actions.Count==0)return; report.kind=failed?"launcher_error":"launcher_session";
            // If Enqueue throws, for example because the queue is full or the report is too large,
            // the actions stay in the list and the journal is left unchanged.
            DiagnosticQueue.Enqueue(report); report.actions.Clear();
            // Rewrites the journal with the emptied list, so a later recovery does not queue the
            // same actions again.
            DiagnosticQueue.Atomic(Path.Combine(Folder,Session+".json"),System.Text.Encoding.UTF8.GetBytes(DiagnosticQueue.Json.Serialize(report)));
        }catch(Exception e){DiagnosticQueue.Log("launcher_queue_error_type="+e.GetType().Name);}
    }
    public void Close()
    {
        Record("close","ok");
        Flush();
        // The journal is deleted only when Flush emptied the list. If queueing failed, the journal
        // stays behind, and a later launcher start recovers it as an interrupted error once this
        // process has exited.
        try{ if(report.actions.Count==0)File.Delete(Path.Combine(Folder,Session+".json"));}catch{}
        // Runs an upload pass at the end of every session.
        DiagnosticBridge.Sync();
    }
}
/// <summary>
/// Default values used when LauncherJournal.Display is never called.
/// </summary>
public class DiagnosticDisplay{
    public int width=800;
    public int height=600;
    public int dpi=96;
    public bool windowed=true;
}
public class DiagnosticEvent{
    public string time;
    public string @event;
    public uint code;
}
public class DiagnosticFrame{
    public string address;
    public string module;
    public string offset;
    public string source;
}
public class DiagnosticException{
    public string time;
    public string code;
    public string address;
    public string module;
    public string module_offset;
    public string read_address;
    public bool first_chance;
    public Dictionary<string,string> registers=new Dictionary<string,string>();
    public List<DiagnosticFrame> frames=new List<DiagnosticFrame>();
    public Dictionary<string,uint> animation=new Dictionary<string,uint>();
}
public class DiagnosticNetwork{
    public int local_port;
    public int remote_port;
}
public class DiagnosticAction{public string time; public string action; public string phase; public string result; public int checked_files; public int total_files; public int changed_files; public string version=DiagnosticConfig.Version; public string manifest_sha256=new string('0',64); public string file_sha256=new string('0',64); public string code="00000000"; public string error_type="";}
/// <summary>
/// JavaScriptSerializer writes these public fields under their own names, so the field names are
/// the JSON keys. The launcher journal leaves exceptions, events and network empty.
/// </summary>
public class DiagnosticReport{public string session_id; public string kind; public string engine_sha256; public string client_utc; public string session_started_utc; public long duration_ms; public int game_pid; public int schema=2; public string component="game"; public string launcher_version=DiagnosticConfig.Version; public string diagnostic_version=DiagnosticConfig.Version; public List<DiagnosticAction> actions=new List<DiagnosticAction>();
 public string client_version=DiagnosticConfig.Version;public string exit_code="00000000";public DiagnosticDisplay display=new DiagnosticDisplay();
 public List<DiagnosticException> exceptions=new List<DiagnosticException>();public List<DiagnosticEvent> events=new List<DiagnosticEvent>();public List<DiagnosticNetwork> network=new List<DiagnosticNetwork>();}
public static class DiagnosticQueue
{
    /// <summary>
    /// Each access builds a new serializer. Its 262144-character limit matches the byte cap in
    /// Enqueue.
    /// </summary>
    public static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength=262144, RecursionLimit=20 }; } }
    /// <summary>
    /// This default is replaced by the LauncherJournal constructor with the launcher's own root.
    /// </summary>
    public static string GameRoot=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../.."));
    /// <summary>
    /// The last folder is the first 16 hex characters of the SHA-256 of the upper-cased game root,
    /// so each installation path gets its own folder regardless of letter case.
    /// </summary>
    public static string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Darkeden Jalrolix","Diagnostics",Hash(System.Text.Encoding.UTF8.GetBytes(GameRoot.ToUpperInvariant())).Substring(0,16));
    /// <summary>
    /// Endpoint and Pin can be overridden by DiagnosticBridge.Sync before an upload.
    /// </summary>
    public static string Endpoint=DiagnosticConfig.Endpoint;
    public static string Pin=DiagnosticConfig.CertificateSha256;
    public static string ReleaseVersion()
    {
        // Reads the installation record keyed by the hash of the trimmed, upper-cased root. Its
        // "version" is used only if it has four dot-separated numbers, the first being 20 plus two
        // digits. A missing file, a missing key or a non-matching value falls back to
        // DiagnosticConfig.Version.
        try{string id=Hash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(GameRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()));string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Darkeden Jalrolix","Installations",id+".json");Dictionary<string,object> installation=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));string version=installation["version"] as string;return Regex.IsMatch(version??"",@"^20[0-9]{2}\.[0-9]{1,2}\.[0-9]{1,2}\.[0-9]{1,4}$")?version:DiagnosticConfig.Version;}catch{return DiagnosticConfig.Version;}
    }
    private static string Folder(string name)
    {
        // Creates the subfolder on every call, so callers never need to check that it exists.
        string path=Path.Combine(Root,name);
        Directory.CreateDirectory(path);
        return path;
    }
    public static string Hash(byte[] data)
    {
        // Returns 64 lowercase hex characters, the same form as Pin and the queue file names.
        using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();
    }
    public static string FileHash(string path)
    {
        using (SHA256 sha=SHA256.Create())
        using (FileStream stream=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
    }
    public static void Atomic(string path,byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The temp file sits beside the target so the final move stays in the same folder, and the
        // random name keeps concurrent writers apart.
        string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Flush(true) pushes the bytes to disk before the swap, so readers see either the old file
        // or the complete new one.
        using (FileStream stream=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
        if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path);
    }
    public static void SaveActive(DiagnosticReport report)
    {
        // Stored in "active", which is a different folder from LauncherJournal's
        // "launcher-active".
        Atomic(Path.Combine(Folder("active"),report.session_id+".json"),System.Text.Encoding.UTF8.GetBytes(Json.Serialize(report)));
    }
    public static void FinishActive(string session)
    {
        string path=Path.Combine(Folder("active"),session+".json");
        if(File.Exists(path)) File.Delete(path);
    }
    /// <summary>
    /// Returns the report's SHA-256, which is also its queue file name.
    /// </summary>
    public static string Enqueue(DiagnosticReport report)
    {
        byte[] bytes=System.Text.Encoding.UTF8.GetBytes(Json.Serialize(report));
        // Reports over 262144 bytes are rejected here, matching the size check in Sync.
        if(bytes.Length>262144) throw new InvalidDataException("Diagnostic report exceeds limit.");
        string hash=Hash(bytes);
        string pending=Path.Combine(Folder("pending"),hash+".json");
        // Identical reports hash the same, so a report already pending or already acknowledged is
        // not written again, and its hash is still returned.
        if(File.Exists(pending) || File.Exists(Path.Combine(Folder("sent"),hash+".ack.json"))) return hash;
        // At 2048 pending files, new reports are refused with an IOException until uploads drain
        // the queue.
        if(Directory.GetFiles(Folder("pending"),"*.json").Length>=2048){Log("queue_full");throw new IOException("Diagnostic queue is full.");}
        Atomic(pending,bytes);Log("queued "+hash);return hash;
    }
    /// <summary>
    /// Appends one JSON line per message. Every failure is swallowed, and a message is dropped if
    /// the mutex is not obtained within one second.
    /// </summary>
    public static void Log(string message)
    {
        try{
            Directory.CreateDirectory(Root);
            string path=Path.Combine(Root,"delivery.jsonl");
            using (Mutex mutex=new Mutex(false,"Local\\JalrolixDiagLog-"+Hash(System.Text.Encoding.UTF8.GetBytes(Root)).Substring(0,16)))
            {
                bool owned=false;
                try
                {
                    try{owned=mutex.WaitOne(1000);}
                    catch(AbandonedMutexException){owned=true;}
                    if(!owned) return;
                    // Past 2 MiB, logs shift up one place (.3 to .4, .2 to .3, .1 to .2, then the
                    // current log to .1), so at most four old logs are kept.
                    if(File.Exists(path) && new FileInfo(path).Length>2097152L)
                    {
                        for(int i=3;i>=1;i--)
                        {
                            string from=path+"."+i,to=path+"."+(i+1);
                            if(File.Exists(to)) File.Delete(to);
                            if(File.Exists(from)) File.Move(from,to);
                        }
                        if(File.Exists(path+".1")) File.Delete(path+".1");
                        File.Move(path,path+".1");
                    }
                    File.AppendAllText(path,Json.Serialize(new { time=DateTime.UtcNow.ToString("o"), message=message })+Environment.NewLine);
                }
                finally
                {
                    if(owned) mutex.ReleaseMutex();
                }
            }
        }catch{}
    }
    /// <summary>
    /// Loads the per-user signing key from its DPAPI-protected file, or generates a key on first
    /// use and saves it there.
    /// </summary>
    private static RSACryptoServiceProvider Identity()
    {
        string key=Path.Combine(Root,"device-key.dpapi");
        Directory.CreateDirectory(Root);
        RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(2048,new CspParameters(24));
        // The key lives only in the protected file and is not kept in a key container.
        rsa.PersistKeyInCsp=false;
        // The file holds the full private key as XML, readable only by the same Windows user.
        if(File.Exists(key)) rsa.FromXmlString(System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(key),null,DataProtectionScope.CurrentUser)));
        else Atomic(key,ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(rsa.ToXmlString(true)),null,DataProtectionScope.CurrentUser));
        if(rsa.KeySize!=2048) throw new InvalidDataException("Invalid diagnostic identity.");
        return rsa;
    }
    /// <summary>
    /// Accepts a certificate only when the SHA-256 of its raw DER equals Pin and the current time
    /// is inside its validity window. A Pin given in settings must therefore be lowercase hex.
    /// </summary>
    public static bool ValidCertificate(X509Certificate cert)
    {
        if(cert==null) return false;
        X509Certificate2 c=new X509Certificate2(cert);
        return Hash(c.RawData)==Pin && DateTime.UtcNow>=c.NotBefore.ToUniversalTime() && DateTime.UtcNow<=c.NotAfter.ToUniversalTime();
    }
    /// <summary>
    /// Sends one report and returns the parsed JSON receipt. HTTP errors surface as WebException.
    /// </summary>
    private static Dictionary<string,object> Send(byte[] body,string id,RSACryptoServiceProvider rsa,long offset)
    {
        Uri uri=new Uri(Endpoint+"/v1/reports");
        if(uri.Scheme!="https") throw new InvalidOperationException("HTTPS required.");
        HttpWebRequest req=(HttpWebRequest)WebRequest.Create(uri);
        // Turns off redirects, proxy and keep-alive, and puts Pin in the connection group, so
        // connections made under another pin are not reused.
        req.Method="POST";req.ContentType="application/json";req.ContentLength=body.Length;req.Timeout=5000;req.ReadWriteTimeout=5000;req.AllowAutoRedirect=false;req.Proxy=null;req.KeepAlive=false;req.ConnectionGroupName="JalrolixDiagnostics-"+Pin;
        // The callback ignores the policy errors and decides only through ValidCertificate.
        req.ServerCertificateValidationCallback=new RemoteCertificateValidationCallback(delegate(object sender,X509Certificate certificate,X509Chain chain,SslPolicyErrors errors){return ValidCertificate(certificate);});
        RSAParameters p=rsa.ExportParameters(false);
        // The device id is the SHA-256 of the public modulus. The server receives the modulus
        // itself in X-Jalrolix-Key.
        string device=Hash(p.Modulus),nonce=Guid.NewGuid().ToString("N");
        // Unix seconds plus offset, written with invariant culture. Sync always passes an offset
        // of 0.
        string time=((long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds+offset).ToString(CultureInfo.InvariantCulture);
        // The signed text joins, with newlines, a fixed prefix, the method, the path, the device
        // id, the time, the nonce and the report id, so the server must rebuild exactly this text.
        string canonical="jalrolix-diagnostics-v1\nPOST\n/v1/reports\n"+device+"\n"+time+"\n"+nonce+"\n"+id;
        // SignData on this provider gives a PKCS#1 v1.5 signature over a SHA-256 digest of the
        // canonical text.
        req.Headers["X-Jalrolix-Device"]=device;req.Headers["X-Jalrolix-Key"]=Convert.ToBase64String(p.Modulus);req.Headers["X-Jalrolix-Report"]=id;req.Headers["X-Jalrolix-Time"]=time;req.Headers["X-Jalrolix-Nonce"]=nonce;req.Headers["X-Jalrolix-Signature"]=Convert.ToBase64String(rsa.SignData(System.Text.Encoding.UTF8.GetBytes(canonical),CryptoConfig.MapNameToOID("SHA256")));
        using (Stream stream=req.GetRequestStream()) stream.Write(body,0,body.Length);
        using (HttpWebResponse resp=(HttpWebResponse)req.GetResponse())
        using (Stream stream=resp.GetResponseStream())
        using (StreamReader reader=new StreamReader(stream))
        {char[] data=new char[8193];int count=reader.ReadBlock(data,0,data.Length);if(count>8192)throw new InvalidDataException("Invalid receipt size.");return Json.Deserialize<Dictionary<string,object>>(new string(data,0,count));}
    }
    private static bool ReceiptMatches(string path,string id)
    {
        // A receipt counts only if "accepted" is the boolean true and "report_id" equals the id. A
        // missing or unreadable file gives false.
        try{Dictionary<string,object> ack=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));return ack.ContainsKey("accepted")&&ack["accepted"] is bool&&(bool)ack["accepted"]&&ack.ContainsKey("report_id")&&(string)ack["report_id"]==id;}
        catch{return false;}
    }
    private static void Archive(string pending,string id)
    {
        string sent=Path.Combine(Folder("sent"),id+".json");
        // If a copy is already in "sent", the pending duplicate is simply deleted.
        if(!File.Exists(sent)) File.Move(pending,sent); else File.Delete(pending);
    }
    public static void Sync()
    {
        Directory.CreateDirectory(Root);
        string name="Local\\JalrolixDiagUpload-"+Hash(System.Text.Encoding.UTF8.GetBytes(Root)).Substring(0,16);
        using (Mutex mutex=new Mutex(false,name))
        {
            bool owned=false;
            try
            {
                // A zero wait means a second process finds the upload already running and returns
                // at once instead of queueing behind it.
                try{owned=mutex.WaitOne(0);}
                catch(AbandonedMutexException){owned=true;}
                if(!owned) return;
                // Sets TLS 1.2 for the whole process, not just this request.
                ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
                using (RSACryptoServiceProvider rsa=Identity())
                {
                DateTime deadline=DateTime.UtcNow.AddSeconds(35);
                int attempts=0;
                // Oldest files go first, so a stalled pass still delivers reports in roughly the
                // order they were written.
                foreach(string pending in Directory.GetFiles(Folder("pending"),"*.json").OrderBy(File.GetLastWriteTimeUtc))
                {
                    // A pass stops after 35 seconds or 8 files. attempts counts every file
                    // examined, including archived and quarantined ones, so the ninth file ends
                    // the pass.
                    if(DateTime.UtcNow>=deadline || attempts++>=8)
                    {
                        break;
                    }
                    string id=Path.GetFileNameWithoutExtension(pending);string ack=Path.Combine(Folder("sent"),id+".ack.json");
                    // A receipt saved earlier, for example before a crash that stopped the archive
                    // step, moves the report without sending it again.
                    if(ReceiptMatches(ack,id)) {Archive(pending,id);continue;}
                    // A file whose name is not 64 characters, whose size exceeds the cap, or whose
                    // content no longer hashes to its name is moved to quarantine and never sent.
                    if(id.Length!=64 || new FileInfo(pending).Length>262144 || FileHash(pending)!=id)
                    {
                        string quarantine=Path.Combine(Folder("quarantine"),Path.GetFileName(pending));
                        if(!File.Exists(quarantine)) File.Move(pending,quarantine);
                        Log("invalid_local_report");
                        continue;
                    }
                    try
                    {
                        byte[] body=File.ReadAllBytes(pending);
                        Dictionary<string,object> receipt=Send(body,id,rsa,0);
                        // A receipt that does not confirm this exact id throws, and the general
                        // catch below then ends the pass.
                        if(!receipt.ContainsKey("accepted") || !(receipt["accepted"] is bool) || !(bool)receipt["accepted"] || !receipt.ContainsKey("report_id") || (string)receipt["report_id"]!=id) throw new InvalidDataException("Receipt mismatch.");
                        // The receipt is stored before the archive step, so a crash between the
                        // two is settled on the next pass by ReceiptMatches.
                        Atomic(ack,System.Text.Encoding.UTF8.GetBytes(Json.Serialize(receipt)));
                        Archive(pending,id);Log("acknowledged "+id);
                    }
                    catch(WebException ex)
                    {
                        HttpWebResponse response=ex.Response as HttpWebResponse;
                        // Logs the network status and the HTTP code, which is 0 when no response
                        // came back. Then the pass stops, and the remaining files wait for the
                        // next Sync.
                        Log("pending network_status="+ex.Status+" http_status="+(int)(response==null?(HttpStatusCode)0:response.StatusCode));
                        if(response!=null)response.Dispose();
                        break;
                    }
                    catch(Exception ex)
                    {
                        Log("pending error_type="+ex.GetType().Name);
                        break;
                    }
                }
                }
                // Acks older than 30 days are deleted along with their report, even when the
                // upload loop stopped early.
                foreach(string ack in Directory.GetFiles(Folder("sent"),"*.ack.json"))
                {
                    if(File.GetLastWriteTimeUtc(ack)<DateTime.UtcNow.AddDays(-30))
                    {
                        // Removes the 9-character ".ack.json" suffix, so "abc.ack.json" maps to
                        // "abc.json".
                        string report=ack.Substring(0,ack.Length-9)+".json";
                        if(File.Exists(report))File.Delete(report);
                        File.Delete(ack);
                    }
                }
            } catch(Exception ex) {Log("sync_error_type="+ex.GetType().Name);}
            finally {if(owned)mutex.ReleaseMutex();}
        }
    }
}
public sealed class VerifiedFiles
{
    private readonly List<Stamp> files=new List<Stamp>();
    private sealed class Stamp{public string path;public long size;public long ticks;}
    /// <summary>
    /// A file passes only if its size matches, its hash matches, and its size and write time are
    /// unchanged after hashing. That rules out a file that changed while it was being read.
    /// </summary>
    public bool Verify(Entry entry,string path,IProgress<int> progress)
    {
        FileInfo i=new FileInfo(path);
        if(!i.Exists || i.Length!=entry.size)return false;
        long ticks=i.LastWriteTimeUtc.Ticks;
        if(Launcher.HashProgress(path,progress)!=entry.sha256)return false;
        FileInfo final=new FileInfo(path);
        if(!final.Exists || final.Length!=entry.size || final.LastWriteTimeUtc.Ticks!=ticks)return false;
        // The stamp is stored under SafePath of the entry's path, not the path argument, and
        // IsCurrent later checks that location.
        files.Add(new Stamp{path=Launcher.SafePath(entry.path),size=entry.size,ticks=ticks});
        return true;
    }
    /// <summary>
    /// Returns true when nothing was verified. Any size or write-time change, a missing file, or an
    /// access error gives false.
    /// </summary>
    public bool IsCurrent()
    {
        try
        {
            foreach(Stamp stamp in files)
            {
                FileInfo i=new FileInfo(stamp.path);
                if(!i.Exists || i.Length!=stamp.size || i.LastWriteTimeUtc.Ticks!=stamp.ticks)return false;
            }
            return true;
        }
        catch(IOException){return false;}
        catch(UnauthorizedAccessException){return false;}
    }
}
public static class DiagnosticBinding
{
    public const string HelperSha256="facd4e5f96243de11ba596f1b3e2da189f35d788612329139d585bde31c057bc";
}
public static class DiagnosticConfig
{
    public const string Version="2026.10.16.6";
    public const string Endpoint="https://203.0.113.10:8447";
    public const string CertificateSha256="3924f3015feeb349d11613e02109b6572afc0cc85b05a12a93ebb60b3c8f089a";
}
public class DisplayPlan{
    public int width;
    public int height;
    public int dpi;
    public bool windowed;
}
public static class DisplayLayout
{
    [DllImport("user32.dll")]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
}
public static class DiagnosticBridge
{
    /// <summary>
    /// Evaluated once, from the value DiagnosticQueue.Root has on first use. The LauncherJournal
    /// constructor reads it before reassigning Root.
    /// </summary>
    private static readonly string Parent=Path.GetDirectoryName(DiagnosticQueue.Root);
    /// <summary>
    /// The diagnostics folder of the current GameRoot, by the same formula as DiagnosticQueue.Root.
    /// </summary>
    public static string Root { get { return Path.Combine(Parent,DiagnosticQueue.Hash(System.Text.Encoding.UTF8.GetBytes(DiagnosticQueue.GameRoot.ToUpperInvariant())).Substring(0,16)); } }
    /// <summary>
    /// Non-empty DiagnosticsEndpoint and DiagnosticsCertificateSha256 app settings replace the
    /// compiled defaults. Because those fields are static, the override stays for the rest of the
    /// process.
    /// </summary>
    public static void Sync()
    {
        string endpoint=System.Configuration.ConfigurationManager.AppSettings["DiagnosticsEndpoint"],pin=System.Configuration.ConfigurationManager.AppSettings["DiagnosticsCertificateSha256"];
        if(!string.IsNullOrEmpty(endpoint))DiagnosticQueue.Endpoint=endpoint;
        if(!string.IsNullOrEmpty(pin))DiagnosticQueue.Pin=pin;
        DiagnosticQueue.Sync();
    }
}
