/*
 * A Windows Forms shell for an offline workspace. The constructor builds a sidebar menu and a
 * content area, loads state from a local API and navigates to a first page. Navigate saves any
 * pending draft and redirects pages that need a chosen company and site. It then clears the old
 * view, lets a page builder fill Body and Actions through helpers such as Field and Select, and
 * restores that page's draft. Each tracked input edit restarts a short autosave timer that calls
 * SaveDraft. Drafts are written both through Api.Setting and into the cached State drafts, and
 * ClearDraft removes them from both.
 */
namespace IxleNex {
public partial class MainForm : System.Windows.Forms.Form {
/// <summary>
/// Local API handle; every state read and draft write goes through it, and it is disposed when the
/// form closes.
/// </summary>
internal LocalApi Api;
/// <summary>
/// Cached /api/state result, replaced by each RefreshState; SaveDraft and ClearDraft also edit its
/// drafts entry in place.
/// </summary>
internal System.Collections.Generic.Dictionary<string,object> State;
internal System.Collections.Generic.Dictionary<string,object> SelectedAsset;
/// <summary>
/// Maps each field key to its input control for the current view; a repeated key overwrites the
/// earlier control, and ClearView empties the map.
/// </summary>
internal System.Collections.Generic.Dictionary<string,System.Windows.Forms.Control> Inputs=new System.Collections.Generic.Dictionary<string,System.Windows.Forms.Control>();
private System.Windows.Forms.Panel Content, Side, Header;
private System.Windows.Forms.FlowLayoutPanel Body, Actions;
private System.Windows.Forms.Label Title, Status, Brand;
private System.Windows.Forms.PictureBox Logo;
private System.Windows.Forms.NotifyIcon Tray;
private System.Windows.Forms.Timer Autosave, Heartbeat;
/// <summary>
/// Page is both the current page and the title text; an empty DraftKey means the view keeps no
/// draft, which makes Changed, SaveDraft and RestoreDraft do nothing.
/// </summary>
private string Page = "Dashboard", DraftKey = "", LogoData = "";
/// <summary>
/// Loading stays true from ClearView until the page and its draft are rebuilt, so programmatic
/// value changes are not counted as edits.
/// </summary>
private bool Loading, Modified, SavedRecordOpen;
/// <summary>
/// When set, the grid rows and the extra object are saved with the draft; ClearView resets both.
/// </summary>
private System.Windows.Forms.DataGridView ActiveGrid; private object ExtraDraft;
/// <summary>
/// When set, Safe rethrows errors, the tray icon and startup session are skipped, and navigation
/// timings are appended to a file.
/// </summary>
internal bool Quiet;
/// <summary>
/// Teardown for the current view, run by ClearView and again when the form closes.
/// </summary>
private System.Action ViewCleanup;
private bool DetailedFire = false;
private bool PrintSubmitted = false;
/// <summary>
/// Empty means no company is chosen; Navigate then sends company-bound pages to Companies.
/// </summary>
private string WorkingCompany = "";
private System.Windows.Forms.FlowLayoutPanel WorkspaceTabs;
private System.Windows.Forms.Label WorkspaceContext;
private System.Collections.Generic.Dictionary<string,System.Windows.Forms.Button> WorkspaceNav = new System.Collections.Generic.Dictionary<string,System.Windows.Forms.Button>();
/// <summary>
/// The first entry of each inner array is not a page in Navigate's switch, while every later entry
/// matches a case there.
/// </summary>
private readonly string[][] WorkspaceGroups = {
new string[]{"Overview","Dashboard","Due Sites"},
new string[]{"Customers","Companies","Customer CRM"},
new string[]{"Field work","Testing","Fire Safety","Asset Register"},
new string[]{"Documents","Job Completion","Reports"},
new string[]{"Accounts","Invoices","Enquiries / quotes"},
new string[]{"Preferences","Settings","Tag Designer","Saved Drafts"}
};
/// <summary>
/// Reset to null by ClearView on every navigation.
/// </summary>
private System.Action RefreshInspectionRows;
private System.Windows.Forms.Button AssetNavButton;

/// <summary>
/// Side is docked left first. Content's children then dock in order: Header at the top, Status and
/// Actions at the bottom, and Body last to fill what remains.
/// </summary>
public MainForm(LocalApi api, bool quiet=false){
 Api=api; Quiet=quiet; Text="ObroFen 3.9 — PAT Workspace"; Width=1320; Height=900; MinimumSize=new System.Drawing.Size(1080,720); StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen; Font=new System.Drawing.Font("Segoe UI",11F); BackColor=BackgroundColor; KeyPreview=true;
 string icon=System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"ObroFen.ico"); if(System.IO.File.Exists(icon)) Icon=new System.Drawing.Icon(icon);
 Side=new System.Windows.Forms.Panel{Dock=System.Windows.Forms.DockStyle.Left,Width=225,BackColor=Ink,Padding=new System.Windows.Forms.Padding(15)}; Controls.Add(Side);
 Brand=new System.Windows.Forms.Label{Text="ObroFen",ForeColor=System.Drawing.Color.White,Font=new System.Drawing.Font("Segoe UI",17F,System.Drawing.FontStyle.Bold),Height=60,Dock=System.Windows.Forms.DockStyle.Top}; Side.Controls.Add(Brand);
 Logo=new System.Windows.Forms.PictureBox{SizeMode=System.Windows.Forms.PictureBoxSizeMode.Zoom,Dock=System.Windows.Forms.DockStyle.Top,Height=76,Visible=false,BackColor=System.Drawing.Color.White}; Side.Controls.Add(Logo);
 var menu=new System.Windows.Forms.FlowLayoutPanel{Top=145,Left=12,Width=200,Height=590,AutoScroll=true,FlowDirection=System.Windows.Forms.FlowDirection.TopDown,WrapContents=false,Anchor=System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Bottom|System.Windows.Forms.AnchorStyles.Left}; Side.Controls.Add(menu);
 BuildWorkspaceMenu(menu);
 Side.Controls.Add(new System.Windows.Forms.Label{Text="● OFFLINE\nStored on this computer",Dock=System.Windows.Forms.DockStyle.Bottom,Height=55,ForeColor=System.Drawing.Color.LightGreen});
 // BringToFront makes Content dock after Side, so it fills only the space right of the sidebar.
 Content=new System.Windows.Forms.Panel{Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(22)}; Controls.Add(Content); Content.BringToFront();
 Header=new System.Windows.Forms.Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=115}; Content.Controls.Add(Header); Title=new System.Windows.Forms.Label{Dock=System.Windows.Forms.DockStyle.Fill,Font=new System.Drawing.Font("Segoe UI",18F,System.Drawing.FontStyle.Bold),ForeColor=Ink}; Header.Controls.Add(Title);
 BuildWorkspaceHeader();
 Status=new System.Windows.Forms.Label{Dock=System.Windows.Forms.DockStyle.Bottom,Height=32,ForeColor=Teal,Text="Ready · offline"}; Content.Controls.Add(Status);
 Actions=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Bottom,Height=105,AutoScroll=true,Padding=new System.Windows.Forms.Padding(0,8,0,0)}; Content.Controls.Add(Actions);
 Body=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,AutoScroll=true,FlowDirection=System.Windows.Forms.FlowDirection.TopDown,WrapContents=false}; Content.Controls.Add(Body); Body.BringToFront();
 // The timer is a debounce: each Changed restarts it, so a save happens 350 ms after the last
 // edit, and the Tick stops it so it fires once.
 Autosave=new System.Windows.Forms.Timer{Interval=350}; Autosave.Tick+=(s,e)=>{Autosave.Stop(); Safe(()=>SaveDraft());}; Heartbeat=new System.Windows.Forms.Timer{Interval=30000};
 Tray=new System.Windows.Forms.NotifyIcon{Icon=Icon,Text="ObroFen",Visible=!quiet}; Tray.DoubleClick+=(s,e)=>{Show();WindowState=System.Windows.Forms.FormWindowState.Normal;Activate();};
 // If the draft cannot be saved, the user may cancel closing and keep the unsaved values on
 // screen.
 FormClosing+=(s,e)=>{try{SaveDraft();}catch(System.Exception ex){ if(System.Windows.Forms.MessageBox.Show("Draft could not be saved: "+ex.Message+"\nClose anyway?","ObroFen",System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Exclamation)!=System.Windows.Forms.DialogResult.Yes) e.Cancel=true;}};
 // The view cleanup runs before the API is disposed, since cleanup may still use it.
 FormClosed+=(s,e)=>{if(ViewCleanup!=null)ViewCleanup(); Tray.Dispose();Autosave.Dispose();Heartbeat.Dispose();Api.Dispose();};
 BuildBrightShell(); Resize+=(s,e)=>FitLayout(); KeyDown+=Shortcuts;
 // State must be loaded before navigating; quiet mode also restores the working company from the
 // saved workspace.
 RefreshState(); if(quiet) WorkingCompany=JsonHelper.S(JsonHelper.Get(State,"workspace"),"company_id");
 // With no business record yet, the first page is Settings rather than Companies.
 Navigate(JsonHelper.Get(State,"business")==null?"Settings":"Companies");
 if(!quiet) Shown+=(s,e)=>Safe(()=>StartupSession());
}

/// <summary>
/// Any exception sets the status line; in quiet mode it is rethrown to the caller, otherwise the
/// message is shown to the user.
/// </summary>
internal void Safe(System.Action action){
 try{action();}catch(System.Exception ex){Status.Text="Could not complete action";if(Quiet)throw;System.Windows.Forms.MessageBox.Show(this,ex.Message,"ObroFen — please check",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Exclamation);}
}

/// <summary>
/// UseMnemonic is off so an ampersand in the text shows literally, and clicks run through Safe so
/// errors never escape the event handler.
/// </summary>
internal System.Windows.Forms.Button Button(string text,System.Action action){
 var b=new System.Windows.Forms.Button{Text=text,UseMnemonic=false,AutoSize=true,Height=36,FlatStyle=System.Windows.Forms.FlatStyle.Flat,BackColor=System.Drawing.Color.White,ForeColor=Ink,Padding=new System.Windows.Forms.Padding(10,4,10,4),Margin=new System.Windows.Forms.Padding(0,0,8,8)}; b.FlatAppearance.BorderColor=System.Drawing.Color.FromArgb(205,220,223); b.Click+=(s,e)=>Safe(action); return b;
}
private void Note(string text){Body.Controls.Add(new System.Windows.Forms.Label{Text=text,Width=980,AutoSize=true,MaximumSize=new System.Drawing.Size(980,0),ForeColor=System.Drawing.Color.FromArgb(82,108,117),Margin=new System.Windows.Forms.Padding(0,4,0,16)});}
private void Heading(string text){Body.Controls.Add(new System.Windows.Forms.Label{Text=text,Width=950,Height=34,Font=new System.Drawing.Font(Font,System.Drawing.FontStyle.Bold),ForeColor=Ink,Margin=new System.Windows.Forms.Padding(0,12,0,6)});}
internal System.Windows.Forms.FlowLayoutPanel Row(){var r=new System.Windows.Forms.FlowLayoutPanel{AutoSize=true,Width=1000,WrapContents=true,Margin=new System.Windows.Forms.Padding(0,0,0,10)};Body.Controls.Add(r);return r;}
/// <summary>
/// The row gets a fixed height of at least 36 pixels. A multiline box of 55 gives a 61-pixel row,
/// while a single-line box of 30 gives 36.
/// </summary>
internal System.Windows.Forms.TextBox Field(string key,string label,string value="",bool multi=false){
 var row=Row(); row.Controls.Add(new System.Windows.Forms.Label{Text=label,Width=190,Height=30,TextAlign=System.Drawing.ContentAlignment.MiddleLeft});
 var t=new System.Windows.Forms.TextBox{Text=value??"",Width=650,Height=multi?55:30,Multiline=multi,ScrollBars=multi?System.Windows.Forms.ScrollBars.Vertical:System.Windows.Forms.ScrollBars.None}; Inputs[key]=t; row.Controls.Add(t);
 row.Tag="field";row.AutoSize=false;row.WrapContents=false;row.Height=System.Math.Max(36,t.Height+6);
 t.TextChanged+=(s,e)=>Changed(); return t;
}
/// <summary>
/// Items must be Choice objects because the selection loop casts them. With duplicate ids the last
/// match wins, and with no match nothing is selected.
/// </summary>
private System.Windows.Forms.ComboBox Select(string key,string label,System.Collections.Generic.IEnumerable<Choice> choices,string value=""){
 var row=Row(); row.Controls.Add(new System.Windows.Forms.Label{Text=label,Width=190,Height=30,TextAlign=System.Drawing.ContentAlignment.MiddleLeft});
 var c=new System.Windows.Forms.ComboBox{Width=650,DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList}; c.Items.AddRange(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(choices)));
 for(int i=0;i<c.Items.Count;i++) if(((Choice)c.Items[i]).Id==value) c.SelectedIndex=i; Inputs[key]=c; row.Controls.Add(c);
 row.Tag="field";row.AutoSize=false;row.WrapContents=false;row.Height=System.Math.Max(36,c.Height+6);
 c.SelectedIndexChanged+=(s,e)=>Changed(); return c;
}
/// <summary>
/// Each string serves as both the stored id and the shown text.
/// </summary>
private System.Windows.Forms.ComboBox Select(string key,string label,string[] values,string value=""){return Select(key,label,System.Linq.Enumerable.Select(values,x=>new Choice(x,x)),value);}
/// <summary>
/// Returns an empty string for unknown keys and for combo boxes with no Choice selected; other
/// controls return their Text.
/// </summary>
private string Value(string key){System.Windows.Forms.Control c;if(!Inputs.TryGetValue(key,out c))return"";var b=c as System.Windows.Forms.ComboBox;return b==null?c.Text:(b.SelectedItem is Choice?((Choice)b.SelectedItem).Id:"");}
private System.Collections.Generic.Dictionary<string,object> Values(){var d=JsonHelper.D();foreach(string k in Inputs.Keys)d[k]=Value(k);return d;}
/// <summary>
/// Edits made while loading, or on a view without a draft key, are ignored.
/// </summary>
private void Changed(){if(Loading||DraftKey=="")return;Modified=true;Status.Text="Saving unfinished draft…";Autosave.Stop();Autosave.Start();}
/// <summary>
/// The brand falls back from trading name to business name to "ObroFen". The logo is decoded again
/// only when its data changes or no image is shown.
/// </summary>
internal void RefreshState(){State=JsonHelper.Obj(Api.Request("/api/state",null));var b=JsonHelper.Get(State,"business");Brand.Text=JsonHelper.S(b,"trading");if(Brand.Text=="")Brand.Text=JsonHelper.S(b,"business");if(Brand.Text=="")Brand.Text="ObroFen";string logo=JsonHelper.S(b,"logo");if(Logo.Image==null||logo!=LogoData){LogoData=logo;SetLogo(LogoData);}}
/// <summary>
/// Expects "prefix,base64" data; the image is copied into a new Bitmap so the stream can be
/// disposed. Data without a comma falls back to the form icon, and any failure hides the logo.
/// </summary>
private void SetLogo(string data){try{if(Logo.Image!=null){Logo.Image.Dispose();Logo.Image=null;}if(data.Contains(",")){using(var ms=new System.IO.MemoryStream(System.Convert.FromBase64String(data.Split(',')[1])))using(System.Drawing.Image source=System.Drawing.Image.FromStream(ms))Logo.Image=new System.Drawing.Bitmap(source);}if(Logo.Image==null)Logo.Image=Icon.ToBitmap();Logo.Visible=true;}catch{Logo.Visible=false;}}
/// <summary>
/// Controls are copied to an array before disposing, because disposing a control removes it from
/// the collection being walked.
/// </summary>
private void ClearView(){RefreshInspectionRows=null;if(ViewCleanup!=null){ViewCleanup();ViewCleanup=null;}SavedRecordOpen=false;Loading=true;Inputs.Clear();foreach(System.Windows.Forms.Control c in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<System.Windows.Forms.Control>(Body.Controls)))c.Dispose();foreach(System.Windows.Forms.Control c in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<System.Windows.Forms.Control>(Actions.Controls)))c.Dispose();Body.Controls.Clear();Actions.Controls.Clear();ActiveGrid=null;ExtraDraft=null;DraftKey="";Modified=false;Title.Text=Page;Status.Text="Ready · offline";Body.AutoScrollPosition=System.Drawing.Point.Empty;}

/// <summary>
/// Saves the old view's draft first, then suspends layout until the new view and its draft are in
/// place.
/// </summary>
internal void Navigate(string page){
 System.Diagnostics.Stopwatch performance=System.Diagnostics.Stopwatch.StartNew();SaveDraft();Body.SuspendLayout();Actions.SuspendLayout();Content.SuspendLayout();try{
 // Pages tied to a site need a working company; without one they open Companies.
 if(WorkingCompany==""&&System.Linq.Enumerable.Contains(new[]{"Testing","Fire Safety","Asset Register","Due Sites","Reports","Job Completion"},page))page="Companies";
// With a company but no site in the current context, the same pages also fall back to Companies.
if(WorkingCompany!=""&&System.Linq.Enumerable.Contains(new[]{"Testing","Fire Safety","Job Completion","Asset Register","Reports","Due Sites"},page)&&JsonHelper.S(Context(),"site_id")=="")page="Companies";
Page=page;ClearView();
 switch(page){case "Enquiries / quotes":Enquiries();break;case "Dashboard":Dashboard();break;case "Companies":CompanyStart();break;case "Asset Register":Register();break;case "Due Sites":Register(false,true);break;case "Testing":Testing();break;case "Fire Safety":Testing(true);break;case "Reports":Reports();break;case "Invoices":Invoices();break;case "Job Completion":Jobs();break;case "Tag Designer":TagSettings();break;case "Settings":Settings();break;case "Saved Drafts":Drafts();break;case "Customer CRM":CustomerCrm();break;}
 // DraftKey, reset by ClearView, is non-empty here only if the page builder set it; restoring
 // before clearing Loading keeps restored values from marking the view modified.
 RestoreDraft();Loading=false;
 // The inspection desk is added only for the two testing pages, after the draft has been restored.
 if(page=="Testing" || page=="Fire Safety") BuildInspectionDesk();FitLayout();UpdateWorkspaceHeader();
}finally{Actions.ResumeLayout(true);Body.ResumeLayout(true);Content.ResumeLayout(true);FitLayout();if(Quiet)System.IO.File.AppendAllText(System.IO.Path.Combine(Api.DataPath,"navigation-performance.txt"),Page+": "+performance.ElapsedMilliseconds+" ms\r\n");}
}

/// <summary>
/// Enquiry drafts, whose keys start with "native-enquiry", are stored without company and site so
/// they are not tied to a workspace.
/// </summary>
internal void SaveDraft(){
 Autosave.Stop(); if(Loading||!Modified||DraftKey=="")return;
 var d=JsonHelper.D("native",true,"page",Page,"values",Values(),"assetId",SelectedAsset==null?null:JsonHelper.Get(SelectedAsset,"id"),"logo",LogoData,"company_id",DraftKey.StartsWith("native-enquiry")?"":WorkingCompany,"site_id",DraftKey.StartsWith("native-enquiry")?"":JsonHelper.S(Context(),"site_id"),"extra",ExtraDraft);if(ActiveGrid!=null)d["grid"]=GridValues(ActiveGrid);Api.Setting("draft",JsonHelper.D("key",DraftKey,"draft",d));JsonHelper.Obj(JsonHelper.Get(State,"drafts"))[DraftKey]=d;Modified=false;Status.Text="Draft saved on this PC · "+System.DateTime.Now.ToShortTimeString();
}
/// <summary>
/// Only drafts carrying the native flag are restored. A draft saved for another company is skipped,
/// while one with no company applies anywhere.
/// </summary>
private void RestoreDraft(){
 if(DraftKey=="") return; var draft=JsonHelper.Get(JsonHelper.Get(State,"drafts"),DraftKey); if(JsonHelper.Get(draft,"native")==null) return; if(JsonHelper.S(draft,"company_id")!=""&&JsonHelper.S(draft,"company_id")!=WorkingCompany) return;
 foreach(var item in JsonHelper.Obj(JsonHelper.Get(draft,"values"))){System.Windows.Forms.Control c;if(!Inputs.TryGetValue(item.Key,out c)) continue;var combo=c as System.Windows.Forms.ComboBox;if(combo==null)c.Text=System.Convert.ToString(item.Value);else for(int x=0;x<combo.Items.Count;x++)if(((Choice)combo.Items[x]).Id==System.Convert.ToString(item.Value))combo.SelectedIndex=x;}
 if(Page=="Invoices" && JsonHelper.Get(draft,"extra")!=null) ExtraDraft=JsonHelper.Get(draft,"extra");
 // Grid rows are rebuilt by column name, and columns missing from a saved row get an empty string.
 if(ActiveGrid!=null && JsonHelper.Get(draft,"grid")!=null){ActiveGrid.Rows.Clear();foreach(var r in JsonHelper.Rows(JsonHelper.Get(draft,"grid")))ActiveGrid.Rows.Add(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Windows.Forms.DataGridViewColumn>(ActiveGrid.Columns),c=>r.ContainsKey(c.Name)?r[c.Name]:"")));}
 if(Page=="Settings"&&JsonHelper.S(draft,"logo")!=""){LogoData=JsonHelper.S(draft,"logo");SetLogo(LogoData);}
 Status.Text="Recovered local draft — complete and save when ready";
}
/// <summary>
/// Storing a null draft under the key removes it from storage, and the cached copy is removed too.
/// </summary>
private void ClearDraft(){Autosave.Stop();Modified=false; if(DraftKey!=""){Api.Setting("draft",JsonHelper.D("key",DraftKey,"draft",null));JsonHelper.Obj(JsonHelper.Get(State,"drafts")).Remove(DraftKey);}}
/// <summary>
/// Testing pages and quiet mode show the result only on the status line, without a message box.
/// </summary>
private void Done(string message){ClearDraft();RefreshState();Status.Text=message;if(!Quiet&&Page!="Testing"&&Page!="Fire Safety")System.Windows.Forms.MessageBox.Show(this,message,"ObroFen — saved",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information);}
}
}
