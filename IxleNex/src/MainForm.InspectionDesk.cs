/*
 * Rebuilds an asset inspection page into a two-column desk, and handles the main form's lifecycle
 * events. BuildInspectionDesk takes the controls already in Body and moves field rows into the
 * left column (asset and result fields) or the right column. It also keeps grids and certain
 * button rows on the right, disposes everything else, and adds PASS, FAIL and New asset buttons to
 * Actions. Each column's Resize handler then lays out its rows again. The other handlers autosave
 * the draft, restore the window from the tray, save on close, and dispose services once the form
 * has closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace IxleNex {
public partial class MainForm : Form {
 internal static Color Teal=Color.FromArgb(37,99,235), Ink=Color.FromArgb(15,23,42), BackgroundColor=Color.FromArgb(244,247,249);
 void BuildInspectionDesk(){
  // Pages without a "description" input are left exactly as built, so the desk only applies to
  // asset forms.
  if(!Inputs.ContainsKey("description")) return;
  // With no SelectedAsset the title depends on Page; otherwise it shows the asset's "number"
  // value.
  Title.Text=SelectedAsset==null?(Page=="Fire Safety"?"New fire asset":"New electrical asset"):("Asset inspection / "+JsonHelper.S(SelectedAsset,"number"));
  // Copied to an array first, because the loop below removes each control from Body, which would
  // otherwise change the collection being read.
  var controls=Body.Controls.Cast<Control>().ToArray();
  var split=new TableLayoutPanel{Tag="inspection-desk",Width=1200,Height=550,ColumnCount=2,RowCount=1,Margin=new Padding(0,8,0,0)};
  split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));split.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  // The desk joins Body before the rows move into it: Mono never maps a row that is hidden while
  // it moves between windows that are not yet shown, so FAIL's reason, polarity or RCD stayed blank.
  var cols=new FlowLayoutPanel[2];Body.Controls.Add(split);
  // Each column keeps a 6 px margin on its inner side, giving a 12 px gutter between the two.
  for(int i=0;i<2;i++){var col=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(18),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Margin=new Padding(i==0?0:6,0,i==0?6:0,0)};
    cols[i]=col;split.Controls.Add(col,i,0);col.Controls.Add(new Label{UseMnemonic=false,Text=i==0?"ASSET & TEST RESULT":"EQUIPMENT DETAILS & NOTES",AutoSize=true,Font=new Font("Segoe UI",12,FontStyle.Bold),ForeColor=Teal,Margin=new Padding(0,0,0,16)});
    // Rerun the whole layout on every resize so labels wrap at the column width, never narrower
    // than 100. Each field row ends below its editor, so the label above it never clips it.
    col.Resize+=delegate{col.Controls.Cast<Control>().OfType<Label>().ToList().ForEach(l=>l.MaximumSize=new Size(Math.Max(100,col.ClientSize.Width-16),0));
     // The row width cw follows the column but never drops below 360; a 500 px client area gives
     // 450. child is the first editor in the row and decides the text box height and whether
     // FitRow runs.
     foreach(var p in col.Controls.Cast<Control>().OfType<FlowLayoutPanel>()){int cw=Math.Max(360,col.ClientSize.Width-50);p.Width=cw;var child=p.Controls.Cast<Control>().FirstOrDefault(c=>c is TextBox||c is ComboBox||c is MonthCalendar||c is DataGridView);
      // Side-by-side rows split cw into two cells: (cw-8)/2 gives 221 for cw 450, and each label
      // is 217 wide. Rows tagged "wide-field" span Math.Max(520,cw-4). The row height here only
      // grows, since it keeps the larger of its current height and the lowest editor.
      if(p.FlowDirection==FlowDirection.LeftToRight){bool wide=(string)p.Tag=="wide-field";int each=(cw-8)/2;int cellWidth=wide?Math.Max(520,cw-4):Math.Max(170,each-4);foreach(Label l in p.Controls.Cast<Control>().Where(c=>c is Label)){l.Margin=wide?new Padding(0,0,4,0):new Padding(0,3,4,0);l.Width=cellWidth;}foreach(Control c in p.Controls.Cast<Control>().Where(c=>!(c is Label))){if(c is MonthCalendar){{var cal=(MonthCalendar)c;cal.MaximumSize=new Size(cw-2,10000);cal.Width=wide?Math.Min(360,cw-2):Math.Max(170,each-4);cal.Height=GetMonthCalendarBounds(cal).Height;}}else{c.Margin=wide?new Padding(0,0,4,0):new Padding(0,3,4,0);c.Width=wide?cellWidth:each-4;}}p.Height=Math.Max(p.Height,p.Controls.Cast<Control>().Where(c=>!(c is Label)).Max(c=>c.Top+c.Height)+6);}
      else{double labelWidth=Math.Min(300,cw*.42);double fieldWidth=cw-labelWidth-16;foreach(Label l in p.Controls.Cast<Control>().Where(c=>c is Label)){l.Margin=new Padding(0,5,10,0);l.Width=(int)labelWidth;}foreach(Control c in p.Controls.Cast<Control>().Where(c=>!(c is Label))){if(c is MonthCalendar){var cal=(MonthCalendar)c;cal.MaximumSize=new Size(cw-2,10000);cal.Width=Math.Min((int)fieldWidth,360);cal.Height=GetMonthCalendarBounds(cal).Height;}else{c.Margin=new Padding(0,2,0,0);c.Width=(int)fieldWidth;}}}
      // Multiline text boxes are fixed at 110 high before FitRow sizes the row around them.
      if(child is TextBox t && t.Multiline)t.Height=110;if(child!=null)FitRow(p);
     }};}
  // Fields whose Inputs key is in this list go to the left column; every other field goes to the
  // right.
  var asset=new[]{"description","location","type","profile","result","date","interval","due","failure"};
  // The key is the Inputs entry whose control sits inside this panel. It is null when none does,
  // and that sends the panel to the right column. Grids and the button rows (More details; Change
  // company / site with Recall, New asset and the fire procedure buttons) are kept.
  foreach(var control in controls){Body.Controls.Remove(control);var fieldRow=control as FlowLayoutPanel;var key=Inputs.FirstOrDefault(x=>control.Contains(x.Value)).Key;
   // Rows tagged "field" are rebuilt as a label stacked above its editor at a fixed width of 520.
   if(fieldRow!=null && Convert.ToString(fieldRow.Tag)=="field"){
    fieldRow.Width=520;fieldRow.WrapContents=false;fieldRow.FlowDirection=FlowDirection.TopDown;fieldRow.AutoSize=false;fieldRow.Margin=new Padding(0,0,0,6);
    var label=fieldRow.Controls.Cast<Control>().OfType<Label>().FirstOrDefault();
    Control editor=fieldRow.Controls.Cast<Control>().FirstOrDefault(x=>x is TextBox||x is ComboBox);
    if(label!=null){label.Margin=Padding.Empty;label.Width=510;label.Height=28;label.Font=new Font("Segoe UI",10,FontStyle.Bold);label.ForeColor=Color.FromArgb(71,85,105);}
    // The extra 44 px leaves room for the 28 px label above the editor.
    if(editor!=null){editor.Margin=new Padding(0,2,0,0);editor.Width=510;fieldRow.Height=editor.Height+44;}
    cols[asset.Contains(key)?0:1].Controls.Add(fieldRow);
   } else if(control is DataGridView || (fieldRow != null && fieldRow.Controls.Cast<Control>().OfType<Button>().Any(b=>b.Text=="More details"||b.Text=="Change company / site"))){control.Width=520;cols[1].Controls.Add(control);}
   else control.Dispose();}
  var pass=Button("PASS  Ctrl+R",()=>SetResult("PASS"));pass.BackColor=Color.FromArgb(209,250,229);Actions.Controls.Add(pass);
  // After marking the result FAIL, focus moves to the failure input so the reason can be typed at
  // once.
  var fail=Button("FAIL  Ctrl+D",()=>{SetResult("FAIL");if(Inputs.ContainsKey("failure"))Inputs["failure"].Focus();});fail.BackColor=Color.FromArgb(254,226,226);Actions.Controls.Add(fail);
  // The draft is saved before SelectedAsset is cleared, then the same section opens as a blank
  // asset.
  Actions.Controls.Add(Button("New asset  Ctrl+N",()=>{SaveDraft();SelectedAsset=null;Navigate(Page=="Fire Safety"?"Fire Safety":"Testing");}));
  cols[1].Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(480,0),ForeColor=Color.FromArgb(71,85,105),Margin=new Padding(0,18,0,0),Text="KEYBOARD SHORTCUTS\r\n\r\nCtrl+S   Save and stay on this asset\r\nCtrl+P   Print the saved tag\r\nCtrl+Enter   Pass, save, print and next\r\nCtrl+N   New asset\r\nCtrl+R   Pass     Ctrl+D   Fail\r\nCtrl+L / Ctrl+F   Open the asset register\r\nTab / Shift+Tab   Move between fields"});
 }
 /// <summary>
 /// The timer is stopped before saving, so another tick cannot start while a save is still running.
 /// </summary>
 void Autosave_Tick(object s,EventArgs e){Autosave.Stop();Safe(SaveDraft);}
 void Tray_Open(object s,EventArgs e){Show();WindowState=FormWindowState.Normal;Activate();}
 /// <summary>
 /// If the draft cannot be saved, the user is asked; any answer except Yes cancels the close.
 /// </summary>
 void MainForm_FormClosing(object s,FormClosingEventArgs e){try{SaveDraft();}catch(Exception error){if(MessageBox.Show("Draft could not be saved: "+error.Message+"\nClose anyway?","ObroFen",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)e.Cancel=true;}}
 /// <summary>
 /// ViewCleanup runs before the tray, timers and Api are disposed.
 /// </summary>
 void MainForm_FormClosed(object s,FormClosedEventArgs e){if(ViewCleanup!=null)ViewCleanup();Tray.Dispose();Autosave.Dispose();Heartbeat.Dispose();Api.Dispose();}
 /// <summary>
 /// Startup waits for Shown, so it runs only once the form is on screen.
 /// </summary>
 void View_Resize(object s,EventArgs e)=>FitLayout();void MainShown(object s,EventArgs e)=>Safe(StartupSession);
}}
