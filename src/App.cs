/*
 * A desktop window that lists rows of machine information, grouped and coloured, with filtering,
 * masking of secret values, copying and saving of a text report. Reload runs Collect.Run on a
 * background task and marshals the result back to the UI thread, where it replaces the shared rows
 * list and calls Fill to rebuild the ListView. Fill, Disp, the copy handlers and Save all read
 * rows together with the showSecret checkbox, so what is shown or exported follows the checkbox at
 * that moment. Main can run SelfTest instead of opening the window.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.IO; using System.Linq; using System.Management; using System.Runtime.InteropServices; using System.Text; using System.Windows.Forms;
namespace NekoSpec {
class App:Form {
  [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
  [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p,IntPtr a,IntPtr b);
  /// <summary>
  /// Forces a garbage collection, then passes -1 for both sizes, which asks Windows to trim the
  /// working set. Any failure is ignored.
  /// </summary>
  static void Trim() {try{GC.Collect();SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle,new IntPtr(-1),new IntPtr(-1));}catch {}}
  public readonly Label summary; public readonly TextBox find; public readonly CheckBox showSecret;
  readonly Button copy,save,reload; public readonly ListView lv; public readonly Label status;
  public App() {
    Text="ネコPCしらべ";Font=new Font("Yu Gothic UI",9.5f);ClientSize=new Size(820,640);StartPosition=FormStartPosition.CenterScreen;
    AutoScaleMode=AutoScaleMode.Dpi;BackColor=Color.FromArgb(255,253,248);
    try {Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);} catch {}
    summary=new Label{Dock=DockStyle.Top,Height=40,Padding=new Padding(12,10,0,0),Font=new Font("Yu Gothic UI",13,FontStyle.Bold),ForeColor=Color.FromArgb(40,34,30),Text="しらべています…"};
    find=new TextBox{Width=200};showSecret=new CheckBox{Text="シリアル番号などを見せる",AutoSize=true,Margin=new Padding(10,6,0,0)};
    copy=new Button{Text="📋 人に送る文をコピー",AutoSize=true,Height=30};save=new Button{Text="💾 テキストで保存",AutoSize=true,Height=30};reload=new Button{Text="↻ 読み直す",AutoSize=true,Height=30};
    var panel=new FlowLayoutPanel{Dock=DockStyle.Top,Height=40,Padding=new Padding(8,4,8,0),WrapContents=false};
    panel.Controls.AddRange(new Control[]{copy,showSecret,save,reload,new Label{Text="さがす",AutoSize=true,Margin=new Padding(14,8,2,0)},find});
    lv=new ListView{View=View.Details,FullRowSelect=true,Dock=DockStyle.Fill,HideSelection=false,HeaderStyle=ColumnHeaderStyle.Nonclickable};
    lv.Columns.Add("項目",170);lv.Columns.Add("値",330);lv.Columns.Add("メモ",290);
    status=new Label{Dock=DockStyle.Bottom,Height=24,Padding=new Padding(8,4,0,0),ForeColor=Color.DimGray};
    Controls.Add(lv);Controls.Add(panel);Controls.Add(summary);Controls.Add(status);
    new ToolTip().SetToolTip(copy,"サポートへの問い合わせ・中古の売り買い・会社の台帳に。シリアル番号とパソコンの名前は、左の印を付けた時だけ入れます");
    // Report gets the inverse of the checkbox, so values are hidden while it is clear. The count
    // in the message covers all rows, not only those matching the filter.
    copy.Click+=delegate{var t=Logic.Report(rows,!showSecret.Checked,DateTime.Now);if(SetClip(t))status.Text="コピーしました（"+rows.Count+" 項目"+(showSecret.Checked?"":"・シリアル番号は伏せています")+"）。メールやチャットに貼り付けてください";};
    save.Click+=delegate{Save();};
    reload.Click+=delegate{Reload();};
    // The filter text and the checkbox both rebuild the whole list from rows, so the view always
    // reflects their current state.
    showSecret.CheckedChanged+=delegate{Fill();};find.TextChanged+=delegate{Fill();};
    // Only the first selected item is used. Its Tag holds the Row that Fill attached to it.
    lv.DoubleClick+=delegate{if(lv.SelectedItems.Count==0)return;var r=(Row)lv.SelectedItems[0].Tag;if(SetClip(r.Value))status.Text="「"+r.Name.Trim()+"」をコピーしました: "+Disp(r);};
    // Every selected row is joined as "Name: value" with CRLF, and Disp applies masking according
    // to the checkbox.
    lv.KeyDown+=delegate(object o,KeyEventArgs e){if(e.Control&&e.KeyCode==Keys.C&&lv.SelectedItems.Count>0){SetClip(string.Join("\r\n",lv.SelectedItems.Cast<ListViewItem>().Select(x=>{var z=(Row)x.Tag;return z.Name.Trim()+": "+Disp(z);})));status.Text=lv.SelectedItems.Count+" 行をコピーしました";}};
    // Loading starts only after the window is shown, so its placeholder text is visible during
    // collection.
    Shown+=delegate{Reload();};
  }
  public List<Row> rows=new List<Row>();
  public bool Loaded;public long LoadMs;
  string Disp(Row r){return(r.Secret&&!showSecret.Checked)?Logic.Mask(r.Value):r.Value;}
  bool SetClip(string t){try{Clipboard.SetText(t);return true;}catch(Exception e){status.Text="⚠ コピーできませんでした（"+e.Message+"）";return false;}}
  public void Reload() {
    Loaded=false;
    // Disabling the buttons prevents overlapping reloads and prevents copying or saving a list
    // that is being replaced.
    summary.Text="しらべています…";status.Text="";reload.Enabled=copy.Enabled=save.Enabled=false;
    var sw=Stopwatch.StartNew();
    // The continuation runs on a pool thread, so BeginInvoke is needed to move every control
    // update onto the form's thread.
    System.Threading.Tasks.Task.Run(()=>Collect.Run()).ContinueWith(t=>BeginInvoke(new Action(()=>{
      // The buttons are re-enabled before the fault check, so a retry is possible after a failure.
      reload.Enabled=copy.Enabled=save.Enabled=true;LoadMs=sw.ElapsedMilliseconds;
      // On failure, rows keeps its previous contents. InnerException unwraps the
      // AggregateException to show the exception thrown by Collect.Run.
      if(t.IsFaulted){summary.Text="読めませんでした";status.Text="⚠ "+t.Exception.InnerException.Message;return;}
      rows=t.Result.Rows;summary.Text=t.Result.Summary;Fill();
      int warn=rows.Count(r=>r.Level==2);
      // The time is shown in seconds with one decimal place: 1234 ms appears as "1.2".
      status.Text=rows.Count+" 項目（"+(LoadMs/1000.0).ToString("0.0")+" 秒）"+(warn>0?"。⚠ 気にしておく所 "+warn+"（オレンジの行）":"。ダブルクリックでその値をコピー");
      Loaded=true;
      // WinForms の形を作りきった後でページを絞る
      var tm=new Timer{Interval=1500};tm.Tick+=delegate(object x,EventArgs y){tm.Stop();tm.Dispose();Trim();};tm.Start();
    })));
  }
  public void Fill() {
    // The groups are cleared as well, so a group with no matching rows disappears from the list.
    lv.BeginUpdate();lv.Items.Clear();lv.Groups.Clear();
    var groups=new Dictionary<string,ListViewGroup>();
    foreach(var r in rows.Where(x=>Logic.Hit(x,find.Text))) {
      // Groups are created in the order in which matching rows first use them.
      ListViewGroup g;if(!groups.TryGetValue(r.Group,out g)){g=new ListViewGroup(r.Group,r.Group);groups[r.Group]=g;lv.Groups.Add(g);}
      var it=new ListViewItem(new[]{r.Name,Disp(r),r.Note??""},g);it.Tag=r;
      // This is required so that the per-subitem colours below take effect. Level 2 is orange,
      // level 1 is green, and any other level uses the default colour, with the note column grey
      // for level 0.
      it.UseItemStyleForSubItems=false;
      Color c=r.Level==2?Color.FromArgb(190,85,0):r.Level==1?Color.FromArgb(30,115,55):SystemColors.WindowText;
      it.SubItems[1].ForeColor=c;it.SubItems[2].ForeColor=r.Level==0?Color.DimGray:c;
      lv.Items.Add(it);
    }
    lv.EndUpdate();
  }
  void Save() {
    using(var dlg=new SaveFileDialog{Filter="テキスト (*.txt)|*.txt",FileName="パソコンの仕様_"+DateTime.Now.ToString("yyyy-MM-dd")+".txt",
      InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.Desktop)}) {
      if(dlg.ShowDialog(this)!=DialogResult.OK)return;
      // UTF8Encoding(true) writes a byte order mark, so editors that check for one read the text
      // as UTF-8.
      try{File.WriteAllText(dlg.FileName,Logic.Report(rows,!showSecret.Checked,DateTime.Now),new UTF8Encoding(true));status.Text="保存しました: "+dlg.FileName;}catch(Exception e){status.Text="⚠ 保存できませんでした（"+e.Message+"）";}
    }
  }
  [STAThread] static int Main(string[] args) {
    // This must run before any window is created. Errors are swallowed so startup continues.
    try{SetProcessDpiAwarenessContext(new IntPtr(-4));}catch{}
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    // The self-test needs at least one argument after the flag, and its result becomes the process
    // exit code.
    if(args.Length>=2&&args[0]=="--selftest")return SelfTest.Run(args);
    Application.Run(new App());return 0;
  }
}
}
