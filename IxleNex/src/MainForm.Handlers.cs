/*
 * Small private helper classes give MainForm's dialogs and pages somewhere to keep the controls,
 * row data and owner reference that their handlers need. Rows are JSON-style
 * Dictionary<string,object> values, read with JsonHelper from Owner.State or from a grid row's
 * Tag. Changes go to Owner.Api.Action or Setting, and most are followed by Owner.RefreshState and
 * a Navigate or page call so the screen is rebuilt from the new state. Handlers that run while
 * fields are being filled check Owner.Loading first, and several confirmations are skipped when
 * Owner.Quiet is set.
 */
using System;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace IxleNex {
    public partial class MainForm : Form {
        /// <summary>
        /// Pairs the main form with one asset row so EditAssetAction can open that asset later.
        /// </summary>
        private sealed class AssetContext {
            public MainForm Owner;
            public Dictionary<string,object> asset;
        }
        private sealed class EditAssetAction {
            public AssetContext AssetContext;
            public Form Form;
            /// <summary>
            /// The dialog is closed before the asset editor opens on the main form, so the editor
            /// is not opened behind it.
            /// </summary>
            public void CloseAndEdit(){Form.Close();AssetContext.Owner.OpenAssetForEdit(AssetContext.asset);}
        }
        private sealed class ArchiveAssetHandler {
            public DataGridView grid;
            public MainForm Owner;
            /// <summary>
            /// Throws when no row is selected. Sends the row's id with restore=true, unlike
            /// DeleteAsset, which omits that key. It then refreshes state and returns to Asset
            /// Register so the grid is rebuilt.
            /// </summary>
            public void Archive(){if(grid.CurrentRow==null)throw new Exception("Select an asset.");Owner.Api.Action("archiveAsset",JsonHelper.D(new object[]{"id",JsonHelper.Get(grid.CurrentRow.Tag,"id"),"restore",true}));Owner.RefreshState();Owner.Navigate("Asset Register");}
        }
        private sealed class FormHolder {
            /// <summary>
            /// Shared box for the dialog form, so SessionSetupDialog can parent its message boxes
            /// and set DialogResult through it.
            /// </summary>
            public Form Form;
        }
        private sealed class SessionSetupDialog {
            public FormHolder Holder;
            public ComboBox CompanyBox;
            public ComboBox site;
            public ComboBox printer;
            public TextBox width;
            public TextBox height;
            public TextBox copies;
            /// <summary>
            /// WidthMm, HeightMm and count are filled as TryParse out values in OnConfirm. They
            /// only hold checked values after OK with a printer index above 0.
            /// </summary>
            public decimal WidthMm;
            public decimal HeightMm;
            public int count;
            public MainForm Owner;
            /// <summary>
            /// Rebuilds the site list with only the sites whose company_id equals the selected
            /// company Choice's Id, shown by name.
            /// </summary>
            public void OnCompanyChanged(object s,EventArgs e){site.Items.Clear();site.Items.AddRange(JsonHelper.Rows(JsonHelper.Get(Owner.State,"sites")).Where(x=>JsonHelper.S(x,"company_id")==((Choice)CompanyBox.SelectedItem).Id).Select(x=>new Choice(JsonHelper.S(x,"id"),JsonHelper.S(x,"name"))).Cast<object>().ToArray());}
            /// <summary>
            /// Keeps the dialog open until the input is valid, and setting DialogResult to OK
            /// closes it. Printer index 0 needs no label sizes, matching the "choose no printer"
            /// message. Any later index needs width and height from 15 to 150 and copies from 1 to
            /// 100. For example, width "40", height "10" and copies "2" fail on HeightMm&lt;15, so
            /// the message shows.
            /// </summary>
            public void OnConfirm(object sender,EventArgs args){
                if(CompanyBox.SelectedItem==null||site.SelectedItem==null)MessageBox.Show(Holder.Form,"Choose a company and site.","Session setup");
                else if(printer.SelectedIndex>0&&(!decimal.TryParse(width.Text,out WidthMm)||WidthMm<15m||WidthMm>150m||!decimal.TryParse(height.Text,out HeightMm)||HeightMm<15m||HeightMm>150m||!int.TryParse(copies.Text,out count)||count<1||count>100))MessageBox.Show(Holder.Form,"Enter tag width/height (15–150 mm) and copies (1–100), or choose no printer.","Session setup");
                else Holder.Form.DialogResult=DialogResult.OK;
            }
        }
        private sealed class JobActions {
            public DataGridView grid;
            public Func<Dictionary<string,object>> current;
            public MainForm Owner;
            /// <summary>
            /// Reads the job stored in the grid's current row Tag and throws when no row is
            /// selected. The actions below call the current delegate each time instead of caching a
            /// job.
            /// </summary>
            public Dictionary<string,object> GetSelectedJob(){if(grid.CurrentRow==null)throw new Exception("Select a job.");return JsonHelper.Obj(grid.CurrentRow.Tag);}
            /// <summary>
            /// Builds a new draft from a copy of the job's details dictionary, so the original
            /// job's dictionary is left as it was. The id is cleared, status set to draft and
            /// templateReviewed reset. The scope is prefixed: number "J-12" with scope
            /// "Switchboard" gives "Revision of J-12 — Switchboard".
            /// </summary>
            public void CreateRevision(){
                Dictionary<string,object> job=current();
                Dictionary<string,object> d=new Dictionary<string,object>(JsonHelper.Obj(JsonHelper.Get(job,"details")));
                d["id"]=null;d["status"]="draft";d["templateReviewed"]=false;d["scope"]="Revision of "+JsonHelper.S(job,"number")+" — "+JsonHelper.S(d,"scope");
                Owner.Api.Action("job",d);Owner.RefreshState();Owner.Navigate("Job Completion");Owner.Status.Text="Revision created as a new draft; original retained.";
            }
            /// <summary>
            /// Approved jobs throw instead of opening the form. Other jobs open in JobForm with the
            /// "electrical" kind.
            /// </summary>
            public void EditJob(){Dictionary<string,object> job=current();if(JsonHelper.S(job,"status")=="approved")throw new Exception("Issued certificates cannot be edited. Create a new job for a revision.");Owner.JobForm(job,"electrical");}
            public void OpenCompletedWorkInvoice(){Owner.CompletedWorkInvoice(current(),false);}
            public void OpenJobInvoices(){Owner.JobInvoiceList(current());}
            /// <summary>
            /// The PDF kind and job id go in the query text, and the saved file is named after the
            /// job number, for example "J-12 JSA.pdf".
            /// </summary>
            public void DownloadJsa(){Owner.Download("/api/pdf","&kind=jsa&id="+JsonHelper.S(current(),"id"),JsonHelper.S(current(),"number")+" JSA.pdf");}
            public void DownloadCertificate(){Owner.Download("/api/pdf","&kind=certificate&id="+JsonHelper.S(current(),"id"),JsonHelper.S(current(),"number")+" Certificate.pdf");}
            public void EmailJob(){Owner.JobEmail(current());}
        }
        private sealed class JobFormState {
            /// <summary>
            /// TemplateInfo supplies templateVersion and templateKind on save. CompanyId is the
            /// company fixed for this form, and save is the delegate run by SaveAsDraft and
            /// Approve.
            /// </summary>
            public object TemplateInfo;
            public string CompanyId;
            public ComboBox site;
            public Action<bool> save;
            public MainForm Owner;
            public Dictionary<string,object> job;
            /// <summary>
            /// Checks against the stored CompanyId and Owner.FileSite(). MatchesCompany below
            /// instead reads the live company_id input.
            /// </summary>
            public bool MatchesSelectedSite(Dictionary<string,object> s){return JsonHelper.S(s,"company_id")==CompanyId&&JsonHelper.S(s,"id")==Owner.FileSite();}
            /// <summary>
            /// Ignored while the form is loading, so filling in fields does not clear the site box.
            /// Otherwise it lists the sites of the company now chosen in the input.
            /// </summary>
            public void OnSitesRefresh(object s,EventArgs e){if(Owner.Loading)return;site.Items.Clear();site.Items.AddRange(JsonHelper.Rows(JsonHelper.Get(Owner.State,"sites")).Where(MatchesCompany).Select(x=>new Choice(JsonHelper.S(x,"id"),JsonHelper.S(x,"name"))).Cast<object>().ToArray());}
            /// <summary>
            /// Drafts skip both checks. Approval first needs CheckCertificateFields to pass, then a
            /// Yes to the lock prompt unless Quiet is set. Either refusal returns without saving.
            /// </summary>
            public void Submit(bool approved){
                if(approved&&!Owner.CheckCertificateFields())return;
                if(approved&&!Owner.Quiet&&MessageBox.Show("Confirm that you are the responsible person, have reviewed the scope, results, references and declaration, and authorise issuing this statement? This will lock the certificate.","Approve your declaration",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
                Dictionary<string,object> d=Owner.Values();
                // templateReviewed is true only when the input text is exactly "Reviewed for this
                // job". Hazards come from the active grid, and status follows the approved flag.
                d["templateVersion"]=JsonHelper.S(TemplateInfo,"templateVersion");d["templateKind"]=JsonHelper.S(TemplateInfo,"templateKind");d["templateReviewed"]=Owner.Value("templateReviewed")=="Reviewed for this job";d["id"]=JsonHelper.Get(job,"id");d["hazards"]=Owner.GridValues(Owner.ActiveGrid);d["status"]=approved?"approved":"draft";
                Owner.Api.Action("job",d);Owner.Done(approved?"Job documents approved and saved.":"JSA / job draft saved.");Owner.Navigate("Job Completion");
            }
            /// <summary>
            /// SaveAsDraft and Approve call the save delegate with false or true rather than
            /// Submit, so what is assigned to save decides what runs.
            /// </summary>
            public void SaveAsDraft(){save(false);}
            public void Approve(){save(true);}
            private bool MatchesCompany(Dictionary<string,object> x){return JsonHelper.S(x,"company_id")==Owner.Value("company_id");}
        }
        private sealed class JobEmailState {
            public Dictionary<string,object> job;
            /// <summary>
            /// Matches when the company ids are equal and the item's site_id, read from its nested
            /// details, equals the job's top-level site_id.
            /// </summary>
            public bool MatchesJobSite(Dictionary<string,object> i){return JsonHelper.S(i,"company_id")==JsonHelper.S(job,"company_id")&&JsonHelper.S(JsonHelper.Get(i,"details"),"site_id")==JsonHelper.S(job,"site_id");}
        }
        private sealed class EmailAttachmentState {
            public JobEmailState JobMatch;
            public ComboBox SiteBox;
            /// <summary>
            /// Compares the item id with the Id of the Choice selected in SiteBox.
            /// </summary>
            public bool MatchesSelectedChoice(Dictionary<string,object> i){return JsonHelper.S(i,"id")==((Choice)SiteBox.SelectedItem).Id;}
        }
        private sealed class FireTestState {
            public Dictionary<string,object> ctx;
            /// <summary>
            /// types lists the type names that count as default descriptions. calculate recomputes
            /// the form, and controls is the set shown or hidden together.
            /// </summary>
            public string[] types;
            public Action calculate;
            public List<Control> controls;
            public MainForm Owner;
            /// <summary>
            /// MatchesContextCompany and MatchesContextSite compare a row id with the context's
            /// company_id or site_id.
            /// </summary>
            public bool MatchesContextCompany(Dictionary<string,object> c){return JsonHelper.S(c,"id")==JsonHelper.S(ctx,"company_id");}
            public bool MatchesContextSite(Dictionary<string,object> c){return JsonHelper.S(c,"id")==JsonHelper.S(ctx,"site_id");}
            /// <summary>
            /// Replaces the description with the current type only when it is empty or is one of
            /// the type names, so custom text is kept. If types holds "CO2" and the description is
            /// "CO2", a type change to "Foam" sets it to "Foam". The description "Kitchen unit"
            /// stays.
            /// </summary>
            public void OnDescriptionChanged(object s,EventArgs e){if(!Owner.Loading&&(Owner.Inputs["description"].Text==""||types.Contains(Owner.Inputs["description"].Text)))Owner.Inputs["description"].Text=Owner.Value("type");}
            /// <summary>
            /// Both value and quantity changes rerun calculate, except while loading.
            /// </summary>
            public void OnValueChanged(object s,EventArgs e){if(!Owner.Loading)calculate();}
            public void OnQuantityChanged(object s,EventArgs e){if(!Owner.Loading)calculate();}
            /// <summary>
            /// The first control's visibility decides the new state for all of them, so a mixed set
            /// becomes uniform. An empty list gives show=false and changes nothing before
            /// FitLayout.
            /// </summary>
            public void ToggleControls(){bool show=controls.Count>0&&!controls[0].Visible;foreach(Control c in controls)c.Visible=show;Owner.FitLayout();}
        }
        private sealed class DialogFormRef {
            public Form Form;
        }
        private sealed class PrinterSelectionHandler {
            public DialogFormRef Holder;
            public ComboBox box;
            public MainForm Owner;
            /// <summary>
            /// With no printer selected, the dialog stays open with a message. Otherwise the
            /// printer's display text is stored under the printSession setting, state is refreshed
            /// and the dialog closes with OK.
            /// </summary>
            public void OnPrinterOk(object s,EventArgs e){
                if(box.SelectedItem==null)MessageBox.Show(Holder.Form,"Select a connected label printer. If none is listed, install its Windows driver.");
                else{Owner.Api.Setting("printSession",JsonHelper.D(new object[]{"printer",box.SelectedItem.ToString()}));Owner.RefreshState();Holder.Form.DialogResult=DialogResult.OK;}
            }
        }
        private sealed class CompanySwitchState {
            public string company;
            public string site;
            /// <summary>
            /// A row matches only when both its id equals site and its company_id equals company.
            /// </summary>
            public bool Matches(Dictionary<string,object> x){return JsonHelper.S(x,"id")==site&&JsonHelper.S(x,"company_id")==company;}
        }
        private sealed class CompanyStartState {
            public ComboBox sites;
            public Label details;
            public DataGridView grid;
            public Action populate;
            public Action<string> open;
            public MainForm Owner;
            /// <summary>
            /// Sets WorkingCompany from the company_id input and clears the selected asset. It then
            /// refills the site box and selects the only site when there is exactly one. Next it
            /// shows the company details, or a prompt when no company matches. Last it lists the
            /// assets for that company and the site_id input, with each row's Tag holding its asset
            /// for the click and delete handlers.
            /// </summary>
            public void LoadWorkspace(){
                Owner.WorkingCompany=Owner.Value("company_id");Owner.SelectedAsset=null;
                sites.Items.Clear();sites.Items.AddRange(JsonHelper.Rows(JsonHelper.Get(Owner.State,"sites")).Where(MatchesWorkingCompany).Select(CreateSiteChoice).Cast<object>().ToArray());
                if(sites.Items.Count==1)sites.SelectedIndex=0;
                Dictionary<string,object> company=JsonHelper.Rows(JsonHelper.Get(Owner.State,"companies")).FirstOrDefault(MatchesCompanyId);
                object info=JsonHelper.Get(company,"details");
                details.Text=company==null?"Create a company to get started.":JsonHelper.S(company,"name")+"\n"+JsonHelper.S(info,"address")+"\n"+JsonHelper.S(info,"contact")+"  "+JsonHelper.S(info,"phone")+"  "+JsonHelper.S(info,"email");
                Owner.UpdateWorkspaceHeader();
                grid.Rows.Clear();
                foreach(Dictionary<string,object> a in JsonHelper.Rows(JsonHelper.Get(Owner.State,"assets")).Where(MatchesAssetSite)){int row=grid.Rows.Add(new object[]{JsonHelper.S(a,"number"),JsonHelper.S(a,"description"),JsonHelper.S(a,"site"),JsonHelper.S(a,"date"),JsonHelper.S(a,"due"),JsonHelper.S(a,"result")});grid.Rows[row].Tag=a;}
            }
            public void OnSitesChanged(object s,EventArgs e){populate();}
            /// <summary>
            /// With no site chosen it does nothing. Otherwise it activates the company and site and
            /// refills the grid from Owner.Assets() instead of filtering State.
            /// </summary>
            public void OnSiteChanged(object s,EventArgs e){
                if(Owner.Value("site_id")=="")return;
                Owner.ActivateCompany(Owner.WorkingCompany,Owner.Value("site_id"));
                grid.Rows.Clear();
                foreach(Dictionary<string,object> a in Owner.Assets()){int row=grid.Rows.Add(new object[]{JsonHelper.S(a,"number"),JsonHelper.S(a,"description"),JsonHelper.S(a,"site"),JsonHelper.S(a,"date"),JsonHelper.S(a,"due"),JsonHelper.S(a,"result")});grid.Rows[row].Tag=a;}
                Owner.UpdateWorkspaceHeader();
            }
            /// <summary>
            /// Clicks on the header row (index -1) are ignored. The asset's own company and site
            /// are activated before navigating to Fire Safety or Testing, depending on IsFire.
            /// </summary>
            public void OnGridCellClick(object s,DataGridViewCellEventArgs e){if(e.RowIndex<0)return;Dictionary<string,object> a=JsonHelper.Obj(grid.Rows[e.RowIndex].Tag);Owner.ActivateCompany(JsonHelper.S(a,"company_id"),JsonHelper.S(a,"site_id"));Owner.SelectedAsset=a;Owner.Navigate(Owner.IsFire(a)?"Fire Safety":"Testing");}
            public void OpenDashboard(){open("Dashboard");}
            public void OpenTesting(){open("Testing");}
            public void OpenFireSafety(){open("Fire Safety");}
            public void OpenAssetRegister(){open("Asset Register");}
            /// <summary>
            /// The confirmation is always shown, because Quiet is not checked here. The archive
            /// request carries no restore key, and populate rebuilds the page afterwards.
            /// </summary>
            public void DeleteAsset(){
                if(grid.CurrentRow==null)throw new Exception("Select an asset first.");
                Dictionary<string,object> a=JsonHelper.Obj(grid.CurrentRow.Tag);
                if(MessageBox.Show(Owner,"Move "+JsonHelper.S(a,"number")+" to Deleted assets? Its history can be restored.","Delete asset",MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation)!=DialogResult.Yes)return;
                Owner.Api.Action("archiveAsset",JsonHelper.D(new object[]{"id",JsonHelper.Get(a,"id")}));Owner.RefreshState();populate();
            }
            private bool MatchesWorkingCompany(Dictionary<string,object> x){return JsonHelper.S(x,"company_id")==Owner.WorkingCompany;}
            /// <summary>
            /// Site entries read as "name / code", for example "Main Plant / MP1".
            /// </summary>
            private static Choice CreateSiteChoice(Dictionary<string,object> x){return new Choice(JsonHelper.S(x,"id"),JsonHelper.S(x,"name")+" / "+JsonHelper.S(x,"code"));}
            private bool MatchesCompanyId(Dictionary<string,object> x){return JsonHelper.S(x,"id")==Owner.WorkingCompany;}
            private bool MatchesAssetSite(Dictionary<string,object> a){return JsonHelper.S(a,"company_id")==Owner.WorkingCompany&&JsonHelper.S(a,"site_id")==Owner.Value("site_id");}
        }
        private sealed class CompanyArchiveHandler {
            public DataGridView grid;
            public MainForm Owner;
            /// <summary>
            /// Works like asset archiving: throws with no selection, sends restore=true for the
            /// row's id, then refreshes and returns to Companies.
            /// </summary>
            public void ArchiveCompany(){if(grid.CurrentRow==null)throw new Exception("Select a company first.");Owner.Api.Action("archiveCompany",JsonHelper.D(new object[]{"id",JsonHelper.Get(grid.CurrentRow.Tag,"id"),"restore",true}));Owner.RefreshState();Owner.Navigate("Companies");}
        }
        private sealed class CompanyIsolationState {
            public string first;
            /// <summary>
            /// True for every row whose company_id differs from first, including rows with no
            /// company_id when first is not empty.
            /// </summary>
            public bool IsOtherCompany(Dictionary<string,object> x){return JsonHelper.S(x,"company_id")!=first;}
        }
        private sealed class InvoiceAuditState {
            public Dictionary<string,object> invoice;
            /// <summary>
            /// quoteId is an object, so MatchesQuote converts it with Convert.ToString. A null
            /// quoteId becomes an empty string and matches only rows with an empty id.
            /// </summary>
            public object quoteId;
            /// <summary>
            /// The three invoice matchers below all compare the row id with the invoice id.
            /// </summary>
            public bool MatchesInvoice(Dictionary<string,object> i){return JsonHelper.S(i,"id")==JsonHelper.S(invoice,"id");}
            public bool MatchesInvoiceCopy(Dictionary<string,object> i){return JsonHelper.S(i,"id")==JsonHelper.S(invoice,"id");}
            public bool MatchesQuote(Dictionary<string,object> q){return JsonHelper.S(q,"id")==Convert.ToString(quoteId);}
            public bool MatchesInvoiceEntry(Dictionary<string,object> i){return JsonHelper.S(i,"id")==JsonHelper.S(invoice,"id");}
        }
        private sealed class CrmContext {
            public DataGridView grid;
            public Func<Dictionary<string,object>> selected;
            public MainForm Owner;
            /// <summary>
            /// Throws when no row is selected. The other actions get their record through the
            /// selected delegate.
            /// </summary>
            public Dictionary<string,object> GetSelectedRecord(){if(grid.CurrentRow==null)throw new Exception("Select a record.");return JsonHelper.Obj(grid.CurrentRow.Tag);}
            public void EditRecord(){Owner.EditCrmRecord(selected());}
            /// <summary>
            /// Only quote records are allowed. The file is named "Quotation-QT-" plus the record
            /// id, for example "Quotation-QT-7.pdf".
            /// </summary>
            public void DownloadQuote(){Dictionary<string,object> r=selected();if(JsonHelper.S(r,"kind")!="quote")throw new Exception("Select a quote first.");Owner.Download("/api/pdf","&kind=quote&id="+JsonHelper.S(r,"id"),"Quotation-QT-"+JsonHelper.S(r,"id")+".pdf");}
            public void EmailQuote(){Owner.EmailQuote(selected());}
            /// <summary>
            /// Shows the title, the notes, then one line per entry. Description "Cable", qty "2"
            /// and price "15" read as "Cable  x2  $15".
            /// </summary>
            public void ShowRecordDetails(){Dictionary<string,object> r=selected();MessageBox.Show(Owner,JsonHelper.S(r,"title")+"\n"+JsonHelper.S(r,"notes")+"\n"+string.Join("\n",JsonHelper.Rows(JsonHelper.Get(r,"lines")).Select(l=>JsonHelper.S(l,"description")+"  x"+JsonHelper.S(l,"qty")+"  $"+JsonHelper.S(l,"price"))),"Customer record");}
            /// <summary>
            /// Marks the record complete with no confirmation, sending the working company and file
            /// site, then reloads the Customer CRM page.
            /// </summary>
            public void CompleteRecord(){Dictionary<string,object> r=selected();Owner.Api.Action("crm",JsonHelper.D(new object[]{"company_id",Owner.WorkingCompany,"site_id",Owner.FileSite(),"id",JsonHelper.Get(r,"id"),"action","complete"}));Owner.RefreshState();Owner.CustomerCrm();}
            /// <summary>
            /// Only quotes can be converted. Without Quiet, a No answer stops it. After conversion,
            /// the view moves to Invoices.
            /// </summary>
            public void ConvertToInvoice(){
                Dictionary<string,object> r=selected();
                if(JsonHelper.S(r,"kind")!="quote")throw new Exception("Select a quote first.");
                if(!Owner.Quiet&&MessageBox.Show(Owner,"Convert this quote into a saved invoice?","Create invoice",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
                Owner.Api.Action("crm",JsonHelper.D(new object[]{"company_id",Owner.WorkingCompany,"site_id",Owner.FileSite(),"id",JsonHelper.Get(r,"id"),"action","convert"}));Owner.RefreshState();Owner.Navigate("Invoices");
            }
        }
        private sealed class ActivityAdder {
            public CrmContext RecordActions;
            public string Kind;
            /// <summary>
            /// Starts a new CRM entry of the stored Kind, passing null for the second argument.
            /// </summary>
            public void AddCrm(){RecordActions.Owner.CrmAdd(Kind,null);}
        }
        private sealed class InvoiceHeaderContext {
            public Control noteRow;
            public MainForm Owner;
            /// <summary>
            /// Flips the note row's visibility, then refits the layout to the new height.
            /// </summary>
            public void ToggleNote(){noteRow.Visible=!noteRow.Visible;Owner.FitLayout();}
        }
        private sealed class ChosenSelection {
            /// <summary>
            /// chosenCompany and chosenSite are set only when Confirm succeeds, so a cancelled
            /// picker leaves them null.
            /// </summary>
            public string chosenCompany;
            public string chosenSite;
            public MainForm Owner;
        }
        private sealed class CancelHandler {
            public ChosenSelection Selection;
            public Form form;
            /// <summary>
            /// Closing with Cancel leaves Selection untouched.
            /// </summary>
            public void Cancel(){form.DialogResult=DialogResult.Cancel;}
        }
        private sealed class CustomerChoiceHandlers {
            public CancelHandler CancelHandler;
            public ChosenSelection Selection;
            public ComboBox companies;
            public ComboBox sites;
            /// <summary>
            /// The site list is cleared first, so choosing no company leaves it empty. The filter
            /// object captures the chosen company for the Where test, and a single matching site is
            /// selected at once.
            /// </summary>
            public void OnCompanyChanged(object sender,EventArgs args){
                CustomerSiteFilter filter=new CustomerSiteFilter();filter.Picker=this;filter.Cancel=CancelHandler;filter.Selection=Selection;
                sites.Items.Clear();
                filter.Company=companies.SelectedItem as Choice;
                if(filter.Company==null)return;
                sites.Items.AddRange(JsonHelper.Rows(JsonHelper.Get(Selection.Owner.State,"sites")).Where(filter.MatchesCompany).Select(x=>new Choice(JsonHelper.S(x,"id"),JsonHelper.S(x,"name"))).Cast<object>().ToArray());
                if(sites.Items.Count==1)sites.SelectedIndex=0;
            }
            /// <summary>
            /// Both a customer and a site must be chosen. Otherwise a message shows and the dialog
            /// stays open. On success, the ids are stored before OK closes the dialog.
            /// </summary>
            public void Confirm(){
                Choice company=companies.SelectedItem as Choice;Choice site=sites.SelectedItem as Choice;
                if(company==null||site==null)MessageBox.Show(CancelHandler.form,"Choose a customer and site first.");
                else{Selection.chosenCompany=company.Id;Selection.chosenSite=site.Id;CancelHandler.form.DialogResult=DialogResult.OK;}
            }
            internal sealed class CustomerSiteFilter {
                public CustomerChoiceHandlers Picker;
                public CancelHandler Cancel;
                public ChosenSelection Selection;
                public Choice Company;
                /// <summary>
                /// Only Company is read here. Its Id must be set before the filter is used, which
                /// OnCompanyChanged ensures by returning when it is null.
                /// </summary>
                public bool MatchesCompany(Dictionary<string,object> x){return JsonHelper.S(x,"company_id")==Company.Id;}
            }
        }
        private sealed class EnquiryContext {
            public DataGridView grid;
            public Func<Dictionary<string,object>> selected;
            public MainForm Owner;
            /// <summary>
            /// Throws when no quotation row is selected. The actions use the selected delegate
            /// instead.
            /// </summary>
            public Dictionary<string,object> GetSelectedQuote(){if(grid.CurrentRow==null)throw new Exception("Select a quotation first.");return JsonHelper.Obj(grid.CurrentRow.Tag);}
            public void EditQuote(){Owner.EditCrmRecord(selected());}
            /// <summary>
            /// Every quote downloads under the same file name, "Quotation.pdf".
            /// </summary>
            public void DownloadQuote(){Dictionary<string,object> q=selected();Owner.Download("/api/pdf","&kind=quote&id="+JsonHelper.S(q,"id"),"Quotation.pdf");}
            public void EmailQuote(){Owner.EmailQuote(selected());}
            /// <summary>
            /// After confirmation, unless Quiet is set, the server's result decides where to go.
            /// WorkingCompany becomes the returned company_id. A non-empty site_id activates that
            /// site and opens Invoices, and an empty one opens the company archive page.
            /// </summary>
            public void AcceptQuote(){
                Dictionary<string,object> q=selected();
                if(!Owner.Quiet&&MessageBox.Show(Owner,"Create a customer and invoice from this accepted quotation?","Accept quotation",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
                object result=Owner.Api.Action("acceptEnquiry",JsonHelper.D(new object[]{"id",JsonHelper.Get(q,"id")}));
                Owner.WorkingCompany=JsonHelper.S(result,"company_id");Owner.SelectedAsset=null;Owner.RefreshState();
                if(JsonHelper.S(result,"site_id")!=""){Owner.ActivateCompany(Owner.WorkingCompany,JsonHelper.S(result,"site_id"));Owner.Navigate("Invoices");}
                else Owner.CompanyArchive();
            }
        }
        private sealed class QuoteEditorContext {
            public MainForm Owner;
            public bool enquiry;
            public Dictionary<string,object> existing;
            /// <summary>
            /// The company and site come from an existing quote when there is one, else from
            /// enquiry mode, else from the current workspace. A new enquiry saves company "0" and
            /// an empty site. A new workspace quote uses WorkingCompany and FileSite(). Line items
            /// come from the active grid.
            /// </summary>
            public void Save(){
                Dictionary<string,object> d=Owner.Values();
                if(existing!=null)d["id"]=JsonHelper.Get(existing,"id");
                d["kind"]="quote";
                d["company_id"]=existing!=null?JsonHelper.S(existing,"company_id"):enquiry?"0":Owner.WorkingCompany;
                d["site_id"]=existing!=null?JsonHelper.S(existing,"site_id"):enquiry?"":Owner.FileSite();
                d["enquiry"]=enquiry;d["lines"]=Owner.GridValues(Owner.ActiveGrid);
                Owner.Api.Action("crm",d);Owner.Done("Quote saved.");
                if(enquiry)Owner.Enquiries();else Owner.CustomerCrm();
            }
            /// <summary>
            /// Returns to the same list that Save would show afterwards.
            /// </summary>
            public void OnCancel(){if(enquiry)Owner.Enquiries();else Owner.CustomerCrm();}
        }
        private sealed class NavigateCurrent {
            public string[] current;
            public MainForm Owner;
            /// <summary>
            /// Navigates to the second entry, so current must hold at least two items.
            /// </summary>
            public void NavigateToCurrent(){Owner.Navigate(current[1]);}
        }
        private sealed class PageNavigator {
            public string page;
            public MainForm Owner;
            /// <summary>
            /// Customer CRM is opened directly, with Page and the header set by hand. Every other
            /// page goes through Navigate.
            /// </summary>
            public void Open(){if(page=="Customer CRM"){Owner.CustomerCrm();Owner.Page="Customer CRM";Owner.UpdateWorkspaceHeader();}else Owner.Navigate(page);}
        }
        private sealed class ArchiveContext {
            public DataGridView grid;
            public MainForm Owner;
            /// <summary>
            /// Does nothing when no row is selected. Rows with a number download as an invoice PDF
            /// named after that number, and other rows show their title and notes.
            /// </summary>
            public void ViewSelected(){
                if(grid.CurrentRow==null)return;
                Dictionary<string,object> r=JsonHelper.Obj(grid.CurrentRow.Tag);
                if(JsonHelper.S(r,"number")!="")Owner.Download("/api/pdf","&kind=invoice&id="+JsonHelper.S(r,"id"),JsonHelper.S(r,"number")+".pdf");
                else MessageBox.Show(Owner,JsonHelper.S(r,"title")+"\n"+JsonHelper.S(r,"notes"),"Archived company record");
            }
        }
        private sealed class CompanyToolsState {
            public bool expanded;
            public MainForm Owner;
            public FlowLayoutPanel manage;
            public FlowLayoutPanel deletion;
            /// <summary>
            /// Each click flips expanded, and both panels follow it before the layout is refitted.
            /// </summary>
            public void OnToggle(object sender,EventArgs args){expanded=!expanded;manage.Visible=expanded;deletion.Visible=expanded;Owner.FitLayout();}
        }
        private sealed partial class AssetView {
            /// <summary>
            /// These fields hold the asset list's filter controls, grid, detail and history tabs,
            /// paging buttons and the delegates that fill, show and edit it.
            /// </summary>
            public TextBox search;
            public ComboBox status;
            public ComboBox category;
            public Label count;
            public DataGridView grid;
            public SplitContainer panel;
            public TabControl tabs;
            public TextBox details;
            public TextBox history;
            public TabPage historyTab;
            public int historyVersion;
            public Dictionary<string,string> historyCache;
            public Action show;
            public int pageIndex;
            public bool filling;
            public Button previous;
            public Button next;
            public List<Dictionary<string,object>> source;
            public Dictionary<string,string> searchIndex;
            public Action fill;
            public Timer searchDelay;
            public Func<Dictionary<string,object>> current;
            public Action edit;
            public MainForm Owner;
            public bool due;
            /// <summary>
            /// Forwards the event to the show delegate, which must be assigned before the event
            /// fires.
            /// </summary>
            public void OnShow(object sender,EventArgs args){show();}
        }
    }
}
