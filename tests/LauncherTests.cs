/*
 * Unit checks for Launcher's entry points and rules. They cover catalog signature checks through
 * --verify, SafePath rejections, catalog shape rules, hash progress steps, --service argument
 * errors, the journal actions of a window that only opens and closes, and system mail translation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
public class LauncherTests
{
    /// <summary>
    /// Keeps every reported value in order.
    /// </summary>
    sealed class Recorder : IProgress<int> { public List<int> Values=new List<int>(); public void Report(int value){Values.Add(value);} }
    [Fact]
    public void VerifyPassesASignedCatalogAndThrowsOnAChangedOne()
    {
        string game=Fixture.Game(),json=Path.Combine(game,"release.json"),sig=Path.Combine(game,"release.sig");
        File.WriteAllText(Path.Combine(game,"JalrolixCore.dat"),"engine");
        byte[] catalog=Fixture.Catalog(game,"JalrolixCore.dat");
        File.WriteAllBytes(json,catalog);File.WriteAllBytes(sig,Fixture.Sign(catalog));
        Assert.Equal(0,Launcher.Main(new[]{"--verify",json,sig}));
        // Flipping one bit near the end of the JSON breaks the signature. The InvalidDataException
        // propagates out of Main.
        catalog[catalog.Length-2]^=1;File.WriteAllBytes(json,catalog);
        Assert.Throws<InvalidDataException>(()=>Launcher.Main(new[]{"--verify",json,sig}));
    }
    [Fact]
    public void VerifySafePathAndHashProgressRules()
    {
        string game=Fixture.Game();
        // Rejected forms: empty, parent step, rooted, backslash, drive letter, doubled slash, dot
        // segment, and "readme.txt".
        foreach(string path in new[]{"","../JalrolixCore.dat","/JalrolixCore.dat","Data\\a","C:/a","Data//a","Data/./a","readme.txt"})
            Assert.Throws<InvalidDataException>(()=>Launcher.SafePath(path));
        Assert.Equal(Path.Combine(game,"Data","a"),Launcher.SafePath("Data/a"));
        Func<int,string[],byte[]> catalog=(count,paths)=>Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Release{version="1.0",fileCount=count,files=paths.Select(p=>new Entry{path=p,size=1,sha256=new string('a',64)}).ToArray()}));
        // A fileCount of 0 passes here with two entries.
        Launcher.Verify(catalog(0,new[]{"JalrolixCore.dat","Data/a"}),Fixture.Sign(catalog(0,new[]{"JalrolixCore.dat","Data/a"})));
        // Each must fail: two paths differing only in case, a catalog without JalrolixCore.dat, a
        // count of 3 for two entries, and a path with a parent step.
        foreach(byte[] wrong in new[]{catalog(2,new[]{"JalrolixCore.dat","jalrolixcore.DAT"}),catalog(1,new[]{"Data/a"}),catalog(3,new[]{"JalrolixCore.dat","Data/a"}),catalog(1,new[]{"Data/../JalrolixCore.dat"})})
            Assert.Throws<InvalidDataException>(()=>Launcher.Verify(wrong,Fixture.Sign(wrong)));
        string file=Path.Combine(game,"file");
        File.WriteAllBytes(file,new byte[160000]);
        Recorder progress=new Recorder();
        Assert.Equal(DiagnosticQueue.FileHash(file),Launcher.HashProgress(file,progress));
        // 160000 zero bytes report in 16 equal steps of 6.25%, truncated. For example, step 3 is
        // 18.75, which reports as 18.
        Assert.Equal(new[]{0,6,12,18,25,31,37,43,50,56,62,68,75,81,87,93,100},progress.Values);
        File.WriteAllBytes(file,new byte[0]);progress=new Recorder();Launcher.HashProgress(file,progress);
        // An empty file still reports 0 and then 100.
        Assert.Equal(new[]{0,100},progress.Values);
    }
    [Fact]
    public void ServiceReturnsOneOnWrongArgumentsAndWithNoGame()
    {
        Fixture.Game();
        // Exit code 1 for an unknown letter, for a short argument that is not 64 characters, and
        // for R in an empty game folder.
        Assert.Equal(1,Launcher.Main(new[]{"--service","X",new string('a',64)}));
        Assert.Equal(1,Launcher.Main(new[]{"--service","M","ABC"}));
        Assert.Equal(1,Launcher.Main(new[]{"--service","R",new string('a',64)}));
    }
    [Fact]
    public void TheWindowQueuesOneSessionReportWithItsOpenAndClose()
    {
        Fixture.Game();
        // A fresh event for the form's activation registration.
        Launcher.Activation=new EventWaitHandle(false,EventResetMode.AutoReset);
        // check=false keeps the form off the network; it closes itself as soon as it is shown.
        Fixture.Sta(()=>{MainForm form=new MainForm(false,null,false);form.Shown+=delegate{form.Close();};Application.Run(form);}).Join();
        DiagnosticReport report=Fixture.Pending("launcher_session").Single();
        Assert.Equal(new[]{"open","close"},report.actions.Select(a=>a.action));
        Assert.Empty(Directory.GetFiles(Path.Combine(DiagnosticQueue.Root,"launcher-active")));
    }
    [Fact]
    public void SystemMailRules()
    {
        string game=Fixture.Game(),mail=Path.Combine(game,"UserSet","a.mail"),other=Path.Combine(game,"UserSet","b.mail");
        byte[] key=Fixture.MailKey;
        // Layout: a byte 1, a 4-byte length from BitConverter, then the text. With the key's 10
        // bytes, only prefix 10 matches the text that follows.
        Func<int,byte[]> text=prefix=>new byte[]{1}.Concat(BitConverter.GetBytes(prefix)).Concat(key).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(mail));
        File.WriteAllBytes(mail,text(10));File.WriteAllBytes(other,text(11));
        Launcher.TranslateSystemMail();
        // The translated record gets the new length, 7, followed by the 7 ASCII bytes.
        Assert.Equal(new byte[]{1}.Concat(BitConverter.GetBytes(7)).Concat(Encoding.ASCII.GetBytes("Welcome")),File.ReadAllBytes(mail));
        Assert.Equal(text(11),File.ReadAllBytes(other));
        // A file that is not translated gets no backup.
        Assert.False(File.Exists(other+".before-english"));
        File.WriteAllBytes(mail,text(10).Concat(text(10)).ToArray());
        Launcher.TranslateSystemMail();
        // After the second run, the backup still holds the original record.
        Assert.Equal(text(10),File.ReadAllBytes(mail+".before-english"));
    }
}
