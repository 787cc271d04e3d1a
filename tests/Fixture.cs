/*
 * Shared test helpers. They create a fresh game folder, sign data with the test release key, build
 * catalogs, start helper processes, serve a folder over HTTP, read pending reports, poll
 * conditions and run STA threads. Test parallelization is disabled for the assembly because these
 * helpers assign static Launcher paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization=true)]
public static class Fixture
{
    /// <summary>A key of src/mail-translations.json, whose English text is "Welcome".</summary>
    public static readonly byte[] MailKey={0xc8,0xaf,0xbf,0xb5,0xc7,0xd5,0xb4,0xcf,0xb4,0xd9};
    /// <summary>
    /// Resolves four levels up from the test output folder.
    /// </summary>
    public static readonly string Stubs=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../stubs"));
    /// <summary>A fresh game folder as Launcher.Root, with its own settings folder.</summary>
    public static string Game()
    {
        // A new GUID makes each call's folder unique.
        string root=Path.Combine(Path.GetTempPath(),"launcher-test-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Root keeps a trailing separator; SettingsFolder has none.
        Launcher.Root=root+Path.DirectorySeparatorChar;
        Launcher.SettingsFolder=Path.Combine(root,"settings");
        return root;
    }
    public static byte[] Sign(byte[] data)
    {
        // The signature uses RSA with SHA-256 and the private key in release-key.xml. These are
        // the signatures the tests expect Launcher.Verify to accept.
        using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(File.ReadAllText(Path.Combine(Stubs,"release-key.xml")));return rsa.SignData(data,CryptoConfig.MapNameToOID("SHA256"));}
    }
    /// <summary>A catalog of the named files of a folder, with their sizes and hashes.</summary>
    public static byte[] Catalog(string folder,params string[] paths)
    {
        Entry[] files=paths.Select(p=>{byte[] b=File.ReadAllBytes(Path.Combine(folder,p));return new Entry{path=p,size=b.Length,sha256=DiagnosticQueue.Hash(b)};}).ToArray();
        // fileCount equals the number of entries, and each hash comes from DiagnosticQueue.Hash
        // over the file's bytes.
        return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Release{version="2026.10.23.1",fileCount=files.Length,files=files}));
    }
    public static Process Start(string file,string args)
    {
        // Standard output is redirected so callers can read what the process prints, such as the
        // collector's pin.
        return Process.Start(new ProcessStartInfo(file,args){UseShellExecute=false,RedirectStandardOutput=true});
    }
    /// <summary>The update site stand-in's way: python3's http.server on the test config's port.</summary>
    public static void Site(string folder,Action run)
    {
        Process site=Start("python3","-m http.server --bind 127.0.0.1 --directory "+folder+" 18431");
        // Waits until port 18431 accepts a connection before running. The server is killed even if
        // run throws.
        try{Until(()=>{try{using(new System.Net.Sockets.TcpClient("127.0.0.1",18431))return true;}catch{return false;}});run();}
        finally{site.Kill();site.WaitForExit();}
    }
    public static DiagnosticReport[] Pending(string kind)
    {
        string folder=Path.Combine(DiagnosticQueue.Root,"pending");
        // A missing pending folder yields an empty array instead of an exception.
        return (Directory.Exists(folder)?Directory.GetFiles(folder,"*.json"):new string[0]).Select(f=>DiagnosticQueue.Json.Deserialize<DiagnosticReport>(File.ReadAllText(f))).Where(r=>r.kind==kind).ToArray();
    }
    public static void Until(Func<bool> done)
    {
        // Polls up to 300 times, 100 ms apart, for about 30 seconds in all. It then asserts once
        // more, so a timeout fails the test.
        for(int i=0;i<300&&!done();i++)Thread.Sleep(100);
        Assert.True(done());
    }
    public static Thread Sta(ThreadStart run)
    {
        // WinForms windows and Application.Run need a single-threaded apartment.
        Thread thread=new Thread(run);thread.SetApartmentState(ApartmentState.STA);thread.Start();return thread;
    }
}
