/*
 * Builds the company workspace page of the main form, where a company and site are chosen, and
 * provides the related company, site and asset maintenance actions, a label-printer chooser, a
 * deleted-companies view and a two-step CSV import. ActivateCompany is the single switch point: it
 * saves the current draft, checks that the site belongs to the company, clears the selected asset,
 * draft key and modified flag, writes the workspace setting and refreshes state. Most navigation
 * buttons call it before moving to another page, so each page opens for the company and site
 * chosen in the combo boxes. VerifyCompanySwitch and AuditWorkflows drive the real UI end to end
 * and throw on the first failed expectation, and the audit writes screenshots, exports and a text
 * report into an output folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace IxleNex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows a modal dialog listing the printers from TagDesigner.PhysicalPrinters; "Use
        /// printer" stores the choice as "printer" in the printSession setting, closes the dialog
        /// and refreshes. With nothing selected an empty string is stored, and closing the window
        /// any other way stores nothing.
        /// </summary>
        void ChooseTagPrinter()
        {
            using (var dialog = new Form { Text = "Choose your label printer", Width = 560, Height = 230, StartPosition = FormStartPosition.CenterParent, Font = this.Font })
            {
                var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown };
                dialog.Controls.Add(panel);
                panel.Controls.Add(new Label{ Text = "Select once. Your company and asset will stay selected.", Width = 490, Height = 40 });
                // DropDownList restricts the choice to the listed printers; items are added as
                // plain objects and turned back into a name with Convert.ToString when saved.
                var box = new ComboBox{ Width = 490, DropDownStyle = ComboBoxStyle.DropDownList }; box.Items.AddRange(TagDesigner.PhysicalPrinters().Cast<object>().ToArray()); panel.Controls.Add(box);
                var ok = new Button{ Text = "Use printer", Width = 150, Height = 38 }; ok.Click += delegate { Api.Setting("printSession", JsonHelper.D("printer", Convert.ToString(box.SelectedItem ?? ""))); dialog.Close(); RefreshState(); }; panel.Controls.Add(ok);
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Builds the draft scope for unsaved new records from the context company and site, so
        /// company 4 with site 9 gives "new-c4-s9", and empty ids give "new-c-s".
        /// </summary>
        string NewDraftScope()
        {
            var c = Context();
            return "new-c" + JsonHelper.S(c, "company_id") + "-s" + JsonHelper.S(c, "site_id");
        }
        void ActivateCompany(string company, string site)
        {
            // The draft is saved first, while DraftKey still names the old context, so unfinished
            // work is kept under the old company and site before the key is cleared below.
            SaveDraft();
            // Matching both id and company_id means a site id belonging to another company is
            // rejected, and nothing after this point changes when the check throws.
            var selectedSite = JsonHelper.Rows(JsonHelper.Get(State, "sites")).FirstOrDefault(x => JsonHelper.S(x, "id") == site && JsonHelper.S(x, "company_id") == company);
            if (selectedSite == null) throw new Exception("Choose a site belonging to this company.");
            // Clearing SelectedAsset and DraftKey keeps the next page from inheriting the previous
            // company's asset or draft; VerifyCompanySwitch checks exactly this.
            SelectedAsset = null; WorkingCompany = company; DraftKey = ""; Modified = false;
            // Each activation resets location and profile to empty and the type to "Class I",
            // whatever they were before.
            Api.Setting("workspace", JsonHelper.D("company_id", company, "site_id", site, "location", "", "profile", "", "type", "Class I"));
            RefreshState();
        }
        void CompanyStart()
        {
            Title.Text = "Customer workspace";
            Note("Select a company to see its details and assets. Then choose a site and start work.");
            var company = Row();
            // The company box starts on WorkingCompany, so returning to this page reopens the
            // active company.
            var companyBox = Select("company_id", "Company", CompanyChoices(), WorkingCompany);
            var siteBox = Select("site_id", "Site", new Choice[0], "");
            var details = new Label { Width = 950, Height = 85, ForeColor = MainForm.Ink }; Body.Controls.Add(details);
            Heading("Company asset register");
            var grid = Grid(new[]{"Asset","Description","Site","Last test","Next due","Result"},false,230); grid.Tag = "workspace-panel";
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // One weight per grid column, indexed by position, so the six weights must stay in
            // step with the six headers; the Description column (index 1) gets the larger 180
            // pixel minimum width.
            int[] weights = { 16, 28, 22, 13, 13, 8 };
            for (var i = 0; i < weights.Length; i++)
            {
                grid.Columns[i].FillWeight = weights[i];
                grid.Columns[i].MinimumWidth = i == 1 ? 180 : 100;
            }
            // Refills the site list, the details label and the asset grid from State for the
            // company now in the combo box; it runs once at build time and again on each company
            // change.
            Action populate = delegate
            {
                // The old site id is read before the list is cleared so SelectChoice can reselect
                // it when it also belongs to the newly chosen company.
                var old = JsonHelper.S(siteBox.SelectedItem, "id");
                siteBox.Items.Clear();
                // The placeholder entry has an empty id, which the site handler below treats as no
                // choice.
                siteBox.Items.Add(new Choice("", "Choose site"));
                var companyId = JsonHelper.S(companyBox.SelectedItem, "id");
                // When no company is chosen the id is empty and every site is listed.
                foreach (var s in JsonHelper.Rows(JsonHelper.Get(State, "sites"))) if (companyId == "" || JsonHelper.S(s, "company_id") == companyId) siteBox.Items.Add(new Choice(JsonHelper.S(s, "id"), JsonHelper.S(s, "name")));
                SelectChoice(siteBox, old);
                var c = JsonHelper.Rows(JsonHelper.Get(State, "companies")).FirstOrDefault(x => JsonHelper.S(x, "id") == companyId);
                var lines = new List<string>();
                if (c == null) lines.Add("Select a company to open its customer workspace.");
                else {
                    lines.Add(JsonHelper.S(c, "code") + "  " + JsonHelper.S(c, "name"));
                    lines.Add("Phone: " + Blank(c, "phone") + "      Email: " + Blank(c, "email"));
                    // The address line is left out when Blank yields the "—" placeholder, while
                    // phone and email always show, with the placeholder if empty.
                    var address = Blank(c, "address"); if (address != "—") lines.Add("Address: " + address);
                }
                details.Text = string.Join("\n", lines);
                grid.Rows.Clear();
                foreach (var a in Assets())
                {
                    // Last test, next due and result come from Api.Calc for each asset; an empty
                    // visible line is shown as "—", and the asset dictionary is kept in the row
                    // Tag.
                    var vals = Api.Calc(a); var line = VisibleLine(a);
                    var row = grid.Rows[grid.Rows.Add(line == "" ? "—" : line, JsonHelper.S(a,"description"), Blank(a,"site_location"), Ddmm(JsonHelper.S(vals,"last")), Ddmm(JsonHelper.S(vals,"due")), JsonHelper.S(vals,"result"))];
                    row.Tag = a;
                }
            };
            companyBox.SelectedIndexChanged += delegate { populate(); };
            // The site handler is attached only after the first populate, so filling the list does
            // not activate a site. It then acts only when the chosen id differs from the current
            // context site, so picking the already active site or the empty "Choose site" entry does
            // nothing.
            populate(); siteBox.SelectedIndexChanged += delegate { if (JsonHelper.S(siteBox.SelectedItem, "id") != "" && JsonHelper.S(siteBox.SelectedItem, "id") != JsonHelper.S(Context(), "site_id")) ActivateCompany(JsonHelper.S(companyBox.SelectedItem, "id"), JsonHelper.S(siteBox.SelectedItem, "id")); };
            // If populate left a site selected, for example a remembered one, the workspace is
            // activated at once for WorkingCompany and that site.
            if (Value("site_id") != "") ActivateCompany(WorkingCompany, Value("site_id"));
            // Activates the company and site in the combo boxes and then opens the target page;
            // ActivateCompany throws when no valid site is chosen, so these buttons need a site.
            Action<string> open = delegate(string target)
            {
                ActivateCompany(Value("company_id"), Value("site_id"));
                Navigate(target);
            };
            // A double-click on any row opens Testing for the current combo selection; the clicked
            // row itself is not passed on.
            grid.CellDoubleClick += delegate { open("Testing"); };
            company.Controls.Add(Button("Customer CRM", CustomerCrm));
            company.Controls.Add(Button("New company", delegate { CompanyDialog(null); }));
            // Looks up the company by the combo box value rather than WorkingCompany, and throws
            // when none is chosen.
            company.Controls.Add(Button("Edit details", delegate { var c = JsonHelper.Rows(JsonHelper.Get(State, "companies")).FirstOrDefault(x => JsonHelper.S(x, "id") == Value("company_id")); if (c == null) throw new Exception("Choose a company first."); CompanyDialog(c); }));
            company.Controls.Add(Button("Add site", delegate { SiteDialog(Value("company_id"), null); }));
            // The site must match both the chosen site id and WorkingCompany, so only a site of
            // the active company can be edited.
            company.Controls.Add(Button("Edit selected site", delegate { var s = JsonHelper.Rows(JsonHelper.Get(State, "sites")).FirstOrDefault(x => JsonHelper.S(x, "id") == Value("site_id") && JsonHelper.S(x, "company_id") == WorkingCompany); if (s == null) throw new Exception("Choose a site first."); SiteDialog(WorkingCompany, s); }));
            // Activating first makes the new invoice belong to the company and site chosen on this
            // page.
            Actions.Controls.Add(Button("New invoice", delegate { ActivateCompany(Value("company_id"), Value("site_id")); NewInvoice(); }));
            Actions.Controls.Add(Button("Customer CRM", delegate { ActivateCompany(Value("company_id"), Value("site_id")); CustomerCrm(); }));
            Actions.Controls.Add(Button("Open site file", delegate { ActivateCompany(Value("company_id"), Value("site_id")); Navigate("Dashboard"); }));
            Actions.Controls.Add(Button("Start testing →", delegate { open("Testing"); }));
            Actions.Controls.Add(Button("Fire Safety →", delegate { open("Fire Safety"); }));
            Actions.Controls.Add(Button("Open register →", delegate { open("Asset Register"); }));
            company.Controls.Add(Button("Import CSV", ImportCompanyCsv));
            company.Controls.Add(Button("Restore backup", RestoreBackup));
            var companyMaintenance = Row();
            // Moves the maintenance row to the grid's index in Body, so it comes just before the
            // grid in layout order.
            Body.Controls.SetChildIndex(companyMaintenance, Body.Controls.GetChildIndex(grid));
            companyMaintenance.Controls.Add(Button("Delete company", delegate
            {
                // After confirmation the company is archived through archiveCompany, and the
                // working company, selected asset, draft key and modified flag are all cleared
                // before returning to Companies.
                var companyId = Value("company_id"); if (companyId == "") throw new Exception("Choose a company first.");
                if (MessageBox.Show(this, "Move " + companyBox.Text + " and its records to Deleted companies? You can restore them later.", "Delete company", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                Api.Action("archiveCompany", JsonHelper.D("id", companyId)); WorkingCompany = ""; SelectedAsset = null; DraftKey = ""; Modified = false; RefreshState(); Navigate("Companies");
            }));
            companyMaintenance.Controls.Add(Button("Deleted companies", DeletedCompanies));
            // Deletes the selected asset through Api.Del using its id, after confirmation, and
            // clears the selection so no removed asset stays selected.
            companyMaintenance.Controls.Add(Button("Delete selected asset", delegate { if (SelectedAsset == null) throw new Exception("Choose an asset first."); if (MessageBox.Show(this, "This asset can be restored later from Recycle Bin.", "Delete asset", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return; Api.Del(Id(SelectedAsset)); SelectedAsset = null; Modified=false;RefreshState(); }));
            companyMaintenance.Controls.Add(Button("Deleted assets", DeletedAssets));
            GroupCompanyTools(company, companyMaintenance);
        }
        void DeletedCompanies()
        {
            // Saves the current draft before ClearView replaces the page, then lists
            // archivedCompanies with each row dictionary kept in the row Tag.
            SaveDraft(); ClearView(); Title.Text = "Deleted companies";
            var grid = Grid(new[]{"Company"},false,350);
            foreach (var row in JsonHelper.Rows(JsonHelper.Get(State, "archivedCompanies"))) { var n=grid.Rows.Add(JsonHelper.S(row,"name")); grid.Rows[n].Tag=row; }
            // The Tag cast relies on the rows filled above; only the first selected row is
            // restored through reactivateCompany, and the draft key is cleared before returning to
            // Companies.
            Actions.Controls.Add(Button("Restore company", delegate { if (grid.SelectedRows.Count==0) throw new Exception("Choose one deleted company."); Api.Action("reactivateCompany", JsonHelper.D("id", Id((Dictionary<string,object>)grid.SelectedRows[0].Tag))); DraftKey=""; Modified=false; RefreshState(); Navigate("Companies"); }));
            Actions.Controls.Add(Button("Back", delegate { Navigate("Companies"); }));
            Loading=false;
        }
        void ImportCompanyCsv()
        {
            using (var open = new OpenFileDialog { Title = "Import one company's assets", Filter = "Company asset CSV|*.csv" })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                // The first importCsv call has preview set to true and is used to report company,
                // new asset, service record and skipped counts before anything is committed.
                var csv=File.ReadAllText(open.FileName); var request=JsonHelper.D("csv",csv,"preview",true); var result=Api.Action("importCsv",request);
                var message="Company: "+JsonHelper.S(result,"company")+"\nNew assets: "+JsonHelper.S(result,"assets")+"\nService records: "+JsonHelper.S(result,"records")+"\nAlready present: "+JsonHelper.S(result,"skipped")+"\n\nImport these records?";
                if (MessageBox.Show(this,message,"CSV checked — ready to import",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes) return;
                // The same request dictionary is sent again with preview false; afterwards the
                // imported company becomes the working company, but no site is chosen, hence the
                // status text.
                request["preview"]=false; var imported=Api.Action("importCsv",request); SaveDraft(); DraftKey=""; SelectedAsset=null; WorkingCompany=JsonHelper.S(imported,"company_id"); RefreshState(); Navigate("Companies"); Status.Text="CSV imported — select a site to begin";
            }
        }
        /// <summary>
        /// Creates a second company and site, leaves an unfinished draft and a selected asset in
        /// the first company, switches to the second, and checks that nothing carried over; it then
        /// saves one asset there and switches back to confirm the first draft is recovered. Each
        /// failed check throws.
        /// </summary>
        internal void VerifyCompanySwitch()
        {
            var c = Context(); var first = JsonHelper.S(c, "company_id"); var firstSite = JsonHelper.S(c, "site_id");
            // Ticks keep the name unique, and the code is "Q" followed by the tick digits from the
            // ninth character onward.
            var second = Convert.ToString(Api.Action("company", JsonHelper.D("name", "Switch QA " + DateTime.Now.Ticks, "code", "Q" + DateTime.Now.Ticks.ToString().Substring(8))));
            var secondSite = Convert.ToString(Api.Action("site", JsonHelper.D("company_id", second, "name", "Second site")));
            RefreshState(); ActivateCompany(first, firstSite); Navigate("Testing");
            Inputs["description"].Text = "First company unfinished draft"; SaveDraft();
            var key = DraftKey;
            // An asset is selected on purpose so the check after the switch can prove the
            // selection was cleared.
            SelectedAsset = Assets().First(); // Switching must not inherit this selection
            ActivateCompany(second, secondSite); Navigate("Testing");
            // Each condition is one isolation rule: no selected asset, an empty register, no
            // copied description, a different draft key, and the second company as context.
            if (SelectedAsset != null || Assets().Count != 0 || Value("description") == "First company unfinished draft" || DraftKey == key || JsonHelper.S(Context(), "company_id") != second) throw new Exception("Company isolation failed");
            Inputs["description"].Text = "Second company saved asset"; SetResult("PASS"); SaveTest(false, false);
            // The test save must attach the asset to the second company and leave exactly one
            // asset there.
            if (JsonHelper.S(SelectedAsset, "company_id") != second || Assets().Count != 1) throw new Exception("Wrong company saved");
            ActivateCompany(first, firstSite); Navigate("Testing");
            // The first company's draft must return and its register must hold only its own
            // assets.
            if (Value("description") != "First company unfinished draft" || Assets().Any(a => JsonHelper.S(a, "company_id") != first)) throw new Exception("Company draft recovery failed");
            Navigate("Companies");
        }
        /// <summary>
        /// Runs an end-to-end check of site isolation, page navigation, invoice pricing and
        /// editing, exports, jobs, quotes and backup restore, writing screenshots and files into
        /// output. Any failed expectation throws, so workflow-audit.txt is written only when every
        /// step passes.
        /// </summary>
        internal void AuditWorkflows(string output)
        {
            var result = new StringBuilder();
            foreach (var width in new[] { 1080, 1920, 1320 })
            {
                // At each of the three widths the Settings page is reopened and the navigation
                // header must stay 130 pixels tall or less.
                this.Width = width; Navigate("Settings"); Application.DoEvents();
                if (Side.Height > 130) throw new Exception("Navigation header has excess empty space");
            }
            CaptureImage(Path.Combine(output, "settings-header.png"));
            var siteOne = FileSite(); var originalCompany = WorkingCompany;
            // Saves an invoice draft for the current site so a second site of the same company can
            // be checked against it.
            Navigate("Invoices"); NewInvoice(); Inputs["notes"].Text = "Site one only"; SaveDraft(); var siteOneKey = DraftKey;
            var siteTwo = Convert.ToString(Api.Action("site", JsonHelper.D("company_id", originalCompany, "name", "Site isolation " + DateTime.Now.Ticks)));
            RefreshState(); ActivateCompany(originalCompany, siteTwo); Navigate("Invoices"); NewInvoice();
            // A new invoice on the second site must show no assets, no notes from site one, a
            // different draft key and no real lines, since the grid's new-row entry is ignored.
            if (Assets().Count != 0 || Value("notes") == "Site one only" || DraftKey == siteOneKey || ActiveGrid.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow)) throw new Exception("Site isolation failed");
            ActivateCompany(originalCompany, siteOne); Navigate("Invoices"); NewInvoice();
            if (Value("notes") != "Site one only") throw new Exception("Site draft recovery failed");
            ClearDraft(); result.AppendLine("Two sites within one company: register, invoice lines and drafts isolated");
            // The CRM and quote forms are only opened to show they build without throwing.
            CustomerCrm(); QuoteForm(); CustomerCrm();
            foreach (var page in new[] { "Companies", "Dashboard", "Asset Register", "Testing", "Fire Safety", "Due Sites", "Reports", "Invoices", "Job Completion", "Settings", "Saved Drafts" })
            {
                Navigate(page); Application.DoEvents();
                if (page == "Testing") CaptureImage(Path.Combine(output, "inspection-desk.png"));
                if (page == "Asset Register") CaptureImage(Path.Combine(output, "equipment-workspace.png"));
                result.AppendLine("Opened: "+page);
            }
            this.Width = 1320; Navigate("Testing"); Application.DoEvents();
            CaptureImage(Path.Combine(output, "inspection-desk.png"));
            Navigate("Asset Register"); Application.DoEvents();
            CaptureImage(Path.Combine(output, "equipment-workspace.png"));
            Navigate("Invoices");
            NewInvoice();
            ClearDraft();
            NewInvoice();
            // After ClearDraft a new invoice should carry one line per company asset.
            if (ActiveGrid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow) != Assets().Count) throw new Exception("Company assets did not load into invoice");
            // The checks below expect false to price every line and true to price only the
            // selected row.
            ApplyInvoicePrice(12.50m, false);
            foreach (DataGridViewRow r in ActiveGrid.Rows) if (!r.IsNewRow && Convert.ToDecimal(r.Cells["price"].Value) != 12.50m) throw new Exception("Bulk pricing failed");
            if (Assets().Count > 0) { ActiveGrid.ClearSelection(); ActiveGrid.Rows[0].Selected = true; ApplyInvoicePrice(7m, true); if (Convert.ToDecimal(ActiveGrid.Rows[0].Cells["price"].Value) != 7m) throw new Exception("Selected pricing failed"); }
            var selectedCompany = WorkingCompany;
            var companyBox = (ComboBox)Inputs["company_id"];
            var other = -1;
            // Looks for the first company other than the working one; with a single company the
            // switch test is skipped.
            for (int i = 0; i < companyBox.Items.Count; i++) if (((Choice)companyBox.Items[i]).Id != selectedCompany) { other = i; break; }
            if (other >= 0)
            {
                companyBox.SelectedIndex = other;
                if (Value("company_id") != WorkingCompany) throw new Exception("Invoice company selection failed");
                // The box is read from Inputs again so the switch back acts on whichever combo box
                // is current after the first change.
                companyBox = (ComboBox)Inputs["company_id"];
                for (int i = 0; i < companyBox.Items.Count; i++) if (((Choice)companyBox.Items[i]).Id == selectedCompany) { companyBox.SelectedIndex = i; break; }
                if (Value("company_id") != selectedCompany) throw new Exception("Invoice company draft switch failed");
            }
            var companyAssetCount = Assets().Count;
            SetFixedJobPrice("Fixed site service", 500m);
            // A fixed job price must leave exactly one line at 500 and must not change the
            // company's asset count.
            if (ActiveGrid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow) != 1 || Assets().Count != companyAssetCount || Convert.ToDecimal(ActiveGrid.Rows[0].Cells["price"].Value) != 500m) throw new Exception("Fixed price changed assets or lines incorrectly");
            result.AppendLine("Company asset invoice lines, fixed job price and bulk pricing: passed");
            Inputs["number"].Text = "QA-" + DateTime.Now.Ticks;
            Inputs["notes"].Text = "Invoice workflow audit";
            ActiveGrid.Rows.Clear(); ActiveGrid.Rows.Add("Electrical testing", 2, 19.95); ActiveGrid.Rows.Add("Fire service", 1, 30);
            SaveDraft(); NewInvoice();
            // Rows.Count here also counts any new-row entry, unlike the checks above that filter
            // IsNewRow.
            if (ActiveGrid.Rows.Count < 3) throw new Exception("Invoice draft lost line items");
            var before = JsonHelper.Rows(JsonHelper.Get(State, "invoices")).Count;
            CaptureImage(Path.Combine(output, "invoice-entry.png"));
            // The save goes through the real button, found by its full caption including the
            // shortcut text; First throws if no button has that caption.
            Actions.Controls.Cast<Control>().OfType<Button>().First(b => b.Text == "Save invoice  Ctrl+S").PerformClick();
            RefreshState(); var invoices = JsonHelper.Rows(JsonHelper.Get(State, "invoices"));
            if (invoices.Count != before + 1) throw new Exception("Invoice button did not create invoice");
            // The newest invoice is taken as the one with the highest numeric id.
            var invoice = invoices.OrderByDescending(i => JsonHelper.N(i, "id", 0d)).First();
            if (JsonHelper.N(JsonHelper.Get(invoice, "details"), "total", 0d) != 7689d) throw new Exception("Invoice calculation failed");
            var pdf = Api.Download("/api/pdf", "&kind=invoice&id=" + JsonHelper.S(invoice, "id")); CheckPdf(pdf);
            WriteExportFile(Path.Combine(output, "invoice.pdf"), pdf);
            var lockedPdf = Path.Combine(output, "locked-export.pdf");
            File.WriteAllBytes(lockedPdf, pdf);
            var lockedWasSafe = false;
            // The file is held open with FileShare.None, so WriteExportFile must fail with
            // IOException and leave the PDF bytes unchanged.
            using (var locked = new FileStream(lockedPdf, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                try { WriteExportFile(lockedPdf, new byte[] { 1, 2, 3 }); }
                catch (IOException) { lockedWasSafe = true; }
            }
            if (!lockedWasSafe || !File.ReadAllBytes(lockedPdf).SequenceEqual(pdf)) throw new Exception("Locked export was damaged");
            // Once the lock is released, replacing the file must succeed, and no ".obrofen-*.tmp"
            // file may be left in the output folder.
            WriteExportFile(lockedPdf, pdf);
            if (Directory.GetFiles(output, ".obrofen-*.tmp").Length != 0) throw new Exception("Export left temporary files");
            result.AppendLine("Atomic export: new file, replacement and locked-file preservation passed");
            File.WriteAllText(Path.Combine(output, "invoice.eml"), BuildInvoiceEmail(invoice, pdf));
            result.AppendLine("Invoice create, draft recovery, GST calculation, email attachment and PDF: passed");
            // Paid is set true and checked as "1" in the refreshed state, then set back to false.
            Api.Action("paid", JsonHelper.D("id", JsonHelper.Get(invoice,"id"), "paid", true)); RefreshState();
            if (JsonHelper.S(JsonHelper.Rows(JsonHelper.Get(State,"invoices")).First(r=>JsonHelper.S(r,"id")==JsonHelper.S(invoice,"id")), "paid") != "1") throw new Exception("Invoice paid status failed");
            Api.Action("paid", JsonHelper.D("id", JsonHelper.Get(invoice,"id"), "paid", false)); result.AppendLine("Invoice paid/unpaid: passed");
            // Reopening the same invoice must bring back the edited notes, and saving must update
            // it in place, keeping the count and number.
            InvoiceEditor(invoice); Inputs["notes"].Text = "Edited existing invoice QA"; SaveDraft();
            InvoiceEditor(invoice); if (Value("notes") != "Edited existing invoice QA") throw new Exception("Invoice edit draft not recovered");
            SaveInvoice();
            var saved = JsonHelper.Rows(JsonHelper.Get(State, "invoices")).First(r => JsonHelper.S(r, "id") == JsonHelper.S(invoice, "id"));
            if (JsonHelper.Rows(JsonHelper.Get(State, "invoices")).Count != before + 1 || JsonHelper.S(saved, "number") != JsonHelper.S(invoice, "number") || JsonHelper.S(JsonHelper.Get(saved, "details"), "notes") != "Edited existing invoice QA") throw new Exception("Invoice edit duplicated or failed");
            result.AppendLine("Invoice edit, edit-draft recovery and stable number: passed");
            NewInvoice(); ClearDraft(); NewInvoice();
            // Building an invoice from completed work must record a billingSource in ExtraDraft
            // before it is saved.
            CompletedWorkInvoice(null, true);
            if (JsonHelper.Get(ExtraDraft, "billingSource") == null) throw new Exception("Completed work source missing");
            SaveInvoice();
            result.AppendLine("Completed-work review, pricing and linked invoice save: passed");
            Navigate("Job Completion");
            // A fire-template draft is saved, the electrical form is opened, and after the button
            // save the newest job must still carry templateKind "fire".
            JobForm(null, "fire"); Inputs["scope"].Text = "Audit fire service template"; SaveDraft();
            JobForm(null, "electrical"); CaptureImage(Path.Combine(output, "job-entry.png"));
            Actions.Controls.Cast<Control>().OfType<Button>().First(b => b.Text == "Save JSA / draft").PerformClick();
            RefreshState(); var job = JsonHelper.Rows(JsonHelper.Get(State, "jobs")).OrderByDescending(j => JsonHelper.N(j, "id", 0d)).First();
            if (JsonHelper.S(JsonHelper.Get(job,"details"),"templateKind") != "fire") throw new Exception("Fire template draft reopened as electrical");
            foreach (var kind in new[] { "jsa", "certificate", "report" })
            {
                // Each job PDF kind is requested with the job id and the working company, and each
                // result must pass CheckPdf.
                var bytes = Api.Download("/api/pdf", "&kind=" + kind + "&id=" + JsonHelper.S(job, "id") + "&company=" + WorkingCompany);
                CheckPdf(bytes); File.WriteAllBytes(Path.Combine(output, kind + ".pdf"), bytes);
            }
            result.AppendLine("JSA, certificate, report PDFs: passed");
            // Creates a quote with one line of 20 at 5, GST of 10 and a validity of 30 days from
            // today, then reads it back from the crm rows by the returned id.
            var qid = Api.Action("crm", JsonHelper.D("company_id", WorkingCompany, "site_id", FileSite(), "kind", "quote", "title", "Electrical testing service", "date", Today(), "validUntil", DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), "gst", 10, "terms", "Payment within 14 days of invoice. Work dates by agreement.", "lines", new[] { JsonHelper.D("description", "Test and tag equipment", "qty", 20, "price", 5) }));
            RefreshState(); var quote = JsonHelper.Rows(JsonHelper.Get(State,"crm")).First(e=>JsonHelper.S(e,"id")==Convert.ToString(qid));
            var qpdf = Api.Download("/api/pdf", "&kind=quote&id=" + qid); CheckPdf(qpdf);
            File.WriteAllBytes(Path.Combine(output, "quotation.pdf"), qpdf);
            File.WriteAllText(Path.Combine(output, "quotation.eml"), QuoteEmailContent(quote, qpdf)); result.AppendLine("Quotation PDF and email MIME generated");
            File.WriteAllBytes(Path.Combine(output, "asset-list.xlsx"), Api.Download("/api/export", "&format=xlsx&layout=list&company="+WorkingCompany+"&site=" + FileSite()));
            File.WriteAllBytes(Path.Combine(output, "asset-register.xlsx"), Api.Download("/api/export", "&format=xlsx&company="+WorkingCompany+"&site=" + FileSite()));
            // The downloaded backup is restored from a file in output, and the invoice created
            // earlier must still be present afterwards.
            var backup = Api.Download("/api/backup", ""); var restorePath = Path.Combine(output, "audit-backup.sqlite"); File.WriteAllBytes(restorePath, backup);
            Api.Restore(restorePath); RefreshState();
            if (!JsonHelper.Rows(JsonHelper.Get(State,"invoices")).Any(r=>JsonHelper.N(r, "id", 0d)==JsonHelper.N(invoice, "id", 0d))) throw new Exception("Restored backup missing invoice");
            result.AppendLine("Database backup/restore: passed");
            File.WriteAllText(Path.Combine(output, "workflow-audit.txt"), result.ToString());
        }
        /// <summary>
        /// Accepts bytes only when there are at least 100 of them and they begin with "%PDF-"; the
        /// length test runs first, so short input throws before the header is read.
        /// </summary>
        static void CheckPdf(byte[] bytes)
        {
            if (bytes.Length < 100 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-") throw new Exception("PDF generation failed");
        }
    }
}
