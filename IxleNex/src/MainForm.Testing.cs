/*
 * Runs the testing and fire-safety workflow of the main form. A save is validated, sent through
 * Api.Action (which creates or updates the asset), then the asset is reselected from the refreshed
 * State and the page is rebuilt. Control-key chords click whichever visible action button has the
 * matching text, so a shortcut works only on pages that show that button. The same class also
 * edits the per-type fire configuration, shows asset history, archives and restores assets, and
 * writes downloads through a temporary file. RecallForm reads its own State snapshot and filters
 * it to the workspace's company and site for search.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace IxleNex {
public partial class MainForm : Form {
 /// <summary>
 /// The print runs only after SaveTest returns; a validation error throws first and skips it.
 /// </summary>
 void Save(bool fire,bool print){SaveTest(false,fire);if(print)DirectPrint();}
 /// <summary>
 /// Checks the starred fields, saves the test (the first save creates the asset), clears the draft so
 /// the tag can print, and reopens the page on the saved asset, or on a new one for Save &amp; next.
 /// A blank fire due date is filled by the save from the chosen interval or the type's months.
 /// </summary>
 void SaveTest(bool next,bool fire){
  // Errors are collected so that every missing field is reported in one message. The next due date
  // is required only outside fire mode.
  var errors=new List<string>();if(Value("description").Trim()=="")errors.Add("Description");if(Value("result")=="")errors.Add("Result — choose PASS or FAIL");if(Value("date").Trim()=="")errors.Add("Test / service date");if(!fire&&Value("due").Trim()=="")errors.Add("Next due date");
  // A FAIL needs a reason, and its label depends on the form: electrical tests and the detailed
  // fire form ask for "Failure / defect reason", the basic fire form asks for "Problem found".
  if(Value("result")=="FAIL"&&Value("failure").Trim()=="")errors.Add(Inputs.ContainsKey("serviceLevel")||!fire?"Failure / defect reason":"Problem found");
  // A serviceLevel input marks the detailed fire form, which also requires the procedure
  // reference, service level and service status.
  if(Inputs.ContainsKey("serviceLevel"))foreach(var f in new[]{new[]{"procedureReference","Site / procedure reference"},new[]{"serviceLevel","Service level / visit scope"},new[]{"serviceStatus","Service status"}})if(Value(f[0]).Trim()=="")errors.Add(f[1]);
  // Example: a blank description and no result give "Complete before saving:" followed by two
  // bulleted lines.
  if(errors.Count>0)throw new Exception("Complete before saving:\n• "+string.Join("\n• ",errors));
  // A null id makes the save create a new asset. Company and site come from the workspace, and
  // checklist values are sent only when a grid is on the page.
  var d=Values();d["id"]=SelectedAsset==null?null:JsonHelper.Get(SelectedAsset,"id");d["company_id"]=WorkingCompany;d["site_id"]=FileSite();d["fire"]=fire;if(ActiveGrid!=null)d["checklist"]=GridValues(ActiveGrid);
  // The draft is cleared before the refresh, so the saved form no longer reopens as unfinished
  // work.
  var id=Convert.ToString(Api.Action("test",d));ClearDraft();RefreshState();
  // The asset is read back from the refreshed State by its returned id. Its number is taken before
  // Save & next clears the selection.
  SelectedAsset=JsonHelper.Rows(JsonHelper.Get(State,"assets")).FirstOrDefault(a=>JsonHelper.S(a,"id")==id);var number=JsonHelper.S(SelectedAsset,"number");
  // Navigate rebuilds the same page, showing the saved asset or, with next, a blank form.
  if(next)SelectedAsset=null;Navigate(Page);Status.Text=number+" saved"+(next?" — ready for the next asset":" — Ctrl+P prints its tag");
 }
 /// <summary>
 /// Selects the result entry whose Choice id matches. It does nothing when the page has no result
 /// box or no entry matches.
 /// </summary>
 void SetResult(string result){var box=Inputs.ContainsKey("result")?Inputs["result"] as ComboBox:null;if(box==null)return;for(int i=0;i<box.Items.Count;i++)if(((Choice)box.Items[i]).Id==result)box.SelectedIndex=i;}
 /// <summary>RCD rows show only for an RCD, polarity only for cords and power boards.</summary>
 void ApplyElectricalFields(){var t=Value("type");Action<string,bool> show=(k,v)=>{Control c;if(Inputs.TryGetValue(k,out c)&&c.Parent!=null)c.Parent.Visible=v;};show("polarity",t=="Extension lead / cord set"||t=="Power board");foreach(var k in new[]{"rcd_ms","rcd_ma","rcd_mode"})show(k,t=="RCD");}
 /// <summary>
 /// Button texts double as shortcut keys: Shortcuts finds buttons by exact text, so renaming one
 /// breaks its chord.
 /// </summary>
 void TestingWorkflowButtons(){Actions.Controls.Add(Button("Pass, save, print & next  Ctrl+Enter",PassSavePrintNext));Actions.Controls.Add(Button("Asset register  Ctrl+L",()=>Navigate("Asset Register")));Actions.Controls.Add(Button("Session setup",()=>{SessionSetup();Navigate(Page);}));}
 /// <summary>
 /// Forces PASS, then saves and prints, in fire mode when on the fire page. The selection is
 /// cleared and the page rebuilt blank only when PrintSubmitted is set afterwards.
 /// </summary>
 void PassSavePrintNext(){SetResult("PASS");Save(Page=="Fire Safety",true);if(PrintSubmitted){SelectedAsset=null;Navigate(Page);}}
 /// <summary>The legend of the inspection desk: each chord clicks the visible button that names it.</summary>
 void Shortcuts(object sender,KeyEventArgs e){
  // Only Control chords are handled. Each key maps to candidate button texts in order of
  // preference, so Ctrl+S reaches whichever save button the page shows.
  if(!e.Control)return;var keys=new Dictionary<Keys,string[]>{{Keys.S,new[]{"Save  Ctrl+S","Save invoice  Ctrl+S","Save"}},{Keys.P,new[]{"Print tag  Ctrl+P","Print tag"}},{Keys.Enter,new[]{"Pass, save, print & next  Ctrl+Enter"}},{Keys.N,new[]{"New asset  Ctrl+N"}},{Keys.R,new[]{"PASS  Ctrl+R"}},{Keys.D,new[]{"FAIL  Ctrl+D"}}};
  // Ctrl+L and Ctrl+F open the asset register on any page, through Safe, and are marked handled so
  // the focused control never sees the key.
  if(e.KeyCode==Keys.L||e.KeyCode==Keys.F){e.Handled=e.SuppressKeyPress=true;Safe(()=>Navigate("Asset Register"));return;}
  // Uses the first name that has a visible, enabled button in the action bar. When none does, the
  // key is left to the focused control.
  string[] names;if(!keys.TryGetValue(e.KeyCode,out names))return;var b=names.Select(n=>Actions.Controls.OfType<Button>().FirstOrDefault(x=>x.Visible&&x.Enabled&&x.Text==n)).FirstOrDefault(x=>x!=null);if(b==null)return;e.Handled=e.SuppressKeyPress=true;b.PerformClick();
 }
 /// <summary>
 /// Manufacturer, model and serial come from test_details, and each falls back to its fire section
 /// when blank there.
 /// </summary>
 string AssetText(Dictionary<string,object> a){var td=JsonHelper.Get(a,"test_details");var ft=JsonHelper.Get(td,"fire");return JsonHelper.S(a,"number")+" — "+JsonHelper.S(a,"description")+"\r\nSite: "+JsonHelper.S(a,"site")+"   Location: "+JsonHelper.S(a,"location")+"   Type: "+JsonHelper.S(a,"type")+"\r\n"+string.Join("   ",new[]{"manufacturer","model","serial"}.Select(k=>k+": "+(JsonHelper.S(td,k)==""?JsonHelper.S(ft,k):JsonHelper.S(td,k))))+"\r\nResult: "+JsonHelper.S(a,"result")+"   Tested: "+JsonHelper.S(a,"date")+"   Next due: "+JsonHelper.S(a,"due");}
 /// <summary>
 /// Each history record becomes a block with date and result, the due date, the operator when
 /// present, then failure and notes. Blocks are separated by blank lines, and an empty history
 /// reads "No test history".
 /// </summary>
 string HistoryText(Dictionary<string,object> a){var text=string.Join("\r\n\r\n",Api.History(JsonHelper.S(a,"id")).Select(x=>JsonHelper.S(x,"date")+"  "+JsonHelper.S(x,"result")+"\r\nDue: "+JsonHelper.S(x,"due")+(JsonHelper.S(x,"operator")==""?"":"   By "+JsonHelper.S(x,"operator"))+"\r\n"+JsonHelper.S(JsonHelper.Get(x,"details"),"failure")+" "+JsonHelper.S(JsonHelper.Get(x,"details"),"notes")));return AssetText(a)+"\r\n\r\nHISTORY\r\n\r\n"+(text==""?"No test history":text);}
 /// <summary>
 /// In quiet mode the text is still built and the status set, but no dialog opens.
 /// </summary>
 void HistoryDialog(){if(SelectedAsset==null)throw new Exception("Save or recall an asset first.");var text=HistoryText(SelectedAsset);Status.Text="History of "+JsonHelper.S(SelectedAsset,"number");if(Quiet)return;using(var f=new Form{Text="Asset details and history",Width=800,Height=600,StartPosition=FormStartPosition.CenterParent,Font=Font}){f.Controls.Add(new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=text});f.ShowDialog(this);}}
 /// <summary>Edits fireConfig: each type's procedure, checks (one a line) and interval. One type always stays.</summary>
 void FireProcedures(){
  // The current page's draft is saved before the view is cleared and replaced.
  SaveDraft();ClearView();Title.Text="Fire procedures";var cfg=JsonHelper.Obj(JsonHelper.Get(State,"fireConfig"));
  Note("Each fire equipment type has its procedure, its checklist (one check a line) and its service interval. The detailed checklist and the next due date use them.");
  var type=Select("fireType","Equipment type",cfg.Keys.ToArray(),cfg.Keys.First());Field("fireName","Type name");Field("procedure","Procedure","",true);Field("checks","Checks (one per line)","",true);Field("months","Interval (months)");
  // load copies the selected type into the fields, once at start and on each selection change. The
  // name field starts as the type's own name, which is how Save procedure tells a rename apart.
  Action load=()=>{var c=JsonHelper.Get(cfg,Value("fireType"));Inputs["fireName"].Text=Value("fireType");Inputs["procedure"].Text=JsonHelper.S(c,"procedure");Inputs["checks"].Text=string.Join("\r\n",JsonHelper.Strings(JsonHelper.Get(c,"checks")));Inputs["months"].Text=JsonHelper.S(c,"months");};type.SelectedIndexChanged+=(s,e)=>load();load();
  // Builds one configuration entry. Checks are split on line breaks, trimmed, and blank ones
  // dropped. Months must parse as a whole number from 1 to 120, so "0" or "12.5" is refused.
  Func<Dictionary<string,object>> entry=()=>{int m;var checks=Value("checks").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x!="").ToArray();if(Value("fireName").Trim()=="")throw new Exception("Enter the type name.");if(checks.Length==0)throw new Exception("Enter at least one check.");if(!int.TryParse(Value("months"),out m)||m<1||m>120)throw new Exception("Enter an interval of 1–120 months.");return JsonHelper.D("procedure",Value("procedure").Trim(),"checks",checks,"months",m);};
  // The whole fireConfig dictionary is stored in one call, then State is refreshed and the fire
  // page reopens.
  Action<Dictionary<string,object>> store=c=>{Api.Setting("fireConfig",c);RefreshState();Navigate("Fire Safety");Status.Text="Fire procedures saved.";};
  // Copies the dictionary in its existing order and puts the edited entry under the new name, in
  // the old key's place. Renaming onto another existing type is refused.
  Actions.Controls.Add(Button("Save procedure",()=>{var e=entry();var name=Value("fireName").Trim();if(name!=Value("fireType")&&cfg.ContainsKey(name))throw new Exception(name+" already exists.");var c=new Dictionary<string,object>();foreach(var kv in cfg)if(kv.Key==Value("fireType"))c[name]=e;else c[kv.Key]=kv.Value;store(c);}));
  // The typed name must be unused, so the name field has to be changed from the loaded type first.
  Actions.Controls.Add(Button("Add as new type",()=>{var e=entry();var name=Value("fireName").Trim();if(cfg.ContainsKey(name))throw new Exception("Enter a new type name first.");var c=new Dictionary<string,object>(cfg);c[name]=e;store(c);}));
  // Refuses to remove the last type, so the type selector always has an entry.
  Actions.Controls.Add(Button("Delete type",()=>{if(cfg.Count<2)throw new Exception("Keep at least one fire equipment type.");var c=new Dictionary<string,object>(cfg);c.Remove(Value("fireType"));store(c);}));
  Actions.Controls.Add(Button("Back",()=>Navigate("Fire Safety")));Loading=false;FitLayout();
 }
 /// <summary>Opens the asset's page to add a service record; with print, saves it as PASS and prints.</summary>
 void Retest(bool print){if(SelectedAsset==null)throw new Exception("Select an asset.");var a=SelectedAsset;SaveDraft();SelectedAsset=a;Navigate(IsFire(a)?"Fire Safety":"Testing");if(print){SetResult("PASS");Save(IsFire(a),true);}}
 void Reprint(){if(SelectedAsset==null)throw new Exception("Select an asset.");DirectPrint();}
 /// <summary>
 /// The asset is archived, not erased: it moves to Deleted assets and keeps its history. Quiet mode
 /// skips the confirmation.
 /// </summary>
 void Delete(){if(SelectedAsset==null)throw new Exception("Select an asset.");if(!Quiet&&MessageBox.Show(this,"Move "+JsonHelper.S(SelectedAsset,"number")+" to Deleted assets? History is retained.","Delete asset",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;Api.Action("archiveAsset",JsonHelper.D("id",JsonHelper.Get(SelectedAsset,"id")));SelectedAsset=null;RefreshState();Navigate(Page);}
 void DeletedAssets(){
  SaveDraft();ClearView();Title.Text="Deleted assets";var grid=Grid(new[]{"Asset","Description","Location","Type","Deleted"},false,380);
  // Lists only the archived assets for which InFile holds. Each row's Tag holds the asset for
  // Restore.
  foreach(var a in JsonHelper.Rows(JsonHelper.Get(State,"archivedAssets")).Where(x=>InFile(x))){var n=grid.Rows.Add(JsonHelper.S(a,"number"),JsonHelper.S(a,"description"),JsonHelper.S(a,"location"),JsonHelper.S(a,"type"),JsonHelper.S(a,"deletedAt"));grid.Rows[n].Tag=a;}
  // Restore uses the same archiveAsset action with restore set to true, then shows the asset
  // register.
  Actions.Controls.Add(Button("Restore asset",()=>{if(grid.SelectedRows.Count==0)throw new Exception("Choose one deleted asset.");Api.Action("archiveAsset",JsonHelper.D("id",Id((Dictionary<string,object>)grid.SelectedRows[0].Tag),"restore",true));RefreshState();Navigate("Asset Register");}));
  Actions.Controls.Add(Button("Back",()=>Navigate("Asset Register")));Loading=false;FitLayout();
 }
 /// <summary>
 /// Saves the current draft, switches to the asset's company and site when they differ from the
 /// workspace, then opens the fire or testing page depending on IsFire.
 /// </summary>
 void OpenAssetForEdit(Dictionary<string,object> asset){if(asset==null)throw new Exception("Select an asset first.");SaveDraft();if(JsonHelper.S(asset,"company_id")!=WorkingCompany||JsonHelper.S(asset,"site_id")!=FileSite())ActivateCompany(JsonHelper.S(asset,"company_id"),JsonHelper.S(asset,"site_id"));SelectedAsset=asset;Navigate(IsFire(asset)?"Fire Safety":"Testing");}
 /// <summary>Where a download goes: the save dialog's choice, or in quiet mode the data folder's exports.</summary>
 string SavePath(string fileName,string filter){if(Quiet){var dir=Path.Combine(Api.DataPath,"exports");Directory.CreateDirectory(dir);return Path.Combine(dir,fileName);}using(var d=new SaveFileDialog{FileName=fileName,Filter=filter}){return d.ShowDialog(this)==DialogResult.OK?d.FileName:null;}}
 /// <summary>
 /// The save filter is chosen by extension. A cancelled dialog returns null and nothing is fetched.
 /// PDF bytes go through CheckPdf before anything is written.
 /// </summary>
 void Download(string path,string query,string fileName){var ext=Path.GetExtension(fileName).ToLowerInvariant();var target=SavePath(fileName,ext==".pdf"?"PDF document|*.pdf":ext==".xlsx"?"Excel workbook|*.xlsx":ext==".csv"?"CSV file|*.csv":"All files|*.*");if(target==null)return;var bytes=Api.Download(path,query);if(ext==".pdf")CheckPdf(bytes);WriteExportFile(target,bytes);Status.Text="Saved "+target;}
 /// <summary>
 /// Writes a temporary ".obrofen-*.tmp" beside the target, then replaces the target. A target held
 /// open elsewhere gives IOException and keeps its bytes; the temporary file never stays.
 /// </summary>
 void WriteExportFile(string path,byte[] bytes){var tmp=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),".obrofen-"+Guid.NewGuid().ToString("N")+".tmp");try{File.WriteAllBytes(tmp,bytes);if(File.Exists(path)){using(new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}File.Replace(tmp,path,null);}else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
}
/// <summary>
/// Finds an asset of the workspace's company and site by number (typed or scanned), description or
/// serial. Enter on an exact number picks it; Selected stays null on Cancel.
/// </summary>
class RecallForm : Form {
 /// <summary>
 /// Selected is set only by Pick. The asset list is fixed when the form is built.
 /// </summary>
 internal Dictionary<string,object> Selected; readonly List<Dictionary<string,object>> assets; readonly TextBox search=new TextBox{Dock=DockStyle.Top}; readonly DataGridView grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White};
 public RecallForm(LocalApi api){
  // Reads a fresh State from the local API rather than the main form's copy, and takes the
  // workspace's company and site from it.
  Text="Recall existing asset";Width=820;Height=560;StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",11F);var st=api.Request("/api/state",null);var ws=JsonHelper.Get(st,"workspace");
  assets=JsonHelper.Rows(JsonHelper.Get(st,"assets")).Where(a=>JsonHelper.S(a,"company_id")==JsonHelper.S(ws,"company_id")&&JsonHelper.S(a,"site_id")==JsonHelper.S(ws,"site_id")).ToList();
  foreach(var c in new[]{"Asset","Description","Location","Serial","Due"})grid.Columns.Add(c,c);
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50};var use=new Button{Text="Use this asset",AutoSize=true};var cancel=new Button{Text="Cancel",AutoSize=true};buttons.Controls.Add(use);buttons.Controls.Add(cancel);
  // BringToFront puts the grid at the front of the z-order, so it is docked last and fills the
  // space left by the top and bottom bars.
  Controls.Add(grid);Controls.Add(new Label{Text="Scan the barcode or type a number, description or serial, then press Enter.",Dock=DockStyle.Top,Height=30});Controls.Add(search);Controls.Add(buttons);grid.BringToFront();
  // Typing refilters the grid. Enter picks through Match and its key press is suppressed, so a
  // scanner that ends a number with Enter selects the asset directly.
  search.TextChanged+=(s,e)=>Fill();search.KeyDown+=(s,e)=>{if(e.KeyCode!=Keys.Enter)return;e.SuppressKeyPress=true;Pick(Match(search.Text));};
  // Double-clicks on the header row, index -1, are ignored.
  use.Click+=(s,e)=>Pick(grid.CurrentRow==null?null:grid.CurrentRow.Tag as Dictionary<string,object>);cancel.Click+=(s,e)=>Close();grid.CellDoubleClick+=(s,e)=>{if(e.RowIndex>=0)Pick(grid.Rows[e.RowIndex].Tag as Dictionary<string,object>);};
  // Focus goes to the search box once the form is shown, ready for a scan.
  Fill();Shown+=(s,e)=>search.Focus();
 }
 /// <summary>
 /// A case-insensitive substring search over number, description and serial joined by spaces; a
 /// blank query returns every asset. Because of the joining spaces, "a-12 kettle" matches number
 /// A-12 with description Kettle.
 /// </summary>
 List<Dictionary<string,object>> Found(string text){var q=text.Trim().ToLowerInvariant();return assets.Where(a=>q==""||string.Join(" ",JsonHelper.S(a,"number"),JsonHelper.S(a,"description"),JsonHelper.S(JsonHelper.Get(a,"test_details"),"serial")).ToLowerInvariant().Contains(q)).ToList();}
 /// <summary>
 /// At most 200 matches are listed.
 /// </summary>
 void Fill(){grid.Rows.Clear();foreach(var a in Found(search.Text).Take(200)){int i=grid.Rows.Add(JsonHelper.S(a,"number"),JsonHelper.S(a,"description"),JsonHelper.S(a,"location"),JsonHelper.S(JsonHelper.Get(a,"test_details"),"serial"),JsonHelper.S(a,"due"));grid.Rows[i].Tag=a;}}
 /// <summary>An exact number (as a scanner sends it) wins; otherwise a single match.</summary>
 internal Dictionary<string,object> Match(string text){var exact=assets.FirstOrDefault(a=>string.Equals(JsonHelper.S(a,"number"),text.Trim(),StringComparison.OrdinalIgnoreCase));if(exact!=null)return exact;var found=Found(text);return found.Count==1?found[0]:null;}
 /// <summary>
 /// A null asset shows a prompt and keeps the form open; otherwise the choice is recorded and the
 /// form closes.
 /// </summary>
 void Pick(Dictionary<string,object> asset){if(asset==null){MessageBox.Show(this,"Choose one asset from the list.","Recall asset");return;}Selected=asset;Close();}
}
}
