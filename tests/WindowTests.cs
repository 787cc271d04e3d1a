/*
 * End-to-end runs of Launcher.Main against a folder served over local HTTP. In the first test,
 * --resume-start repairs the file that differs, leaves the matching file untouched, starts the
 * compiled engine with the saved fullscreen 1280×1024 plan, and translates the system mail. In the
 * second test, a served file that no longer matches its catalog fails the check without creating
 * the target. A second Main call returns 0 and restores the first, minimized window.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
public class WindowTests
{
    [Fact]
    public void CheckRepairsTheCatalogAndResumeStartRunsTheEngineWithThePlan()
    {
        string game=Fixture.Game(),site=Path.Combine(game,"site");
        Directory.CreateDirectory(Path.Combine(site,"Data"));Directory.CreateDirectory(Path.Combine(game,"Data"));Directory.CreateDirectory(Path.Combine(game,"UserSet"));
        // mcs compiles the engine source into the served JalrolixCore.dat. The game folder has no
        // copy, so the check must download it.
        Fixture.Start("mcs","-nologo -out:"+Path.Combine(site,"JalrolixCore.dat")+" "+Path.Combine(Fixture.Stubs,"engine.cs")).WaitForExit();
        File.WriteAllText(Path.Combine(site,"Data","same.txt"),"same");File.WriteAllText(Path.Combine(game,"Data","same.txt"),"same");
        // Differs locally, so it must be replaced with the served text.
        File.WriteAllText(Path.Combine(site,"Data","changed.txt"),"served");File.WriteAllText(Path.Combine(game,"Data","changed.txt"),"edited");
        byte[] catalog=Fixture.Catalog(site,"JalrolixCore.dat","Data/same.txt","Data/changed.txt");
        File.WriteAllBytes(Path.Combine(site,"release.json"),catalog);File.WriteAllBytes(Path.Combine(site,"release.sig"),Fixture.Sign(catalog));
        DateTime same=File.GetLastWriteTimeUtc(Path.Combine(game,"Data","same.txt"));
        Directory.CreateDirectory(Launcher.SettingsFolder);
        // The saved choice sets the plan, and "en" turns on mail translation before the engine
        // starts.
        File.WriteAllText(Path.Combine(Launcher.SettingsFolder,"display.json"),"{\"Mode\":\"Fullscreen\",\"Resolution\":\"1280 × 1024\",\"Language\":\"en\"}");
        byte[] key=Fixture.MailKey;
        // Here the file is a 4-byte length followed by the key.
        File.WriteAllBytes(Path.Combine(game,"UserSet","system.mail"),BitConverter.GetBytes(key.Length).Concat(key).ToArray());
        int exit=-1;
        // Main runs on an STA thread and must finish within 60 seconds while the server is up.
        Fixture.Site(site,()=>Assert.True(Fixture.Sta(()=>exit=Launcher.Main(new[]{"--resume-start"})).Join(60000)));
        Assert.Equal(0,exit);
        Assert.Equal("served",File.ReadAllText(Path.Combine(game,"Data","changed.txt")));
        Assert.Equal(same,File.GetLastWriteTimeUtc(Path.Combine(game,"Data","same.txt")));
        // The engine runs as its own process, so its log is polled for.
        Fixture.Until(()=>File.Exists(Path.Combine(game,"engine.log")));
        Assert.Equal("--width 1280 --height 1024 --fullscreen",File.ReadAllText(Path.Combine(game,"engine.log")).Trim());
        Assert.Equal("Welcome",Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(game,"UserSet","system.mail")).Skip(4).ToArray()));
    }
    [Fact]
    public void AWrongDownloadFailsTheCheckAndASecondLauncherHandsOver()
    {
        string game=Fixture.Game(),site=Path.Combine(game,"site");
        Directory.CreateDirectory(site);
        File.WriteAllText(Path.Combine(site,"JalrolixCore.dat"),"engine");
        byte[] catalog=Fixture.Catalog(site,"JalrolixCore.dat");
        // Same 6-byte size as "engine" but a different hash, so the download fails the hash
        // comparison.
        File.WriteAllText(Path.Combine(site,"JalrolixCore.dat"),"other!");
        File.WriteAllBytes(Path.Combine(site,"release.json"),catalog);File.WriteAllBytes(Path.Combine(site,"release.sig"),Fixture.Sign(catalog));
        int exit=-1;
        Fixture.Site(site,()=>
        {
            Thread first=Fixture.Sta(()=>exit=Launcher.Main(new string[0]));
            Fixture.Until(()=>Application.OpenForms.Count==1&&Fixture.Pending("launcher_error").Length==1);
            Assert.Equal("InvalidDataException",Fixture.Pending("launcher_error")[0].actions.Last().error_type);
            // The temporary file is deleted, and the target is never created.
            Assert.False(File.Exists(Path.Combine(game,"JalrolixCore.dat")));
            Form form=Application.OpenForms[0];
            form.Invoke(new Action(()=>form.WindowState=FormWindowState.Minimized));
            // The second launcher returns 0 at once. The first window must then leave the
            // minimized state.
            Assert.Equal(0,Launcher.Main(new string[0]));
            Fixture.Until(()=>(FormWindowState)form.Invoke(new Func<FormWindowState>(()=>form.WindowState))==FormWindowState.Normal);
            form.Invoke(new Action(form.Close));
            // Closing the first window lets its Main return, and that return code is checked
            // below.
            first.Join();
        });
        Assert.Equal(0,exit);
    }
}
