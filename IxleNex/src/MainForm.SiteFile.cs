/*
 * Handles the site file that is currently open: which company and site are active, how records are
 * filtered to them, and the pages and dialogs that manage companies, sites and test entry. Context
 * reads the saved workspace setting, FileSite takes its site id, and InFile uses both to pick out
 * the jobs, assets and CRM items that belong to the file. Dashboard counts those records by due
 * status, and the company, site and context dialogs write changes through Api before RefreshState
 * and Navigate redraw the page. Testing builds the electrical or fire entry form from the shared
 * State, fills in its defaults, and registers the handlers that keep dates, checklist and fields
 * in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace IxleNex{
public partial class MainForm:Form{
/// <summary>
/// The grid resizes whenever a cell value changes or rows are removed. edit also governs adding and
/// deleting rows; the new-row placeholder is enabled after the columns exist (Mono fails otherwise).
/// </summary>
internal DataGridView Grid(string[] columns,bool edit=false,int height=320){var g=new DataGridView{Width=980,Height=height,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,AllowUserToAddRows=false,AllowUserToDeleteRows=edit,ReadOnly=!edit,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,RowHeadersVisible=false};foreach(var c in columns)g.Columns.Add(c,c.Replace('_',' '));g.AllowUserToAddRows=edit;g.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.EnableResizing;g.ColumnHeadersHeight=44;g.RowTemplate.Height=40;g.DefaultCellStyle.Padding=new Padding(4);g.DefaultCellStyle.Font=new Font("Segoe UI",11);g.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",11,FontStyle.Bold);g.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(241,245,249);g.ColumnHeadersDefaultCellStyle.ForeColor=Ink;g.GridColor=Color.FromArgb(226,232,240);g.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;g.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;g.DefaultCellStyle.SelectionBackColor=Color.FromArgb(219,234,254);g.DefaultCellStyle.SelectionForeColor=Ink;g.EnableHeadersVisualStyles=false;g.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(248,250,252);g.CellValueChanged+=(s,e)=>AutoSize((DataGridView)s);g.RowsRemoved+=(s,e)=>AutoSize((DataGridView)s);Body.Controls.Add(g);return g;}
/// <summary>
/// EndEdit commits a cell still being typed in, so its value is included. The placeholder row is
/// skipped, and so is any row whose every cell is blank or whitespace. Each kept row is keyed by
/// column name, and null cells become "".
/// </summary>
List<Dictionary<string,object>> GridValues(DataGridView g){g.EndEdit();var rows=new List<Dictionary<string,object>>();foreach(DataGridViewRow r in g.Rows){if(r.IsNewRow||r.Cells.Cast<DataGridViewCell>().All(c=>string.IsNullOrWhiteSpace(Convert.ToString(c.Value))))continue;var row=JsonHelper.D();foreach(DataGridViewColumn c in g.Columns)row[c.Name]=r.Cells[c.Index].Value??"";rows.Add(row);}return rows;}
/// <summary>
/// InFile also requires a non-empty file site, so nothing counts as in the file until a site is
/// chosen. DueStatus checks a FAIL result before any date. Ordinal comparison works because
/// yyyy-MM-dd strings sort in date order: a due date exactly 30 days ahead gives "Due soon", and 31
/// days ahead gives "Current".
/// </summary>
string FileSite(){return JsonHelper.S(Context(),"site_id");}bool InFile(object record){return JsonHelper.S(record,"company_id")==WorkingCompany&&FileSite()!=""&&JsonHelper.S(record,"site_id")==FileSite();}List<Dictionary<string,object>> Assets(){return JsonHelper.Rows(JsonHelper.Get(State,"assets")).Where(a=>InFile(a)).ToList();}bool IsFire(object a){return JsonHelper.Obj(JsonHelper.Get(State,"fireConfig")).ContainsKey(JsonHelper.S(a,"type"));}string DueStatus(object a){if(JsonHelper.S(a,"result")=="FAIL")return "Out of service";var due=JsonHelper.S(a,"due");if(due=="")return "Untested";if(string.CompareOrdinal(due,DateTime.Today.ToString("yyyy-MM-dd"))<0)return "Overdue";if(due==DateTime.Today.ToString("yyyy-MM-dd"))return "Due today";if(string.CompareOrdinal(due,DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"))<=0)return "Due soon";return "Current";}
/// <summary>
/// Invoice totals in details are divided by 100 before display, so a stored 12345 shows as 123.45;
/// an invoice counts as unpaid unless paid is "1". The tiles have no entry for "Untested" or
/// "Current", so they need not add up to "All assets".
/// </summary>
void Dashboard(){Heading("Open site file");var site=JsonHelper.Rows(JsonHelper.Get(State,"sites")).FirstOrDefault(x=>JsonHelper.S(x,"id")==FileSite());Note(site==null?"Choose a company and site using Switch file / site.":JsonHelper.S(site,"name")+" — "+JsonHelper.S(site,"address"));var inv=JsonHelper.Rows(JsonHelper.Get(State,"invoices")).Where(x=>JsonHelper.S(x,"company_id")==WorkingCompany&&JsonHelper.S(JsonHelper.Get(x,"details"),"site_id")==FileSite()).ToList();Note("This file: "+JsonHelper.Rows(JsonHelper.Get(State,"jobs")).Count(x=>InFile(x))+" jobs · "+inv.Count+" invoices · outstanding AUD $"+(inv.Where(x=>JsonHelper.S(x,"paid")!="1").Sum(x=>JsonHelper.N(JsonHelper.Get(x,"details"),"total"))/100.0).ToString("F2"));Note("Electrical and fire equipment share one client/site register. No internet connection or cloud account is needed.");var row=Row();foreach(var status in new[]{"All assets","Overdue","Due today","Due soon","Out of service"}){int count=status=="All assets"?Assets().Count:Assets().Count(a=>DueStatus(a)==status);row.Controls.Add(new Label{Text=status+"\n"+count,Width=178,Height=100,BackColor=Color.White,Padding=new Padding(14),Font=new Font(Font.FontFamily,14,FontStyle.Bold),ForeColor=Teal,Margin=new Padding(0,0,12,0)});}
// Clearing SelectedAsset makes the testing pages open as a new asset rather than the last one
// recalled.
Actions.Controls.Add(Button("Start electrical testing",()=>{SelectedAsset=null;Navigate("Testing");}));Actions.Controls.Add(Button("Start fire service",()=>{SelectedAsset=null;Navigate("Fire Safety");}));Actions.Controls.Add(Button("Saved drafts",()=>Navigate("Saved Drafts")));
// Every asset whose status is not "Current" is counted here, including untested and out-of-service
// ones, so this figure can exceed the sum of the dashboard tiles.
Actions.Controls.Add(Button("Show due reminder",()=>{var due=Assets().Count(a=>DueStatus(a)!="Current");Tray.ShowBalloonTip(7000,"ObroFen reminder",due+" assets need attention. Open Due Sites to review.",ToolTipIcon.Info);}));
// done is compared with the string "True". An item with an empty date compares before today and is
// therefore counted as due.
Note("Open CRM follow-ups / appointments due: "+JsonHelper.Rows(JsonHelper.Get(State,"crm")).Count(x=>InFile(x)&&JsonHelper.S(x,"done")!="True"&&(JsonHelper.S(x,"kind")=="followup"||JsonHelper.S(x,"kind")=="appointment")&&string.CompareOrdinal(JsonHelper.S(x,"date"),Today())<=0));Note("Data folder: "+Api.DataPath);}
/// <summary>
/// Forwards both flags unchanged to AssetWorkspace.
/// </summary>
void Register(bool fire,bool due){AssetWorkspace(fire,due);}
/// <summary>
/// Each company becomes a Choice of its id and display name, used by both the company selector and
/// the context dialog.
/// </summary>
IEnumerable<Choice> CompanyChoices(){return JsonHelper.Rows(JsonHelper.Get(State,"companies")).Select(c=>new Choice(JsonHelper.S(c,"id"),JsonHelper.S(c,"name")));}
/// <summary>
/// The company is preselected only when exactly one exists. Each grid row's Tag holds its site
/// dictionary, which "Edit selected site" passes to SiteDialog along with that site's own
/// company_id. Edit company reads the selector at click time, not when the page was built.
/// </summary>
void Companies(){var companies=JsonHelper.Rows(JsonHelper.Get(State,"companies"));var combo=Select("company_id","Client company",CompanyChoices(),companies.Count==1?JsonHelper.S(companies[0],"id"):"");var g=Grid(new[]{"Company","Site code","Site","Address"},false,420);foreach(var site in JsonHelper.Rows(JsonHelper.Get(State,"sites"))){var c=companies.First(x=>JsonHelper.S(x,"id")==JsonHelper.S(site,"company_id"));int i=g.Rows.Add(JsonHelper.S(c,"name"),JsonHelper.S(site,"code"),JsonHelper.S(site,"name"),JsonHelper.S(site,"address"));g.Rows[i].Tag=site;}Actions.Controls.Add(Button("Add company",()=>CompanyDialog(null)));Actions.Controls.Add(Button("Edit company",()=>{var id=Value("company_id");var c=companies.FirstOrDefault(x=>JsonHelper.S(x,"id")==id);if(c==null)throw new Exception("Select or add a company.");CompanyDialog(c);}));Actions.Controls.Add(Button("Add site",()=>SiteDialog(Value("company_id"),null)));Actions.Controls.Add(Button("Edit selected site",()=>{if(g.CurrentRow==null)throw new Exception("Select a site.");SiteDialog(JsonHelper.S(g.CurrentRow.Tag,"company_id"),(Dictionary<string,object>)g.CurrentRow.Tag);}));}
/// <summary>
/// Fields appear in the dictionary's order, and the labels double as result keys, so callers must
/// index the result by the exact label text. The height grows 66 per field from 140 up to a cap of
/// 780; six fields give 536. Closing without Save returns null.
/// </summary>
Dictionary<string,string> Ask(string title,Dictionary<string,string> values){using(var f=new Form{Text=title,Width=640,Height=Math.Min(780,140+values.Count*66),StartPosition=FormStartPosition.CenterParent,Font=Font,AutoScroll=true}){var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(18)};f.Controls.Add(p);var boxes=new Dictionary<string,TextBox>();foreach(var kv in values){p.Controls.Add(new Label{Text=kv.Key,AutoSize=true});var t=new TextBox{Width=560,Text=kv.Value};boxes[kv.Key]=t;p.Controls.Add(t);}var save=new Button{Text="Save",DialogResult=DialogResult.OK,Width=120,Height=36};p.Controls.Add(save);f.AcceptButton=save;return f.ShowDialog(this)==DialogResult.OK?boxes.ToDictionary(x=>x.Key,x=>x.Value.Text):null;}}
/// <summary>
/// A null c means adding a company, and its id is then sent as null. The id that Api.Action returns
/// becomes the working company, so a newly added company is opened straight away, and RefreshState
/// runs before Navigate so the page is rebuilt from the updated state.
/// </summary>
void CompanyDialog(Dictionary<string,object> c){var details=JsonHelper.Get(c,"details");var v=Ask(c==null?"Add company":"Edit company",new Dictionary<string,string>{{"Company name",JsonHelper.S(c,"name")},{"Address",JsonHelper.S(details,"address")},{"ABN",JsonHelper.S(details,"abn")},{"Email",JsonHelper.S(details,"email")},{"Phone",JsonHelper.S(details,"phone")},{"Contact",JsonHelper.S(details,"contact")}});if(v==null)return;var id=Api.Action("company",JsonHelper.D("id",JsonHelper.Get(c,"id"),"name",v["Company name"],"details",JsonHelper.D("address",v["Address"],"abn",v["ABN"],"email",v["Email"],"phone",v["Phone"],"contact",v["Contact"])));WorkingCompany=Convert.ToString(id);SelectedAsset=null;RefreshState();Navigate("Companies");}
/// <summary>
/// The code label is used both to build the dialog and to read its result, so both strings must
/// stay identical.
/// </summary>
void SiteDialog(string cid,Dictionary<string,object> site){if(cid=="")throw new Exception("Select a company first.");var v=Ask("Site details",new Dictionary<string,string>{{"Site name",JsonHelper.S(site,"name")},{"Site code (2-12 letters / digits)",JsonHelper.S(site,"code")},{"Address",JsonHelper.S(site,"address")}});if(v==null)return;Api.Action("site",JsonHelper.D("id",JsonHelper.Get(site,"id"),"company_id",cid,"name",v["Site name"],"code",v["Site code (2-12 letters / digits)"],"address",v["Address"]));RefreshState();Navigate("Companies");}
/// <summary>
/// Choosing a company refills the site list and selects its first site. Selecting the first company
/// before the dialog opens runs that handler, so the site list is already filled. Cancel returns
/// with nothing changed, while OK with an empty list throws.
/// </summary>
void ChooseContext(){using(var f=new Form{Text="Choose company and site once",Width=650,Height=300,StartPosition=FormStartPosition.CenterParent,Font=Font}){var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new Padding(20)};f.Controls.Add(p);p.Controls.Add(new Label{Text="Remembered for subsequent assets and app restarts.",AutoSize=true});var company=new ComboBox{Width=550,DropDownStyle=ComboBoxStyle.DropDownList};company.Items.AddRange(CompanyChoices().Cast<object>().ToArray());var site=new ComboBox{Width=550,DropDownStyle=ComboBoxStyle.DropDownList};company.SelectedIndexChanged+=(s,e)=>{site.Items.Clear();foreach(var sv in JsonHelper.Rows(JsonHelper.Get(State,"sites")).Where(x=>JsonHelper.S(x,"company_id")==((Choice)company.SelectedItem).Id))site.Items.Add(new Choice(JsonHelper.S(sv,"id"),JsonHelper.S(sv,"name")+" ("+JsonHelper.S(sv,"code")+")"));if(site.Items.Count>0)site.SelectedIndex=0;};p.Controls.Add(company);p.Controls.Add(site);if(company.Items.Count>0)company.SelectedIndex=0;var ok=new Button{Text="Use this site",DialogResult=DialogResult.OK,Width=150,Height=36};p.Controls.Add(ok);if(f.ShowDialog(this)!=DialogResult.OK)return;if(company.SelectedItem==null||site.SelectedItem==null)throw new Exception("Add a company and site first.");
// Save the current work under the file it was made for, then switch files.
SaveDraft();Api.Setting("workspace",JsonHelper.D("company_id",((Choice)company.SelectedItem).Id,"site_id",((Choice)site.SelectedItem).Id));SelectedAsset=null;RefreshState();Navigate(Page);}}
/// <summary>
/// The stored workspace is used only when it belongs to WorkingCompany. Otherwise a context holding
/// only company_id is returned, so site_id reads as empty and FileSite is "".
/// </summary>
Dictionary<string,object> Context(){var c=JsonHelper.Obj(JsonHelper.Get(State,"workspace"));return JsonHelper.S(c,"company_id")==WorkingCompany?c:JsonHelper.D("company_id",WorkingCompany);}
/// <summary>
/// Uses the same yyyy-MM-dd form that the ordinal date comparisons elsewhere rely on.
/// </summary>
string Today(){return DateTime.Today.ToString("yyyy-MM-dd");}
/// <summary>
/// Fire entry goes to SimpleFire unless detailed mode is on. A selected asset of the other kind is
/// dropped, so an electrical asset never opens in the fire form. RecallForm is not modal; when it
/// closes with a selection, the draft is saved and the page rebuilt for that asset.
/// </summary>
void Testing(bool fire){if(fire&&!DetailedFire){SimpleFire();return;}if(SelectedAsset!=null&&IsFire(SelectedAsset)!=fire)SelectedAsset=null;var a=SelectedAsset;var ctx=Context();var company=JsonHelper.Rows(JsonHelper.Get(State,"companies")).FirstOrDefault(x=>JsonHelper.S(x,"id")==JsonHelper.S(ctx,"company_id"));var site=JsonHelper.Rows(JsonHelper.Get(State,"sites")).FirstOrDefault(x=>JsonHelper.S(x,"id")==JsonHelper.S(ctx,"site_id"));Heading("Testing for: "+JsonHelper.S(company,"name")+" / "+JsonHelper.S(site,"name"));var row=Row();row.Controls.Add(Button("Change company / site",()=>Navigate("Companies")));row.Controls.Add(Button("Recall existing asset",()=>{if(JsonHelper.S(ctx,"site_id")=="")throw new Exception("Select a site first.");var recall=new RecallForm(Api);recall.FormClosed+=(s,e)=>{if(recall.Selected!=null){SelectedAsset=recall.Selected;SaveDraft();Navigate(Page);}};recall.Show();}));row.Controls.Add(Button("New asset",()=>{SelectedAsset=null;SaveDraft();Navigate(Page);}));if(fire){row.Controls.Add(Button("Simple entry",()=>{DetailedFire=false;Navigate("Fire Safety");}));row.Controls.Add(Button("Configure fire procedures",()=>FireProcedures()));}
// Drafts are kept apart by kind and by asset id; a new asset gets a fresh scope from
// NewDraftScope.
DraftKey=(fire?"native-fire:":"native-test:")+(a==null?NewDraftScope():JsonHelper.S(a,"id"));
Heading(a==null?"New asset — number assigned on save":JsonHelper.S(a,"number")+" — add a service record");
// Location and electrical type fall back to the file context when no asset is selected. A type
// missing from the current list is replaced by the first entry.
Field("description","Description *",JsonHelper.S(a,"description"));Field("location","Location",JsonHelper.S(a??ctx,"location"));var types=fire?JsonHelper.Obj(JsonHelper.Get(State,"fireConfig")).Keys.ToArray():new[]{"Class I","Class II","Extension lead / cord set","Power board","RCD"};var current=JsonHelper.S(a,"type");if(current=="")current=fire?types[0]:JsonHelper.S(ctx,"type");if(!types.Contains(current))current=types[0];var type=Select("type","Equipment type",types,current);
if(!fire){var t=JsonHelper.Get(a,"test_details");Field("manufacturer","Manufacturer",JsonHelper.S(t,"manufacturer"));Field("model","Model",JsonHelper.S(t,"model"));Field("serial","Serial number",JsonHelper.S(t,"serial"));}
// The profile comes from the asset or context, else the first profile, so at least one profile
// must exist.
if(!fire){var profiles=JsonHelper.Rows(JsonHelper.Get(State,"profiles"));Select("profile","Environment profile",profiles.Select(p=>new Choice(JsonHelper.S(p,"code"),JsonHelper.S(p,"code")+" · "+JsonHelper.S(p,"name")+" / "+JsonHelper.S(p,"months")+" months")),JsonHelper.S(a??ctx,"profile")==""?JsonHelper.S(profiles[0],"code"):JsonHelper.S(a??ctx,"profile"));}
// Result starts unselected. Due starts empty so that the dates handler below can fill it in.
Select("result","Result *",new[]{"PASS","FAIL"},"");Control procedure=null;Field("date","Test / service date *",Today());Field("due","Next due date *","");
// Equipment details are prefilled from the asset's fire record, but service level and status start
// blank for each visit.
if(fire){var f=JsonHelper.Get(JsonHelper.Get(a,"test_details"),"fire");foreach(var fld in new[]{new[]{"manufacturer","Manufacturer"},new[]{"model","Model / capacity"},new[]{"serial","Serial / system number"},new[]{"installed","Install date (YYYY-MM-DD)"},new[]{"zone","Zone / floor"},new[]{"procedureReference","Site / procedure reference *"}})Field(fld[0],fld[1],JsonHelper.S(f,fld[0]));Field("serviceLevel","Service level / visit scope *","");Select("serviceStatus","Service status *",new[]{"Operational","Defect — follow-up required","Out of service","Not assessed"},"");
// procedure takes the last control in Body, which is the procedure note just added, so it can be
// retitled when the type changes. Checklist items are fixed: rows cannot be added or deleted, and
// only Result and Observation can be edited.
var cfg=JsonHelper.Get(JsonHelper.Get(State,"fireConfig"),current);Note("Procedure: "+JsonHelper.S(cfg,"procedure"));procedure=Body.Controls[Body.Controls.Count-1];Heading("Checklist outcomes — PASS / FAIL / N/A / Not assessed");ActiveGrid=Grid(new[]{"Item","Result","Observation"},true,220);ActiveGrid.AllowUserToAddRows=false;ActiveGrid.AllowUserToDeleteRows=false;ActiveGrid.Columns[0].ReadOnly=true;foreach(var item in JsonHelper.Strings(JsonHelper.Get(cfg,"checks")))ActiveGrid.Rows.Add(item,"","");Field("measurements","Measurements, units and conditions","",true);Field("work","Work performed / parts","",true);Field("restoration","Isolations / restoration / notices","",true);Field("rectifyBy","Rectification target (YYYY-MM-DD)","");Field("responsible","Follow-up assigned to","");
}else{Select("polarity","Polarity",new[]{"","Correct","Incorrect","N/A"},"");Field("rcd_ms","RCD trip time (ms)","");Field("rcd_ma","RCD current (mA)","");Field("rcd_mode","RCD mode / multiplier","");}
// The failure reason is shown only while the result is FAIL, and toggling the result shows or
// hides its container.
Field("failure","Failure / defect reason","",true);Field("notes","Notes","",true);Inputs["failure"].Parent.Visible=Value("result")=="FAIL";((ComboBox)Inputs["result"]).SelectedIndexChanged+=(s,e)=>Inputs["failure"].Parent.Visible=Value("result")=="FAIL";
// Due is filled only while it is empty and the date parses as yyyy-MM-dd, taking the months from
// the fire type's config or the chosen profile. A date plus 12 months gives the same day a year
// later. Once Due holds text, later changes to the date or profile leave it alone.
Action dates=()=>{DateTime dt;if(DateTime.TryParseExact(Value("date"),"yyyy-MM-dd",null,System.Globalization.DateTimeStyles.None,out dt)&&Inputs["due"].Text=="")Inputs["due"].Text=dt.AddMonths((int)(fire?JsonHelper.N(JsonHelper.Get(JsonHelper.Get(State,"fireConfig"),Value("type")),"months"):JsonHelper.N(JsonHelper.Rows(JsonHelper.Get(State,"profiles")).First(p=>JsonHelper.S(p,"code")==Value("profile")),"months"))).ToString("yyyy-MM-dd");};dates();Inputs["date"].TextChanged+=(s,e)=>dates();if(!fire)((ComboBox)Inputs["profile"]).SelectedIndexChanged+=(s,e)=>dates();
// On a fire type change the checklist rows are rebuilt and the procedure note is retitled, and a
// new note is added if the old one has been disposed. For electrical types, ApplyElectricalFields
// runs once now and again on every change.
Action setChecks=()=>{if(ActiveGrid==null)return;var cfg=JsonHelper.Get(JsonHelper.Get(State,"fireConfig"),Value("type"));if(cfg==null)return;ActiveGrid.Rows.Clear();foreach(var item in JsonHelper.Strings(JsonHelper.Get(cfg,"checks")))ActiveGrid.Rows.Add(item,"","");if(procedure==null||procedure.IsDisposed){Note("");procedure=Body.Controls[Body.Controls.Count-1];}procedure.Text="Procedure: "+JsonHelper.S(cfg,"procedure");};type.SelectedIndexChanged+=(s,e)=>{if(fire)setChecks();else ApplyElectricalFields();};if(!fire)ApplyElectricalFields();
// Both save buttons call Save with the same kind flag, and only the second prints a tag.
Actions.Controls.Add(Button("Save  Ctrl+S",()=>{Save(fire,false);}));Actions.Controls.Add(Button("Save & print tag",()=>{Save(fire,true);}));Actions.Controls.Add(Button("Print tag  Ctrl+P",()=>DirectPrint()));Actions.Controls.Add(Button("History",()=>HistoryDialog()));TestingWorkflowButtons();}
}
}
