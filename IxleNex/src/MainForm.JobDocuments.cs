/*
 * Builds the job-document and fire-service screens of the main form, and the dialogs and print and
 * email steps they call. SessionSetup stores the working company, site, printer and tag size as
 * settings, and DirectPrint later reads that printer back to print the saved asset's tag. Jobs
 * lists the jobs on file. JobForm edits or creates a job's safety analysis and completion
 * declaration, saves it through the API, or approves it after CheckCertificateFields passes.
 * JobEmail bundles the job's PDFs into an unsent .eml file. SimpleFire lays out the quick
 * fire-equipment test form. Much of the work goes through the shared State, Inputs, DraftKey and
 * SelectedAsset members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxleNex {
    public partial class MainForm : Form {
        /// <summary>
        /// Shows a modal setup dialog and, on OK, replaces the workspace, print-session and (only
        /// when a real printer is picked) tag-design settings, then reloads State. The current
        /// draft is saved before SelectedAsset and DraftKey are reset, so work in progress is kept
        /// under its old key.
        /// </summary>
        void SessionSetup() {
            using (var form = new Form { Text="ObroFen — session setup", Width=760, Height=470, StartPosition=FormStartPosition.CenterParent, Font=this.Font, Icon = this.Icon }) {
                var panel = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, Padding=new Padding(22), WrapContents=false };
                form.Controls.Add(panel);
                panel.Controls.Add(new Label { Text="Choose once. Ctrl+P will print the saved asset's tag directly.", AutoSize=true, Font=new Font(this.Font, FontStyle.Bold) });
                panel.Controls.Add(new Label { Text="Company", AutoSize=true });
                var company = new ComboBox { Width=650, DropDownStyle=ComboBoxStyle.DropDownList };
                company.Items.AddRange(CompanyChoices().Cast<object>().ToArray());
                panel.Controls.Add(company);
                panel.Controls.Add(new Label { Text="Site", AutoSize=true });
                var site = new ComboBox { Width=650, DropDownStyle=ComboBoxStyle.DropDownList };
                panel.Controls.Add(site);
                // Choosing a company refills the site list with that company's active sites and
                // preselects the first, or leaves no selection when the company has none.
                company.SelectedIndexChanged += (s,e) => {
                    var c = company.SelectedItem as Choice;
                    site.Items.Clear();
                    site.Items.AddRange(JsonHelper.Rows(JsonHelper.Get(State,"sites")).Where(r=>c!=null && JsonHelper.S(r,"company_id")==c.Id && Active(r)).Select(r=>new Choice(JsonHelper.S(r,"id"),JsonHelper.S(r,"name"))).Cast<object>().ToArray());
                    site.SelectedIndex = site.Items.Count>0?0:-1;
                };
                // The previous workspace is kept so its location, profile and type carry over into
                // the new workspace setting.
                var p = JsonHelper.Obj(JsonHelper.Get(State,"workspace"));
                panel.Controls.Add(new Label { Text="Printer — installed Windows drivers", AutoSize=true });
                var printer = new ComboBox { Width=650, DropDownStyle=ComboBoxStyle.DropDownList };
                // Item 0 is the no-printer choice, so installed printers start at index 1; later
                // checks use SelectedIndex > 0 to mean "a real printer".
                printer.Items.Add("No printer / work offline without printing");
                printer.Items.AddRange(TagDesigner.PhysicalPrinters().Cast<object>().ToArray());
                printer.SelectedIndex = -1;
                panel.Controls.Add(printer);
                var design = JsonHelper.Obj(JsonHelper.Get(State,"tagDesign"));
                // A stored design without an "elements" key is replaced by the designer defaults
                // before the new size and copies are written into it.
                if (!design.ContainsKey("elements")) design = TagDesigner.Defaults();
                var size = new FlowLayoutPanel { Width=650, Height=65 };
                panel.Controls.Add(size);
                var width = new TextBox { Width=75 }; var height=new TextBox{Width=75}; var copies=new TextBox{Width=60};
                size.Controls.Add(new Label { Text="Width mm", AutoSize=true }); size.Controls.Add(width);
                size.Controls.Add(new Label { Text="Height mm", AutoSize=true }); size.Controls.Add(height);
                size.Controls.Add(new Label { Text="Copies", AutoSize=true }); size.Controls.Add(copies);
                panel.Controls.Add(new Label { Text="Headings, fonts, logo and layout: use Tag Designer. Calibrate your printer once before live labels.", Width=650, Height=40 });
                // Filled only by the TryParse calls in the Start handler. The size boxes start
                // empty, so choosing a printer forces the user to type a size before the dialog
                // closes.
                decimal w = 50, h = 30; int count = 1;
                var start = new Button { Text="Start session", Width=160, Height=38 };
                start.Click += (s,e) => {
                    // Size and copies are checked only for a real printer; with no printer chosen
                    // (index 0 or -1) the dialog closes without them. For example, 24 × 30 mm or 0
                    // copies is refused, while 25 × 15 mm with 1 copy passes.
                    if (printer.SelectedIndex>0 && (!decimal.TryParse(width.Text,out w) || w<25 || !decimal.TryParse(height.Text,out h) || h<15 || !int.TryParse(copies.Text,out count) || count<1 || count>50)) { MessageBox.Show("Use label size from 25 × 15 mm and 1–50 copies.","Check printer setup"); return; }
                    form.DialogResult = DialogResult.OK; form.Close();
                };
                panel.Controls.Add(start);
                form.AcceptButton = start;
                if (form.ShowDialog(this) != DialogResult.OK) return;
                // Thrown after the dialog closes but before any setting is written, so a missing
                // company or site changes nothing.
                if (company.SelectedItem == null || site.SelectedItem == null) throw new Exception("Select a company and site.");
                SaveDraft();
                SelectedAsset = null;
                DraftKey = "";
                WorkingCompany = ((Choice)company.SelectedItem).Id;
                Api.Setting("workspace", JsonHelper.D(new object[] {"company_id",((Choice)company.SelectedItem).Id,"site_id",((Choice)site.SelectedItem).Id,"location",JsonHelper.S(p,"location"),"profile",JsonHelper.S(p,"profile"),"type",JsonHelper.S(p,"type")}));
                // Index 0 or no selection stores an empty printer name, which DirectPrint treats
                // as "not a physical printer".
                Api.Setting("printSession", JsonHelper.D(new object[] {"printer", printer.SelectedIndex<=0 ? "" : printer.SelectedItem.ToString()}));
                if (printer.SelectedIndex > 0) {
                    design["width"] = w; design["height"] = h; design["copies"] = count;
                    Api.Setting("tagDesign", design);
                }
                RefreshState();
                Status.Text = "Session ready — Ctrl+P prints the current saved asset tag";
            }
        }

        /// <summary>
        /// Prints the tag of the saved SelectedAsset straight to the session printer.
        /// PrintSubmitted is cleared first and set only after PrintDirect returns, so any thrown
        /// check or print error leaves it false.
        /// </summary>
        void DirectPrint() {
            PrintSubmitted = false;
            if (SelectedAsset == null) throw new Exception("Save or recall an asset before printing its tag.");
            // Read as Modified || (DraftKey != "" && a stored draft exists): unsaved edits, or a
            // draft still held under the current key, both block printing.
            if (Modified || DraftKey != "" && JsonHelper.Get(JsonHelper.Get(State, "drafts"), DraftKey) != null) throw new Exception("Save the current test first so the tag contains the saved result and dates.");
            var printer = JsonHelper.S(JsonHelper.Get(State,"printSession"),"printer");
            // With no usable printer stored, the chooser runs and the setting is read again; an
            // empty name afterwards means the user chose none, and the method returns without
            // printing or throwing.
            if (!TagDesigner.IsPhysicalPrinter(printer)) { ChooseTagPrinter(); printer = JsonHelper.S(JsonHelper.Get(State,"printSession"),"printer"); if (printer=="") return; }
            // Checked again after the printer chooser returns, since the tag below is built from
            // SelectedAsset.
            if (SelectedAsset == null) throw new Exception("Recall the asset to print after changing sessions.");
            using (var d = new TagDesigner(this, SelectedAsset, true)) d.PrintDirect(printer);
            PrintSubmitted = true;
            Status.Text = JsonHelper.S(SelectedAsset, "number") + " tag sent to " + printer;
        }

        /// <summary>
        /// Lists the jobs that pass InFile and adds the job actions. Each grid row's Tag holds its
        /// job dictionary, and current returns the selected row's dictionary, or null when nothing
        /// is selected.
        /// </summary>
        void Jobs() {
            Note("Prepare the JSA before work, then review completed results and approve your own completion/compliance declaration. Draft certificates are clearly marked. Issued documents are immutable.");
            var grid = Grid(new[]{"Job","Company","Site","Date","Status"}, false, 480);
            foreach (var j in JsonHelper.Rows(JsonHelper.Get(State,"jobs")).Where(x=>InFile(x))) {
                var d = JsonHelper.Get(j,"details"); var i=grid.Rows.Add(JsonHelper.S(j,"number"),JsonHelper.S(JsonHelper.Get(d,"company"),"name"),JsonHelper.S(JsonHelper.Get(d,"site"),"name"),JsonHelper.S(j,"date"),JsonHelper.S(j,"status")); grid.Rows[i].Tag=j;
            }
            Func<Dictionary<string, object>> current = () => grid.SelectedRows.Count>0 ? grid.SelectedRows[0].Tag as Dictionary<string, object> : null;
            // Revisions are refused for drafts; otherwise the job is copied into a new draft.
            Actions.Controls.Add(Button("Create revised draft", () => { var j=current(); if (j==null) throw new Exception("Select a job."); if(JsonHelper.S(j,"status")=="draft") throw new Exception("Edit the existing draft instead."); new JobActions{grid=grid,current=current,Owner=this}.CreateRevision(); }));
            // Opens an empty job form with the electrical starter template.
            Actions.Controls.Add(Button("New job / JSA", () => JobForm(null, "electrical")));
            // Only jobs whose status is exactly "draft" are editable here; other statuses must go
            // through a revision.
            Actions.Controls.Add(Button("Edit draft", () => { var j=current(); if(j==null) throw new Exception("Select a job."); if(JsonHelper.S(j,"status")!="draft") throw new Exception("Only draft certificates can be edited. Create a revised draft if the completion facts changed."); JobForm(j); }));
            Actions.Controls.Add(Button("Invoice completed work", () => {
                var j=current(); if (j==null) throw new Exception("Select a job.");
                bool verified=false;
                // Passes only if the selected job is on file, approved and has its document date
                // inside its own service period. DateTime.Parse throws on a missing or malformed
                // date. Because && short-circuits, only the selected job, once approved, gets parsed.
                foreach (var r in JsonHelper.Rows(JsonHelper.Get(State,"jobs"))) verified = verified || InFile(r) && JsonHelper.S(r,"id")==JsonHelper.S(j,"id") && JsonHelper.S(r,"status")=="approved" && JsonHelper.S(r,"company_id")==JsonHelper.S(j,"company_id") && JsonHelper.S(r,"site_id")==JsonHelper.S(j,"site_id")
                    && DateTime.Parse(JsonHelper.S(r,"date"))>=DateTime.Parse(JsonHelper.S(JsonHelper.Get(r,"details"),"from")) && DateTime.Parse(JsonHelper.S(r,"date"))<=DateTime.Parse(JsonHelper.S(JsonHelper.Get(r,"details"),"to"));
                // Reached when no row matched, including when the job is not approved or its
                // document date falls outside its from/to period.
                if (!verified) throw new Exception("Approve this job completion before invoicing.");
                // invoiceTarget passes the company, site, document kind and service period to the
                // Invoices view that Navigate opens.
                invoiceTarget=new Dictionary<string,string>{{"company_id",JsonHelper.S(j,"company_id")},{"site_id",JsonHelper.S(j,"site_id")},{"document_kind","service report"},{"date_from",JsonHelper.S(JsonHelper.Get(j,"details"),"from")},{"date_to",JsonHelper.S(JsonHelper.Get(j,"details"),"to")}}; Navigate("Invoices");
            }));
            // Opens Invoices filtered only by keyword, not by the selected job.
            Actions.Controls.Add(Button("Job invoices", () => { invoiceTarget=new Dictionary<string,string>{{"keyword","Service report"}}; Navigate("Invoices"); }));
            // With no selected job the PDF buttons do nothing, without an error.
            Actions.Controls.Add(Button("JSA PDF", () => { var j=current(); if (j!=null) SavePdf("/api/pdf","&kind=jsa&id="+JsonHelper.S(j,"id"),"jsa"); }));
            Actions.Controls.Add(Button("Certificate PDF", () => { var j=current(); if (j!=null) SavePdf("/api/pdf","&kind=certificate&id="+JsonHelper.S(j,"id"),"certificate"); }));
            Actions.Controls.Add(Button("Prepare email package", () => { var j=current(); if (j!=null) JobEmail(j); }));
        }
        /// <summary>
        /// Builds the job editor for an existing job, or a new one when job is null, using the
        /// given template kind. The form is filled from the stored draft's "extra" data when
        /// present, otherwise from the job details or a freshly requested template. The save lambda
        /// validates everything, posts to the save or approve endpoint, then clears the draft and
        /// returns to the job list.
        /// </summary>
        void JobForm(Dictionary<string, object> job, string template = "electrical") {
            // Saves the previous view's draft before ClearView removes its controls.
            SaveDraft(); ClearView(); Title.Text = job == null ? "Job safety & completion documents" : JsonHelper.S(job,"number") + " — review and complete";
            // New jobs get a fresh draft scope, and existing jobs are keyed by id, so reopening
            // the same job restores its draft.
            DraftKey = "native-job:" + (job == null ? NewDraftScope() : JsonHelper.S(job,"id"));
            object d = job == null ? Api.Action("jobTemplate", JsonHelper.D(new object[] {"kind", template})) : JsonHelper.Get(job,"details");
            var old = JsonHelper.Get(JsonHelper.Get(State,"drafts"), DraftKey);
            // A stored draft's "extra" object wins over both the job details and the template.
            if (JsonHelper.Get(old,"extra") != null) d = JsonHelper.Get(old,"extra");
            ExtraDraft = d;
            var workspace = JsonHelper.Get(State,"workspace");
            var cid = job == null ? JsonHelper.S(workspace,"company_id") : JsonHelper.S(job,"company_id");
            var sid = job == null ? JsonHelper.S(workspace,"site_id") : JsonHelper.S(job,"site_id");
            if (job == null) {
                var templates = Row();
                // Clears the current draft before rebuilding with the other template, so the old
                // draft does not refill the new form.
                templates.Controls.Add(Button("Test & Tag template", () => { ClearDraft(); JobForm(null, "electrical"); }));
                templates.Controls.Add(Button("Fire Safety template", () => { ClearDraft(); JobForm(null, "fire"); }));
            }
            Note("Starter template filled in. Review the scope and controls; enter site emergency details, risk ratings and applicable references before approval.");
            // The company list holds only the working company, so a job form never offers other
            // companies.
            var companies = CompanyChoices().Where(c=>c.Id==WorkingCompany).ToArray();
            var company = Select("company_id","Company *",companies,cid);
            var site = Select("site_id","Site *",JsonHelper.Rows(JsonHelper.Get(State,"sites")).Where(s=>JsonHelper.S(s,"company_id")==cid).Select(s=>new Choice(JsonHelper.S(s,"id"),JsonHelper.S(s,"name"))),sid);
            // Refills the site dropdown with the selected company's sites and preselects the
            // first; an empty selection leaves the list empty.
            company.SelectedIndexChanged += (s,e) => {
                var selected = company.SelectedItem as Choice;
                var sel = Inputs["site_id"] as ComboBox;
                sel.Items.Clear(); sel.Items.AddRange(selected == null ? new object[0] : JsonHelper.Rows(JsonHelper.Get(State,"sites")).Where(r=>JsonHelper.S(r,"company_id")==selected.Id).Select(r=>new Choice(JsonHelper.S(r,"id"),JsonHelper.S(r,"name"))).Cast<object>().ToArray());
                sel.SelectedIndex = sel.Items.Count > 0 ? 0 : -1;
            };
            // Each of the three date fields falls back to Today() when the source has no value.
            foreach (var f in new[]{new[]{"date","Job document date"},new[]{"from","Service period from"},new[]{"to","Service period to"}}) Field(f[0],f[1],JsonHelper.S(d,f[0])==""?Today():JsonHelper.S(d,f[0]));
            Field("scope","Exact work scope *",JsonHelper.S(d,"scope"),true); Field("workers","Workers / supervisor",JsonHelper.S(d,"workers")); Field("ppe","PPE / permits / isolations",JsonHelper.S(d,"ppe"),true); Field("emergency","Emergency arrangements *",JsonHelper.S(d,"emergency"),true);
            Heading("Job Safety Analysis — job-specific hazards and controls");
            // The column order here fixes the cell indexes 0–4 that save reads back as task,
            // hazard, initial, controls and residual.
            ActiveGrid = Grid(new[]{"task","hazard","initial","controls","residual"},true,280);
            foreach (var h in JsonHelper.Rows(JsonHelper.Get(d,"hazards"))) ActiveGrid.Rows.Add(JsonHelper.S(h,"task"),JsonHelper.S(h,"hazard"),JsonHelper.S(h,"initial"),JsonHelper.S(h,"controls"),JsonHelper.S(h,"residual"));
            Heading("Completion / compliance declaration");
            Note("The certificate includes the latest saved results for this site within the service period. Approval is blocked if there are no results or any included result is FAIL. This does not replace prescribed statutory forms.");
            Field("approver","Responsible person",JsonHelper.S(d,"approver"));
            Field("qualification","Qualification / licence / authority",JsonHelper.S(d,"qualification"));
            Field("references","Applicable requirements / standards",JsonHelper.S(d,"references"),true);
            Field("exclusions","Exclusions / limitations",JsonHelper.S(d,"exclusions"),true);
            Field("declaration","Declaration — review / edit",JsonHelper.S(d,"declaration"),true);
            // The review selector appears only for template-based data (non-empty
            // templateVersion). A stored "True", in any letter case, shows as reviewed.
            if (JsonHelper.S(d,"templateVersion") != "") Select("templateReviewed","Template review",new[]{"Review pending","Reviewed for this job"},JsonHelper.S(d,"templateReviewed").Equals("True", StringComparison.OrdinalIgnoreCase) ? "Reviewed for this job" : "Review pending");
            // Shared by both buttons; approve selects the approval endpoint and adds a
            // confirmation prompt. Validation errors are gathered and thrown as one message, so
            // nothing is posted until every check passes.
            Action<bool> save = approve => {
                var errors = new List<string>();
                // Records the label of any blank field; the returned trimmed value is not used by
                // the callers below.
                Func<string,string,string> need = (key,label) => { if (string.IsNullOrWhiteSpace(Value(key))) errors.Add(label); return Value(key).Trim(); };
                need("company_id","Select a modelled company"); need("site_id","Select a modelled site"); need("emergency","Emergency arrangements");
                need("approver","Responsible person"); need("qualification","Qualification / licence / authority"); need("references","Applicable requirements / standards"); need("declaration","Completion declaration");
                // A value that still starts with the template's placeholder text counts as
                // unfilled even though it is not blank.
                if (!string.IsNullOrWhiteSpace(Value("emergency")) && Value("emergency").StartsWith("Confirm site contact", StringComparison.OrdinalIgnoreCase)) errors.Add("Replace the emergency template with the site's actual contact/location");
                if (!string.IsNullOrWhiteSpace(Value("references")) && Value("references").StartsWith("Enter the applicable", StringComparison.OrdinalIgnoreCase)) errors.Add("Replace the requirement template with the actual standard/procedure");
                // One blank cell in any non-new row adds a single error and stops the scan, so the
                // message lists this problem once however many rows are incomplete.
                foreach (var row in ActiveGrid.Rows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow)) if (Enumerable.Range(0,5).Any(i=>string.IsNullOrWhiteSpace(Cell(row,i)))) { errors.Add("Complete all five columns in every hazard row, or delete the unused row"); break; }
                if (errors.Count > 0) throw new Exception("Complete before JSA/approval:\n• " + string.Join("\n• ", errors));
                // Answering No returns without saving and without an error.
                if (approve && MessageBox.Show(this, "Approve this completion/compliance document? Draft/test evidence is not released as an issued final certificate.","Approve document", MessageBoxButtons.YesNo, MessageBoxIcon.Question)!=DialogResult.Yes) return;
                string companyId = JsonHelper.S(JsonHelper.Get(JsonHelper.Get(State,"workspace"),"sites"),"company_id"), siteId = JsonHelper.S(JsonHelper.Get(JsonHelper.Get(State,"workspace"),"sites"),"site_id");
                // When the chosen site is found, both ids come from that site row, so the company
                // id always matches the site's owner and not the company dropdown.
                foreach (var s in JsonHelper.Rows(JsonHelper.Get(State,"sites"))) if (JsonHelper.S(s,"id")==Value("site_id")) { companyId=JsonHelper.S(s,"company_id"); siteId=JsonHelper.S(s,"id"); }
                var hazards = ActiveGrid.Rows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow).Select(r=>JsonHelper.D(new object[] {"task",Cell(r,0),"hazard",Cell(r,1),"initial",Cell(r,2),"controls",Cell(r,3),"residual",Cell(r,4)})).ToList();
                // templateReviewed is sent as a boolean that is true only when "Reviewed for this
                // job" is selected.
                Api.Action(approve ? "/api/jobapprove" : "/api/job", JsonHelper.D(new object[] {"id",JsonHelper.S(job,"id"),"company_id",companyId,"site_id",siteId,"date",Value("date"),"from",Value("from"),"to",Value("to"),"scope",Value("scope"),"workers",Value("workers"),"ppe",Value("ppe"),"details",JsonHelper.D(new object[] {"emergency",Value("emergency"),"approver",Value("approver"),"qualification",Value("qualification"),"exclusions",Value("exclusions"),"references",Value("references"),"declaration",Value("declaration")}),"hazards",hazards,"templateKind",JsonHelper.S(d,"templateKind"),"templateVersion",JsonHelper.S(d,"templateVersion"),"templateReviewed",Value("templateReviewed")=="Reviewed for this job"}));
                ClearDraft(); Modified=false; RefreshState(); Navigate("Job Completion");
            };
            // Errors from save, including the combined validation message, are shown through
            // Failure instead of escaping the click handler.
            Actions.Controls.Add(Button("Save JSA / draft", () => { try { save(false); } catch (Exception ex) { Failure(ex); } }));
            // CheckCertificateFields runs first and highlights missing fields; save runs only when
            // it returns true.
            Actions.Controls.Add(Button("Approve completion certificate", () => { if (!CheckCertificateFields()) return; try { save(true); } catch (Exception ex) { Failure(ex); } }));
            RestoreDraft(); Loading=false; FitLayout();
        }
        /// <summary>
        /// Returns true when the five certificate fields are filled with text other than the
        /// template placeholders. Otherwise it tints the failing inputs, scrolls to and focuses the
        /// first, saves the draft, and shows the list unless Quiet is set. Filled inputs are reset
        /// to white, so earlier highlights clear on a later pass.
        /// </summary>
        bool CheckCertificateFields() {
            var missing = new List<string>();
            Control first = null;
            foreach (var key in new[]{"emergency","references","approver","qualification","declaration"}) {
                var value = Value(key);
                var empty = string.IsNullOrWhiteSpace(value) || value.StartsWith("Confirm site contact", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Enter the applicable", StringComparison.OrdinalIgnoreCase);
                Inputs[key].BackColor = empty ? Color.MistyRose : Color.White;
                if (!empty) continue;
                if (first == null) first = Inputs[key];
                missing.Add(key=="emergency" ? "Site emergency contact and assembly point" : key=="references" ? "Procedure / standard used" : key=="approver" ? "Your name" : key=="qualification" ? "Your qualification / authority" : "Declaration");
            }
            if (first == null) return true;
            Body.ScrollControlIntoView(first.Parent);
            first.Focus();
            Status.Text = "Complete the highlighted fields. Your draft is kept.";
            SaveDraft();
            if (!Quiet) MessageBox.Show(this, "Before approval, complete:\n\n• " + string.Join("\n• ", missing) + "\n\nYou can save a draft at any time.", "Certificate details needed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        /// <summary>
        /// Lets the user optionally pick an invoice, downloads the JSA, certificate, service report
        /// and any invoice as PDFs, and writes them into a multipart MIME .eml file marked as
        /// unsent. Nothing is sent; a cancel in either dialog returns with no file written.
        /// </summary>
        void JobEmail(Dictionary<string, object> job) {
            // Candidate invoices are not void, belong to the job's company and site, and have a
            // date within the job's from/to period. The dates are compared as ordinal strings,
            // which matches calendar order only for fixed-width year-month-day text.
            var d=JsonHelper.Get(job,"details"); var invoices=JsonHelper.Rows(JsonHelper.Get(State,"invoices")).Where(i=>JsonHelper.S(i,"status")!="void" && JsonHelper.S(i,"company_id")==JsonHelper.S(job,"company_id") && JsonHelper.S(i,"site_id")==JsonHelper.S(job,"site_id") && string.CompareOrdinal(JsonHelper.S(i,"date"),JsonHelper.S(d,"from"))>=0 && string.CompareOrdinal(JsonHelper.S(i,"date"),JsonHelper.S(d,"to"))<=0).ToList();
            Dictionary<string,object> inv=null;
            using (var form=new Form{Text="Completion email attachments", Width=650,Height=250,StartPosition=FormStartPosition.CenterParent,Font=this.Font}) {
                var p=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),FlowDirection=FlowDirection.TopDown}; form.Controls.Add(p);
                p.Controls.Add(new Label{Text="Attach JSA, certificate and service report. Optionally add an invoice.",Width=570,Height=50});
                // The first entry carries an empty id; because the lookup below matches invoices
                // by id, choosing it normally yields no invoice.
                var c=new ComboBox{Width=550,DropDownStyle=ComboBoxStyle.DropDownList}; c.Items.Add(new Choice("","No invoice")); c.Items.AddRange(invoices.Select(i=>new Choice(JsonHelper.S(i,"id"),JsonHelper.S(i,"number"))).Cast<object>().ToArray()); c.SelectedIndex=0; p.Controls.Add(c);
                // The button's DialogResult closes the form with OK; closing any other way returns
                // before the save dialog.
                var b=new Button{Text="Prepare attachments",DialogResult=DialogResult.OK,Width=200,Height=36}; p.Controls.Add(b); if(form.ShowDialog(this)!=DialogResult.OK)return;
                inv=invoices.FirstOrDefault(i=>JsonHelper.S(i,"id")==((Choice)c.SelectedItem).Id);
            }
            using (var dialog=new SaveFileDialog { Filter="Email draft with attachments|*.eml", FileName=JsonHelper.S(job,"number")+" completion package.eml" }) {
                if (dialog.ShowDialog(this)!=DialogResult.OK) return;
                UseWaitCursor=true; Status.Text="Preparing attachments locally…";
                try {
                    var attachments=new Dictionary<string,byte[]>();
                    // Produces the keys "jsa.pdf" and "certificate.pdf"; the service report is
                    // requested by company, site, period and template kind, not by job id.
                    foreach (var kind in new[]{"jsa","certificate"}) attachments[kind+".pdf"]=Api.Download("/api/pdf","&kind="+kind+"&id="+JsonHelper.S(job,"id"));
                    attachments["Service-report.pdf"]=Api.Download("/api/pdf","&kind=report&company="+JsonHelper.S(job,"company_id")+"&site="+JsonHelper.S(job,"site_id")+"&from="+JsonHelper.S(d,"from")+"&to="+JsonHelper.S(d,"to")+"&service="+JsonHelper.S(d,"templateKind"));
                    if (inv!=null) attachments["Invoice.pdf"]=Api.Download("/api/pdf","&kind=invoice&id="+JsonHelper.S(inv,"id"));
                    // Each download must start with the PDF header bytes; one bad attachment
                    // aborts before any file is written.
                    foreach (var a in attachments) if (Encoding.ASCII.GetString(a.Value.Take(5).ToArray())!="%PDF-") throw new Exception("An attachment could not be generated.");
                    // Line breaks are removed so the address cannot split the To header or inject
                    // extra header lines.
                    var to=JsonHelper.S(JsonHelper.Get(JsonHelper.Get(d,"company"),"details"),"email").Replace("\r","").Replace("\n","");
                    // A fresh GUID boundary cannot collide with base64 attachment text, which
                    // never contains the "ObroFen" prefix plus dashes.
                    var boundary="ObroFen"+Guid.NewGuid().ToString("N");
                    var subject="Job "+JsonHelper.S(job,"number")+" documents"+(JsonHelper.S(job,"status")=="draft"?" — DRAFT":"");
                    var body=new StringBuilder();
                    // X-Unsent: 1 asks mail apps that honour it to open the file as an editable
                    // draft. The subject is a base64 UTF-8 encoded-word, so characters such as the
                    // em dash survive the ASCII file.
                    body.Append("X-Unsent: 1\r\nTo: "+to+"\r\nSubject: =?UTF-8?B?"+Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))+"?=\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\""+boundary+"\"\r\n\r\n");
                    body.Append("--"+boundary+"\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nPlease find attached the job documents. Review the document status and scope.\r\n\r\n");
                    // InsertLineBreaks wraps the base64 text at 76 characters, keeping the lines
                    // within MIME length limits.
                    foreach (var a in attachments) body.Append("--"+boundary+"\r\nContent-Type: application/pdf\r\nContent-Disposition: attachment; filename=\""+a.Key+"\"\r\nContent-Transfer-Encoding: base64\r\n\r\n"+Convert.ToBase64String(a.Value,Base64FormattingOptions.InsertLineBreaks)+"\r\n");
                    // The closing boundary with trailing dashes ends the multipart body.
                    body.Append("--"+boundary+"--\r\n");
                    File.WriteAllText(dialog.FileName,body.ToString(),Encoding.ASCII);
                    MessageBox.Show("Email draft saved with all attachments. Open in a compatible email app, review and send when online. Nothing has been sent by ObroFen.","Completion package ready",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    Status.Text="Email package saved: "+dialog.FileName;
                } finally { UseWaitCursor=false; }
            }
        }
        /// <summary>
        /// Lays out the quick fire-service form for SelectedAsset, or for a new asset when none is
        /// selected. It also wires the type-to-description, date-to-due and result-to-failure
        /// links, and adds the save, print and navigation actions.
        /// </summary>
        void SimpleFire() {
            // A selected asset that is not fire equipment is dropped, so the form opens blank
            // instead of showing another asset's data.
            if (SelectedAsset != null && !IsFire(SelectedAsset)) SelectedAsset=null;
            var a = SelectedAsset;
            var ctx = Context();
            var company = JsonHelper.Rows(JsonHelper.Get(State,"companies")).FirstOrDefault(r=>JsonHelper.S(r,"id")==JsonHelper.S(ctx,"company_id"));
            var site = JsonHelper.Rows(JsonHelper.Get(State,"sites")).FirstOrDefault(r=>JsonHelper.S(r,"id")==JsonHelper.S(ctx,"site_id"));
            Heading(JsonHelper.S(company,"name") + " / " + JsonHelper.S(site,"name"));
            var actions = Row();
            actions.Controls.Add(Button("Change company / site", () => { Navigate("Companies"); }));
            actions.Controls.Add(Button("Find asset", () => { Navigate("Asset Register"); }));
            actions.Controls.Add(Button("New asset", () => { SelectedAsset = null; Navigate("Fire Safety"); }));
            // Draft key for this form: new assets use a fresh scope and existing ones their id, in
            // the same pattern as the job form.
            DraftKey = "native-fire:" + (a == null ? NewDraftScope() : JsonHelper.S(a,"id"));
            // The equipment types are the keys of the fireConfig object, and the first one is the
            // default for a new asset.
            var types=JsonHelper.Obj(JsonHelper.Get(State,"fireConfig")).Keys.ToArray();
            Select("type","Equipment",types,a==null?types[0]:JsonHelper.S(a,"type")); Field("description","Description",a==null?types[0]:JsonHelper.S(a,"description"));
            ((ComboBox)Inputs["type"]).SelectedIndexChanged += (sender,args) => {
                // The description follows the type only while it is empty or still equals a type
                // name, so text the user typed is never overwritten.
                if (Inputs["description"].Text == "" || types.Contains(Inputs["description"].Text)) Inputs["description"].Text = Value("type");
            };
            // A new asset takes its location from the current context.
            Field("location","Location",JsonHelper.S(a ?? ctx,"location"));
            Select("result","Result *",new[]{"PASS","FAIL"},"");
            Field("date","Service date *",Today());
            Select("interval","Next visit",new []{new Choice("","Choose interval or enter date"),new Choice("3","3 months"),new Choice("6","6 months"),new Choice("12","12 months"),new Choice("24","24 months")},"");
            Field("due","Next due date *","");
            // Fills the due date only when both the interval and the service date parse, so a
            // hand-entered due date stays until one of them changes to a valid value. AddMonths
            // clamps, so 6 months from the 31st of a month lands on the 30th when the target month
            // is shorter.
            Action calculate=() => { int n; DateTime t; if(int.TryParse(Value("interval"),out n)&&DateTime.TryParse(Value("date"),out t)) Inputs["due"].Text=t.AddMonths(n).ToString("yyyy-MM-dd"); };
            ((ComboBox)Inputs["interval"]).SelectedIndexChanged += (sender,args)=>calculate();
            Inputs["date"].TextChanged += (sender,args)=>calculate();
            // The problem field is hidden by hiding its parent container, and the result handler
            // shows it only for FAIL.
            Field("failure","Problem found *","",true); Inputs["failure"].Parent.Visible=false;
            ((ComboBox)Inputs["result"]).SelectedIndexChanged += (sender,args)=>{ Inputs["failure"].Parent.Visible=Value("result")=="FAIL"; };
            Field("notes","Notes (optional)","",true);
            // The More details button flips the visibility of every control collected in the list
            // below.
            var details=Row(); var controls=new System.Collections.Generic.List<Control>(); details.Controls.Add(Button("More details", () => { foreach (var c in controls) c.Visible=!c.Visible; }));
            // Existing values come from the asset's test_details.fire object; a new asset leaves
            // these fields empty.
            var d=JsonHelper.Get(JsonHelper.Get(a,"test_details"),"fire");
            foreach (var f in new[]{new[]{"manufacturer","Manufacturer"},new[]{"model","Model / size"},new[]{"serial","Serial number"},new[]{"work","Work done"},new[]{"measurements","Measurements"},new[]{"procedureReference","Reference (optional)"}}) {
                var i=Field(f[0],f[1],JsonHelper.S(d,f[0]));
                // Manufacturer, model and serial stay visible, while the other detail fields start
                // hidden and go into the toggled list.
                if (f[0]=="manufacturer"||f[0]=="model"||f[0]=="serial") { i.Parent.Visible=true; } else { controls.Add(i.Parent); i.Parent.Visible=false; }
            }
            Actions.Controls.Add(Button("Save",()=>SaveTest(false,true)));
            // DirectPrint throws if the save left the test unsaved or the draft still stored, so a
            // failed save does not print a stale tag.
            Actions.Controls.Add(Button("Save & print tag",()=>{SaveTest(false,true);DirectPrint();}));
            Actions.Controls.Add(Button("Print tag",()=>DirectPrint()));
            Actions.Controls.Add(Button("Save & next",()=>SaveTest(true,true)));
            Actions.Controls.Add(Button("History",()=>HistoryDialog()));
            TestingWorkflowButtons();
            // Saves the draft before switching, then reopens the same page with DetailedFire set.
            Actions.Controls.Add(Button("Detailed checklist",()=>{SaveDraft(); DetailedFire=true; Navigate("Fire Safety");}));
        }
    }
}
