/*
 * Exercises the diagnostic queue against a local collector process and the file system. Sync
 * delivers a report only when DiagnosticQueue.Pin matches the pin the collector prints. The
 * journal turns a leftover session file with a dead process into an error report and queues a full
 * batch of actions. Enqueue stores a given report only once, and the delivery log rotates its
 * numbered copies once it grows too large.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
public class DiagnosticsTests
{
    static string Log { get { return File.ReadAllText(Path.Combine(DiagnosticQueue.Root,"delivery.jsonl")); } }
    [Fact]
    public void SyncDeliversToTheCollectorOnlyWithItsPin()
    {
        string game=Fixture.Game(),collector=Path.Combine(game,"collector");
        new LauncherJournal().Close();
        string id=DiagnosticQueue.Enqueue(new DiagnosticReport{session_id="sync",kind="launcher_session"});
        // The collector script serves on port 18447 and stores received reports under collector.
        // Its first line of standard output is its pin.
        Process server=Fixture.Start("python3",Path.Combine(Fixture.Stubs,"collector.py")+" "+collector+" 18447");
        try
        {
            string pin=server.StandardOutput.ReadLine();
            // Any pin other than the printed one must leave the report pending and log the network
            // status.
            DiagnosticQueue.Pin=new string('0',64);
            DiagnosticBridge.Sync();
            Assert.True(File.Exists(Path.Combine(DiagnosticQueue.Root,"pending",id+".json")));
            Assert.Contains("pending network_status=",Log);
            // A pending file with an arbitrary name and an empty object must end up in quarantine
            // rather than be sent.
            File.WriteAllText(Path.Combine(DiagnosticQueue.Root,"pending","renamed.json"),"{}");
            DiagnosticQueue.Pin=pin;
            DiagnosticBridge.Sync();
        }
        finally{server.Kill();server.WaitForExit();}
        Assert.True(File.Exists(Path.Combine(DiagnosticQueue.Root,"quarantine","renamed.json")));
        Assert.Empty(Directory.GetFiles(Path.Combine(DiagnosticQueue.Root,"pending")));
        Assert.True(File.Exists(Path.Combine(DiagnosticQueue.Root,"sent",id+".ack.json")));
        // The sent copy must be byte-for-byte what the collector stored.
        Assert.Equal(File.ReadAllBytes(Path.Combine(DiagnosticQueue.Root,"sent",id+".json")),File.ReadAllBytes(Path.Combine(collector,"reports",id+".json")));
        Assert.Contains("acknowledged "+id,Log);
    }
    [Fact]
    public void JournalRecoversADeadSessionAndQueuesFullBatches()
    {
        Fixture.Game();
        LauncherJournal journal=new LauncherJournal();
        // "true" exits at once, which yields the id of a process that is no longer running.
        Process dead=Process.Start(new ProcessStartInfo("true"){UseShellExecute=false});dead.WaitForExit();
        string left=Path.Combine(DiagnosticQueue.Root,"launcher-active","left.json");
        // Imitates an active-session file left behind by a launcher whose game process has died.
        File.WriteAllText(left,DiagnosticQueue.Json.Serialize(new DiagnosticReport{session_id="left",kind="launcher_session",game_pid=dead.Id,session_started_utc=DateTime.UtcNow.ToString("o"),actions={new DiagnosticAction{action="open"}}}));
        // Constructing a new journal is what finds the leftover file, removes it and queues it as
        // launcher_error with "recovered" appended.
        new LauncherJournal();
        Assert.False(File.Exists(left));
        Assert.Equal(new[]{"open","recovered"},Fixture.Pending("launcher_error").Single().actions.Select(a=>a.action));
        Assert.True(File.Exists(Path.Combine(DiagnosticQueue.Root,"launcher-active",journal.Session+".json")));
        // The batch is queued as soon as it fills, without the journal being closed.
        for(int i=0;i<128;i++)journal.Record("step","ok");
        Assert.Equal(128,Fixture.Pending("launcher_session").Single().actions.Count);
    }
    [Fact]
    public void EnqueueWritesAReportOnceAndTheLogRotates()
    {
        DiagnosticQueue.Root=Path.Combine(Fixture.Game(),"diagnostics");
        DiagnosticReport report=new DiagnosticReport{session_id="once",kind="launcher_session"};
        // Enqueueing the same report twice returns the same id and writes one pending file.
        Assert.Equal(DiagnosticQueue.Enqueue(report),DiagnosticQueue.Enqueue(report));
        Assert.Single(Directory.GetFiles(Path.Combine(DiagnosticQueue.Root,"pending")));
        string log=Path.Combine(DiagnosticQueue.Root,"delivery.jsonl");
        Assert.Single(File.ReadAllLines(log));
        // Pre-existing numbered copies, so the shift can be checked.
        for(int i=1;i<=4;i++)File.WriteAllText(log+"."+i,i.ToString());
        // 2097153 bytes is 2 MiB plus one byte. The next Log call then shifts each numbered copy
        // up by one (.1 to .2, .2 to .3, .3 to .4) and moves the full log to .1.
        File.WriteAllText(log,new string('x',2097153));
        DiagnosticQueue.Log("rotated");
        Assert.Equal(2097153L,new FileInfo(log+".1").Length);
        Assert.Equal(new[]{"1","2","3"},Enumerable.Range(2,3).Select(i=>File.ReadAllText(log+"."+i)));
        Assert.Contains("rotated",File.ReadAllText(log));
    }
}
