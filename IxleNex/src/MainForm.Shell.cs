using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace IxleNex {
public partial class MainForm : Form {
 void Register(){Register(false,false);}
 void Testing(){Testing(false);}
 /// <summary>
 /// Lays out the current page: sizes the action buttons through FitBrightLayout and stretches
 /// workspace panels and free grids to the body. Nothing is re-parented.
 /// </summary>
 void FitLayout(){if(Body==null||Actions==null)return;FitBrightLayout();int w=Math.Max(600,Body.ClientSize.Width-28);foreach(Control c in Body.Controls){if(Convert.ToString(c.Tag)=="workspace-panel"){c.Width=w;c.Height=Math.Max(230,Body.ClientSize.Height-c.Top-16);}else if(c is DataGridView&&c.Dock==DockStyle.None)c.Width=w;}}
 /// <summary>Runs the action on the UI thread; dropped once the form is gone.</summary>
 void RunOnUiThread(Action action){if(IsDisposed||!IsHandleCreated)return;if(InvokeRequired)BeginInvoke(action);else action();}
 void InvokeLaterLayout(){if(IsHandleCreated&&!IsDisposed)BeginInvoke((Action)FitLayout);}
 /// <summary>
 /// A PNG of the whole form. Each control is drawn into its own bitmap and placed at its offset,
 /// because Mono's DrawToBitmap draws a control without its children.
 /// </summary>
 internal void CaptureImage(string path){using(var bmp=new Bitmap(Width,Height)){using(var g=Graphics.FromImage(bmp)){g.Clear(BackColor);DrawControl(this,g,Point.Empty);}bmp.Save(path,ImageFormat.Png);}}
 void DrawControl(Control c,Graphics g,Point at){if(c.Width<=0||c.Height<=0)return;using(var b=new Bitmap(c.Width,c.Height)){c.DrawToBitmap(b,new Rectangle(0,0,c.Width,c.Height));g.DrawImage(b,at);}var clip=g.Clip;g.SetClip(new Rectangle(at,c.Size),System.Drawing.Drawing2D.CombineMode.Intersect);var inner=c==this?PointToScreen(Point.Empty).X-Location.X:0;var innerY=c==this?PointToScreen(Point.Empty).Y-Location.Y:0;foreach(Control child in c.Controls.Cast<Control>().Reverse())if(child.Visible&&!(c is DataGridView))DrawControl(child,g,new Point(at.X+inner+child.Left,at.Y+innerY+child.Top));g.Clip=clip;}
 /// <summary>Opens the group's first page; while the Asset Register is open, Field work goes to Testing.</summary>
 void SelectWorkspace(string group){var g=WorkspaceGroups.FirstOrDefault(x=>x[0]==group);if(g==null)return;if(g.Skip(1).Contains(Page)&&!(group=="Field work"&&Page=="Asset Register"))return;SaveDraft();Navigate(group=="Field work"&&Page=="Asset Register"?"Testing":g.Skip(1).FirstOrDefault()??"Companies");}
 /// <summary>The company details label gives way while the manage and delete rows are open.</summary>
 void HideDetails(){var open=Body.Controls.OfType<FlowLayoutPanel>().Any(p=>p.Visible&&p.Controls.OfType<Button>().Any(b=>b.Text=="Delete company"));foreach(var l in Body.Controls.OfType<Label>().Where(x=>!x.AutoSize&&!x.Font.Bold))l.Visible=!open;}
 static Rectangle GetMonthCalendarBounds(MonthCalendar cal){return new Rectangle(cal.Location,cal.SingleMonthSize);}
 /// <summary>
 /// Without a business profile the user stays on Settings. Otherwise the stored workspace company is
 /// reopened, or session setup asks for one.
 /// </summary>
 void StartupSession(){if(JsonHelper.Get(State,"business")==null)return;var ws=JsonHelper.Get(State,"workspace");var company=JsonHelper.S(ws,"company_id");if(company!=""&&JsonHelper.Rows(JsonHelper.Get(State,"companies")).Any(c=>JsonHelper.S(c,"id")==company)){WorkingCompany=company;Navigate(JsonHelper.S(Context(),"site_id")!=""&&JsonHelper.Rows(JsonHelper.Get(State,"sites")).Any(s=>JsonHelper.S(s,"id")==JsonHelper.S(ws,"site_id"))?"Dashboard":"Companies");return;}if(CompanyChoices().Any())SessionSetup();Navigate(WorkingCompany==""?"Companies":"Testing");}
 /// <summary>The business profile: names, contact, payment details, the tester and the logo.</summary>
 void Settings(){
  Title.Text="Business settings";DraftKey="native-settings";var b=JsonHelper.Get(State,"business");
  Note("Your business details print on tags, invoices, quotes and job documents. Everything is stored on this computer.");
  foreach(var f in new[]{new[]{"business","Business legal name *"},new[]{"trading","Trading name"},new[]{"abn","ABN"},new[]{"phone","Phone"},new[]{"email","Email"},new[]{"address","Address"}})Field(f[0],f[1],JsonHelper.S(b,f[0]));
  Field("bank","Bank / payment details",JsonHelper.S(b,"bank"),true);Field("operator","Tester ({operator})",JsonHelper.S(b,"operator"));Field("licence","Licence / qualification",JsonHelper.S(b,"licence"));
  var logo=Row();logo.Controls.Add(new Label{Text="Logo",Width=190,Height=30,TextAlign=ContentAlignment.MiddleLeft});logo.Controls.Add(Button("Choose logo…",ChooseLogo));logo.Controls.Add(Button("Remove logo",()=>{LogoData="";SetLogo("");Logo.Visible=false;Modified=true;Changed();}));
  Note("Data folder: "+Api.DataPath);
  Actions.Controls.Add(Button("Save business profile",()=>{if(Value("business").Trim()=="")throw new Exception("Enter your business name.");var d=Values();d["logo"]=LogoData;Api.Setting("business",d);Done("Business profile saved.");}));
  Actions.Controls.Add(Button("Back up data",BackupData));Actions.Controls.Add(Button("Restore backup",RestoreBackup));
 }
 /// <summary>The chosen image is scaled to at most 400 px and kept as a PNG data URL.</summary>
 void ChooseLogo(){using(var open=new OpenFileDialog{Title="Choose your logo",Filter="Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif"}){if(open.ShowDialog(this)!=DialogResult.OK)return;using(var src=Image.FromFile(open.FileName)){double k=Math.Min(1,400.0/Math.Max(src.Width,src.Height));using(var small=new Bitmap(src,Math.Max(1,(int)(src.Width*k)),Math.Max(1,(int)(src.Height*k))))using(var ms=new MemoryStream()){small.Save(ms,ImageFormat.Png);LogoData="data:image/png;base64,"+Convert.ToBase64String(ms.ToArray());}}SetLogo(LogoData);Modified=true;Changed();}}
 void BackupData(){using(var save=new SaveFileDialog{Filter="ObroFen backup|*.json",FileName="ObroFen backup "+DateTime.Now.ToString("yyyy-MM-dd HHmm")+".json"}){if(save.ShowDialog(this)!=DialogResult.OK)return;WriteExportFile(save.FileName,Api.Download("/api/backup",""));Status.Text="Backup saved: "+save.FileName;}}
 void RestoreBackup(){using(var open=new OpenFileDialog{Title="Restore an ObroFen backup",Filter="ObroFen backup|*.json;*.sqlite|All files|*.*"}){if(open.ShowDialog(this)!=DialogResult.OK)return;if(MessageBox.Show(this,"Replace every current record with this backup? Changes made since the backup are lost.","Restore backup",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;SaveDraft();Api.Restore(open.FileName);WorkingCompany="";SelectedAsset=null;DraftKey="";Modified=false;RefreshState();Navigate("Companies");Status.Text="Backup restored.";}}
 /// <summary>
 /// Sizes an inspection-desk field row to its stacked label and editor, whether or not it is shown
 /// yet.
 /// </summary>
 void FitRow(FlowLayoutPanel p){p.Height=Math.Max(40,p.Padding.Vertical+p.Controls.Cast<Control>().Sum(c=>c.Height+c.Margin.Vertical)+6);}
 /// <summary>The value, or the record's details value, or an em dash when both are empty.</summary>
 string Blank(object record,string key){var v=JsonHelper.S(record,key);if(v.Trim()=="")v=JsonHelper.S(JsonHelper.Get(record,"details"),key);return v.Trim()==""?"—":v;}
 string Ddmm(string iso){DateTime d;if(iso=="")return "";return DateTime.TryParseExact(iso,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out d)?d.ToString("dd/MM/yy"):iso;}
 string VisibleLine(Dictionary<string,object> asset){return JsonHelper.S(asset,"number");}
 void SelectChoice(ComboBox box,string id){int i=0;for(int x=0;x<box.Items.Count;x++)if(box.Items[x] is Choice&&((Choice)box.Items[x]).Id==id)i=x;if(box.Items.Count>0)box.SelectedIndex=i;}
 object Id(Dictionary<string,object> record){var id=JsonHelper.Get(record,"id");if(id==null||JsonHelper.S(record,"id")=="")throw new Exception("Choose a record first.");return id;}
 bool Active(Dictionary<string,object> site){return JsonHelper.S(site,"archived")!="True"&&JsonHelper.S(site,"status")!="inactive";}
 IEnumerable<Choice> SiteChoices(string companyId){return JsonHelper.Rows(JsonHelper.Get(State,"sites")).Where(s=>JsonHelper.S(s,"company_id")==companyId&&Active(s)).Select(s=>new Choice(JsonHelper.S(s,"id"),JsonHelper.S(s,"name")+(JsonHelper.S(s,"code")==""?"":" ("+JsonHelper.S(s,"code")+")")));}
 /// <summary>
 /// A free grid's height follows its rows, capped at the height it was built with (kept as its
 /// MaximumSize), never below three rows, with room for the new-row placeholder; when every row fits
/// it scrolls back to the first. Docked grids and workspace panels are sized by their containers.
 /// </summary>
 new void AutoSize(DataGridView g){if(g.Dock!=DockStyle.None||Convert.ToString(g.Tag)=="workspace-panel")return;if(g.MaximumSize.Height==0)g.MaximumSize=new Size(0,g.Height);int row=g.RowTemplate.Height,need=g.ColumnHeadersHeight+g.Rows.GetRowsHeight(DataGridViewElementStates.Visible)+(g.AllowUserToAddRows?row:0)+4;g.Height=Math.Max(Math.Min(g.ColumnHeadersHeight+3*row+4,g.MaximumSize.Height),Math.Min(need,g.MaximumSize.Height));if(need<=g.Height&&g.Rows.Count>0&&g.FirstDisplayedScrollingRowIndex>0)g.FirstDisplayedScrollingRowIndex=0;}
}
}
