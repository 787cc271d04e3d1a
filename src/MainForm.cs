/*
 * The launcher window shows the site page, account and support links, and three display choices,
 * and runs a check, repair and launch cycle. Check starts Repair on a background thread. Repair
 * downloads a signed catalog, verifies each listed file through VerifiedFiles, re-downloads any
 * that fail, and posts progress back to the window. Launch turns the chosen mode and resolution
 * into a DisplayPlan, records it in the journal, starts the engine process and closes the window.
 * The journal records each phase and is closed when the form closes. A signal on
 * Launcher.Activation restores and activates the window.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
public class MainForm : Form {
  readonly LauncherJournal journal;
  readonly VerifiedFiles verified=new VerifiedFiles();
  readonly Label status=new Label{Dock=DockStyle.Bottom,Height=24};
  readonly ProgressBar bar=new ProgressBar{Dock=DockStyle.Bottom};
  /// <summary>
  /// Launch splits the resolution text on '×', so every resolution item must contain that character
  /// between two integers.
  /// </summary>
  readonly ComboBox mode=Choices("Windowed","Fullscreen"),resolution=Choices("800 × 600","1024 × 768","1280 × 1024"),language=Choices("en","ko");
  readonly Button start=new Button{Text="Start"};
  readonly RegisteredWaitHandle activation;
  /// <summary>
  /// passed becomes true only after a Repair succeeds. checking blocks a second Check while one is
  /// running.
  /// </summary>
  bool passed,checking;
  /// <summary>
  /// sequence is raised once for each progress report. shown holds the highest sequence already
  /// displayed, so reports that arrive out of order can be dropped.
  /// </summary>
  int shown,sequence;
  /// <summary>
  /// Computed on each access, so it follows any later change to Launcher.SettingsFolder.
  /// </summary>
  static string Settings{get{return Path.Combine(Launcher.SettingsFolder,"display.json");}}
  static ComboBox Choices(params string[] items){var box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=110};box.Items.AddRange(items);return box;}
  /// <summary>
  /// Reads the combo boxes, so it must run on the window's thread.
  /// </summary>
  DisplayChoice Choice{get{return new DisplayChoice{Mode=(string)mode.SelectedItem,Resolution=(string)resolution.SelectedItem,Language=(string)language.SelectedItem};}}
  public MainForm(bool check,string notice,bool resume){
    Text="Launcher "+Launcher.Build;ClientSize=new Size(960,640);
    var web=new WebView2{Dock=DockStyle.Fill};web.Source=new Uri(Launcher.Site);
    var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=34};
    foreach(string page in new[]{"account","support"}){var link=new LinkLabel{Text=page,AutoSize=true};link.LinkClicked+=delegate{try{Launcher.Open(page);}catch(Exception e){status.Text=e.Message;}};bottom.Controls.Add(link);}
    bottom.Controls.AddRange(new Control[]{mode,resolution,language,start});
    Controls.AddRange(new Control[]{web,bottom,bar,status});
    var choice=File.Exists(Settings)?new JavaScriptSerializer().Deserialize<DisplayChoice>(File.ReadAllText(Settings)):new DisplayChoice();
    mode.SelectedItem=choice.Mode;resolution.SelectedItem=choice.Resolution;language.SelectedItem=choice.Language;
    if(notice!=null)status.Text=notice;
    journal=new LauncherJournal();journal.Version=DiagnosticQueue.ReleaseVersion();
    // A timeout of -1 waits forever, and executeOnlyOnce=false keeps the registration alive, so
    // every signal restores the window. The callback runs on a pool thread, so it goes through Ui.
    activation=ThreadPool.RegisterWaitForSingleObject(Launcher.Activation,delegate{Ui(Restore);},null,-1,false);
    FormClosed+=delegate{activation.Unregister(null);journal.Close();};
    start.Click+=delegate{
      Directory.CreateDirectory(Launcher.SettingsFolder);File.WriteAllText(Settings,new JavaScriptSerializer().Serialize(Choice));
      // The choice is saved before anything else. If no check has passed yet, or the verified
      // files are no longer current, the check runs with then=true so the game starts after it;
      // otherwise the game starts at once.
      if(!passed||!verified.IsCurrent())Check(true);else Launch();
    };
    // Deferred to Shown so the window handle exists before any Ui or BeginInvoke call. resume
    // decides whether a successful check goes on to launch.
    if(check)Shown+=delegate{Check(resume);};
  }
  /// <summary>
  /// BeginInvoke throws InvalidOperationException when the handle is not created or is already
  /// gone. Swallowing it means work posted after the window closes is simply dropped.
  /// </summary>
  void Ui(Action action){try{BeginInvoke(action);}catch(InvalidOperationException){}}
  void Restore(){if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();}
  /// <summary>
  /// Fail may be called from the worker thread or from the window's thread. Only the control
  /// updates are marshalled back to the window.
  /// </summary>
  void Fail(Exception e){journal.Failure(e);Ui(delegate{checking=false;start.Enabled=true;status.Text=e.Message;});}
  /// <summary>
  /// Example: if the snapshot with sequence 7 is already shown, a late one with sequence 5 is
  /// ignored. bar.Value takes the overall percentage, and the status text shows the current file's
  /// percentage.
  /// </summary>
  void ShowProgress(FileProgressSnapshot s){if(s.sequence<shown)return;shown=s.sequence;bar.Value=s.total;status.Text=s.phase+" "+s.checkedFiles+"/"+s.totalFiles+" "+s.path+" "+s.file+"%";}
  /// <summary>
  /// Checks every catalog file on a worker thread and repairs the ones that fail from the update
  /// site; then, when asked, starts the game.
  /// </summary>
  void Check(bool then){
    // Runs on the window's thread, so SynchronizationContext.Current captured below is the
    // window's context.
    if(checking)return;checking=true;start.Enabled=false;
    SynchronizationContext ui=SynchronizationContext.Current;
    new Thread(delegate(){
      // Progress made on this thread reports through the window's context, in order.
      SynchronizationContext.SetSynchronizationContext(ui);
      // The flags and button are reset on the window's thread, and the game starts only when then
      // was true.
      try{Repair();Ui(delegate{checking=false;passed=true;start.Enabled=true;status.Text="Ready";if(then)Launch();});}
      catch(Exception e){Fail(e);}
    }){IsBackground=true}.Start();
  }
  void Repair(){
    // An UpdateSite entry in the app settings overrides Launcher.UpdateSite.
    string site=ConfigurationManager.AppSettings["UpdateSite"]??Launcher.UpdateSite;
    journal.Phase="catalog";
    byte[] manifest,signature;
    using(NetClient net=new NetClient()){manifest=net.DownloadData(site+"/release.json");signature=net.DownloadData(site+"/release.sig");}
    // Any failure to verify the catalog throws, which ends the whole check through Fail.
    Release release=Launcher.Verify(manifest,signature);
    // The counters restart for every run. Checked also serves as the file count already done in
    // the progress formula.
    journal.Manifest=DiagnosticQueue.Hash(manifest);journal.Version=release.version;journal.Total=release.files.Length;journal.Checked=journal.Changed=0;
    journal.Record("catalog","ok");
    journal.Phase="files";
    foreach(Entry entry in release.files){
      // SafePath throws InvalidDataException on a path it rejects, which aborts the remaining
      // entries.
      string path=Launcher.SafePath(entry.path);int done=journal.Checked;
      // done is captured per entry. Example: with 4 files, done=1 and p=50, total=(100+50)/4=37 by
      // integer division.
      var progress=new Progress<int>(p=>ShowProgress(new FileProgressSnapshot{sequence=++sequence,file=p,total=(done*100+p)/release.files.Length,checkedFiles=done,totalFiles=release.files.Length,path=entry.path,phase="files"}));
      if(!verified.Verify(entry,path,progress)){
        // The download goes to a temporary file beside the target and is swapped in only when
        // its size and SHA-256 match the catalog.
        string tmp=path+".download";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using(NetClient net=new NetClient())net.DownloadFile(site+"/"+entry.path,tmp);
        // On a size or hash mismatch, the temporary file is deleted and the existing target is
        // left as it was.
        if(new FileInfo(tmp).Length!=entry.size||Launcher.Hash(tmp)!=entry.sha256){File.Delete(tmp);throw new InvalidDataException("Downloaded file does not match the catalog: "+entry.path);}
        // File.Replace swaps over an existing target; File.Move is used when the target does not
        // exist yet.
        if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);
        journal.Changed++;journal.FileHash=entry.sha256;journal.Record("download","ok");
        // Runs Verify again on the file just swapped in. Its result is not used here, because the
        // hash was already compared above.
        verified.Verify(entry,path,progress);
      }
      // Counts matching and repaired files alike.
      journal.Checked++;
    }
    journal.Phase="ready";journal.Record("check","ok");
  }
  void Launch(){
    try{
      // "1280 × 1024" splits into "1280 " and " 1024". int.Parse accepts the surrounding spaces by
      // default.
      DisplayChoice choice=Choice;string[] size=choice.Resolution.Split('×');
      DisplayPlan plan=new DisplayPlan{width=int.Parse(size[0]),height=int.Parse(size[1]),windowed=choice.Mode=="Windowed"};
      // The DPI is read from the form's graphics and only goes to the journal; it is not passed to
      // the engine.
      using(Graphics g=CreateGraphics())plan.dpi=(int)g.DpiX;
      journal.Phase="start";journal.Display(plan);
      string engine=Path.Combine(Launcher.Root,"JalrolixCore.dat");
      journal.Engine(Launcher.Hash(engine));
      // Mail translation runs only for the English choice and always before the engine starts.
      if(choice.Language=="en")Launcher.TranslateSystemMail();
      // The engine is started directly, without the shell, from the game folder. Example
      // arguments: "--width 1280 --height 1024 --fullscreen".
      Process.Start(new ProcessStartInfo(engine,"--width "+plan.width+" --height "+plan.height+(plan.windowed?" --windowed":" --fullscreen")){UseShellExecute=false,WorkingDirectory=Launcher.Root});
      // The window closes only after the process has started. Any exception leaves it open through
      // Fail.
      journal.Record("start","ok");Close();
    }catch(Exception e){Fail(e);}
  }
}
