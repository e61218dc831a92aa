/*
 * Builds the asset register and the billing and shell screens on the main form. AssetWorkspace
 * shows a filtered, paged grid of assets with a preview pane beside it. The pane's history text is
 * built off the UI thread and cached per asset. CompletedWorkInvoice turns tests picked in a date
 * range into invoice lines in ActiveGrid and records their ids in ExtraDraft's billingSource, and
 * later runs use that record to leave those tests out. The other methods group the company
 * buttons, list a job's invoices, start a defect quote, run a register load check and lay out the
 * top navigation bar and header.
 */
using System;

using System.Drawing;

using System.Collections.Generic;

using System.Diagnostics;

using System.IO;

using System.Linq;

using System.Threading.Tasks;

using System.Windows.Forms;



namespace IxleNex {

    public partial class MainForm : Form {

        /// <summary>
        /// Adds a row of company buttons and a toggle that shows or hides the manage and deletion
        /// panels together. Both panels start shown only when CompanyChoices yields nothing, and
        /// start hidden otherwise.
        /// </summary>
        private void GroupCompanyTools(FlowLayoutPanel manage, FlowLayoutPanel deletion) {

            var row = Row();

            // Giving the new row the manage panel's child index moves it into that slot, which
            // shifts the manage panel one place later, so the row is laid out just before it.
            Body.Controls.SetChildIndex(row, Body.Controls.GetChildIndex(manage));

            var expanded = CompanyChoices().Count() == 0;

            manage.Visible = expanded;

            deletion.Visible = expanded;

            row.Controls.Add(Button("Enquiries / quotes", Enquiries));

            row.Controls.Add(Button("Company archive", CompanyArchive));

            row.Controls.Add(Button("New company", () => CompanyDialog(null)));

            // The button's own action does nothing. The real handler is attached below because it
            // must change this button's text, and the button does not exist until this line runs.
            var toggle = Button(expanded ? "Manage / delete ▾" : "Manage / delete ▸", () => { });



            // Flips the captured flag, so each click reverses the last one. The arrow glyph in the
            // text mirrors whether the panels are visible, and an extra layout pass is queued only
            // when they open.
            toggle.Click += (a, e) => {

                expanded = !expanded;

                toggle.Text = expanded ? "Manage / delete ▾" : "Manage / delete ▸";

                manage.Visible = expanded;

                deletion.Visible = expanded;

                HideDetails();

                FitLayout();

                if (expanded) InvokeLaterLayout();

            };



            row.Controls.Add(toggle);

            // The CRM screen is built first, and then Page is set and the header refreshed, so the
            // header shows "Customer CRM".
            row.Controls.Add(Button("Customer CRM", () => { CustomerCrm(); Page = "Customer CRM"; UpdateWorkspaceHeader(); }));

        }

        /// <summary>
        /// Parses with DateTime.TryParse and rewrites a readable date as day/month/two-digit year.
        /// Empty or unparseable text comes back unchanged, so odd stored values still show.
        /// </summary>
        private string ShortRegisterDate(string value) => DateTime.TryParse(value, out var date) ? date.ToString("dd/MM/yy") : value;

        /// <summary>
        /// Builds the register view. With fire set, the category filter starts on Fire Safety; with
        /// due set, the title changes and only assets due within 30 days are kept. Paging, the
        /// preview history and the search debounce all keep their state in local variables captured
        /// by the handlers below, so each build of the view starts fresh.
        /// </summary>
        private void AssetWorkspace(bool fire, bool due) {

            Title.Text = due ? "Due equipment" : "Asset register";

            // The search box is stored under the "search" key in Inputs, so other code can reach
            // it by that name.
            var tools = Row(); tools.Controls.Add(new Label { Text = "Search / scan", AutoSize = true, Padding = new Padding(0, 5, 8, 0) }); var search = new TextBox { Width = 350 }; Inputs["search"] = search; tools.Controls.Add(search);

            var filters = Row();

            // The status texts are matched literally in the switch inside fill, so renaming an
            // item means changing its case label too.
            var result = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 }; result.Items.AddRange(new object[] { "All statuses", "Passed", "Failed", "Overdue", "Due today", "Due soon" }); result.SelectedIndex = 0; filters.Controls.Add(result);

            // Index 2 is "Fire Safety" and index 0 is "All equipment".
            var category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 }; category.Items.AddRange(new object[] { "All equipment", "Electrical", "Fire Safety" }); category.SelectedIndex = fire ? 2 : 0; filters.Controls.Add(category);

            var count = new Label { AutoSize = true, Padding = new Padding(8) }; filters.Controls.Add(count);

            var grid = Grid(new[] { "Asset", "Description", "Location", "Type", "Last test", "Due", "Result" }, false, 400);

            // Taking the grid out of Body lets it be placed in the split container's left panel
            // below instead.
            Body.Controls.Remove(grid);

            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // One relative fill weight per column, in the same order as the seven headers, so the
            // two arrays must stay the same length. Description gets the largest share and a 200
            // px minimum; every other column has a 110 px minimum.
            var weights = new[] { 16, 28, 16, 16, 13, 13, 10 };

            for (var i = 0; i < weights.Length; i++) { grid.Columns[i].FillWeight = weights[i]; grid.Columns[i].MinimumWidth = i == 1 ? 200 : 110; }

            #region PreviewPane

            // The right panel starts collapsed and opens only when show finds a selected asset.
            var panel = new SplitContainer { Width = 980, Height = 420, Tag = "workspace-panel", SplitterDistance = 640, Panel1MinSize = 350, Panel2MinSize = 220 };

            panel.BackColor = Color.White;

            panel.Panel2Collapsed = true;

            Body.Controls.Add(panel);

            grid.Dock = DockStyle.Fill;

            panel.Panel1.Controls.Add(grid);

            var tabs = new TabControl { Dock = DockStyle.Fill };

            panel.Panel2.Controls.Add(tabs);

            var details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.None };

            var history = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.None };

            var detailTab = new TabPage("Details"); detailTab.Controls.Add(details); tabs.TabPages.Add(detailTab);

            var historyTab = new TabPage("History"); historyTab.Controls.Add(history); tabs.TabPages.Add(historyTab);

            // historyVersion counts history requests. A background result is written only if no
            // newer request began after it. historyCache holds each asset's finished history text
            // by id for the life of this view.
            var historyVersion = 0;

            var historyCache = new Dictionary<string, string>();

            // Reads the asset dictionary stored in the current row's Tag and collapses the preview
            // when there is none. The Details text is rebuilt on every call, but history is built
            // only while the History tab is open.
            Action show = () => {

                var asset = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as Dictionary<string, object>;

                panel.Panel2Collapsed = asset == null;

                if (asset == null) return;

                var test = JsonHelper.Get(asset, "test_details");

                details.Text = string.Join("\r\n", "Asset: " + JsonHelper.S(asset, "number"), "Description: " + JsonHelper.S(asset, "description"), "Location: " + JsonHelper.S(asset, "location"), "Type: " + JsonHelper.S(test, "test_method"), "Manufacturer: " + JsonHelper.S(test, "manufacturer"), "Model: " + JsonHelper.S(test, "model"), "Serial: " + JsonHelper.S(test, "serial"), "Last test: " + ShortRegisterDate(JsonHelper.S(test, "test_date")), "Due: " + ShortRegisterDate(JsonHelper.S(test, "next_due")), "Result: " + JsonHelper.S(test, "result"));

                // Skipping the history work here is safe because choosing the History tab calls
                // show again.
                if (tabs.SelectedTab != historyTab) return;

                var id = JsonHelper.S(asset, "id");

                // The counter is raised before the cache check, so a cache hit also stops an older
                // background result from overwriting the text shown now.
                var version = ++historyVersion;

                if (historyCache.TryGetValue(id, out var cached)) { history.Text = cached; return; }

                history.Text = "Loading history...";

                // Formats each history row as a short date, two spaces and the result on a worker
                // thread, then goes back to the UI thread to store and show it. The cache is
                // filled even when the result is stale, so a later visit to that asset reuses it.
                Task.Run(() => string.Join("\r\n", JsonHelper.Rows(JsonHelper.Get(asset, "history")).Select(h => ShortRegisterDate(JsonHelper.S(h, "test_date")) + "  " + JsonHelper.S(h, "result")))).ContinueWith(t => RunOnUiThread(() => { historyCache[id] = t.Result; if (version == historyVersion) history.Text = t.Result; }));

            };

            tabs.SelectedIndexChanged += (a, e) => {

                if (tabs.SelectedTab == historyTab) show.Invoke();

            };

            #endregion

            // pageIndex is zero-based. While filling is true, SelectionChanged does not call show,
            // so rebuilding the grid does not redraw the preview once per row.
            var pageIndex = 0;

            var filling = false;

            #region PaginationControls

            var previous = Button("Previous", () => { });

            var next = Button("Next", () => { });

            filters.Controls.Add(previous);

            filters.Controls.Add(next);

            // The asset list and the search text are built once, when the view opens. searchIndex
            // maps each id to its number, description, location, type, manufacturer, model and
            // serial joined by spaces. ToDictionary throws if two assets share an id.
            var source = Assets();

            var searchIndex = source.ToDictionary(a => JsonHelper.S(a, "id"), a =>

                string.Join(" ", JsonHelper.S(a, "number"), JsonHelper.S(a, "description"), JsonHelper.S(a, "location"), JsonHelper.S(a, "type"),

                    JsonHelper.S(JsonHelper.Get(a, "test_details"), "manufacturer"), JsonHelper.S(JsonHelper.Get(a, "test_details"), "model"), JsonHelper.S(JsonHelper.Get(a, "test_details"), "serial")));

            // Filters the snapshot by search text, category, the due window (in due mode) and
            // status, in that order, then shows one page of 100 rows and refreshes the preview.
            Action fill = delegate {

                var query = search.Text.Trim().ToLowerInvariant();

                var today = DateTime.Today;

                var currentRows = source.Where(rec => {

                    var d = JsonHelper.Get(rec, "test_details");

                    var hasDue = DateTime.TryParse(JsonHelper.S(d, "next_due"), out var dueDate);

                    // A case-insensitive substring match on the prebuilt text, keyed by the
                    // record's id. An empty query skips the check.
                    if (query != "" && !searchIndex[JsonHelper.S(rec, "id")].ToLowerInvariant().Contains(query)) return false;

                    var isFire = JsonHelper.S(rec, "required_test") == "fire";

                    // Only required_test "fire" counts as fire safety; any other value is treated
                    // as electrical.
                    if ((category.Text == "Electrical" && isFire) || (category.Text == "Fire Safety" && !isFire)) return false;

                    // In due mode, assets with no parseable due date are dropped, as are those due
                    // more than 30 days ahead. Overdue assets stay.
                    if (due && !(hasDue && dueDate.Date <= today.AddDays(30))) return false;

                    // PASS and FAIL must match exactly, in upper case. "Due soon" runs from today
                    // to 30 days ahead inclusive, so it also includes assets due today.
                    switch (result.Text) {

                        case "Passed": return JsonHelper.S(d, "result") == "PASS";

                        case "Failed": return JsonHelper.S(d, "result") == "FAIL";

                        case "Overdue": return hasDue && dueDate.Date < today;

                        case "Due today": return hasDue && dueDate.Date == today;

                        case "Due soon": return hasDue && dueDate.Date >= today && dueDate.Date <= today.AddDays(30);

                        default: return true;

                    }

                }).ToList();

                // Clamps the page to the last one that exists. With 250 rows the last index is 249
                // / 100 = 2, so a Next press that moved to page 3 falls back to 2. With no rows,
                // -1 / 100 truncates to 0.
                pageIndex = Math.Max(0, Math.Min(pageIndex, (currentRows.Count - 1) / 100));

                // Rows are cleared and filling is set before adding rows, so SelectionChanged is
                // ignored until the page is complete.
                grid.Rows.Clear(); filling = true;

                foreach (var rec in currentRows.Skip(pageIndex * 100).Take(100).ToList()) {

                    var d = JsonHelper.Get(rec, "test_details");

                    var r = grid.Rows.Add(JsonHelper.S(rec, "number"), JsonHelper.S(rec, "description"), JsonHelper.S(rec, "location"), JsonHelper.S(d, "test_method"), ShortRegisterDate(JsonHelper.S(d, "test_date")), ShortRegisterDate(JsonHelper.S(d, "next_due")), JsonHelper.S(d, "result"));

                    // The row keeps the whole asset dictionary, which show, current and the action
                    // buttons read back.
                    grid.Rows[r].Tag = rec;

                }

                // The page count uses the same formula as the clamp: 250 assets give 249 / 100 + 1
                // = 3 pages, and none gives "page 1 of 1".
                count.Text = currentRows.Count + " assets / page " + (pageIndex + 1) + " of " + ((currentRows.Count - 1) / 100 + 1) + " pages of up to 100"; filling = false;

                show.Invoke();

            };

            // A Windows Forms timer, so Tick runs on the UI thread. Each keystroke restarts it,
            // and the filter runs once typing has paused for 180 ms.
            var searchDelay = new Timer { Interval = 180 };

            // Stopping in Tick makes the timer fire once per pause. A new search always starts at
            // page 1.
            searchDelay.Tick += (a, e) => { searchDelay.Stop(); pageIndex = 0; fill.Invoke(); };

            // The timer is stopped and disposed when the view is torn down, so it cannot fire into
            // controls that are gone; filling also stops the grid's disposal (Mono clears its
            // selection) from calling show on a disposed tab control.
            ViewCleanup = () => { searchDelay.Stop(); searchDelay.Dispose(); filling = true; };

            // Previous is guarded at zero. Next always adds one and relies on the clamp in fill to
            // stay on the last page.
            previous.Click += (a, e) => { if (pageIndex > 0) { pageIndex--; fill.Invoke(); } };

            next.Click += (a, e) => { pageIndex++; fill.Invoke(); };

            grid.SelectionChanged += (a, e) => { if (!filling) show.Invoke(); };

            search.TextChanged += (a, e) => { searchDelay.Stop(); searchDelay.Start(); };

            result.SelectedIndexChanged += (a, e) => { pageIndex = 0; fill.Invoke(); };

            category.SelectedIndexChanged += (a, e) => { pageIndex = 0; fill.Invoke(); };

            // Returns the asset in the focused row, or null when there is none.
            Func<Dictionary<string, object>> current = () => grid.CurrentRow == null ? null : grid.CurrentRow.Tag as Dictionary<string, object>;

            Actions.Controls.Add(Button("View details / history", () => { if (current.Invoke() != null) { SelectedAsset = current.Invoke(); HistoryDialog(); } }));

            // Opens the editor page that matches the asset's required_test, with SelectedAsset set
            // for that page to use.
            Action edit = () => { SelectedAsset = current.Invoke(); Navigate(JsonHelper.S(SelectedAsset, "required_test") == "fire" ? "Fire Safety" : "Testing"); };

            // RowIndex is -1 for a header double-click, which is ignored.
            grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) edit.Invoke(); };

            #endregion

            // QuoteAssetDefect throws unless the asset's result is FAIL, so this click raises an
            // exception for any other selection.
            Actions.Controls.Add(Button("Quote defect", () => QuoteAssetDefect(current.Invoke())));

            Actions.Controls.Add(Button("Edit selected", edit));

            Actions.Controls.Add(Button("Retest selected", () => { SelectedAsset = current.Invoke(); Retest(false); }));

            Actions.Controls.Add(Button("Reprint tag", () => { SelectedAsset = current.Invoke(); Reprint(); }));

            // Clearing SelectedAsset before navigating leaves no asset for the target page, unlike
            // Edit selected.
            Actions.Controls.Add(Button("New electrical asset", () => { SelectedAsset = null; Navigate("Testing"); }));

            Actions.Controls.Add(Button("New fire asset", () => { SelectedAsset = null; Navigate("Fire Safety"); }));

            Actions.Controls.Add(Button("Delete selected", () => { SelectedAsset = current.Invoke(); Delete(); }));

            Actions.Controls.Add(Button("Deleted assets", DeletedAssets));

            // All three exports call the same endpoint with different query text: list layout
            // xlsx, full xlsx, or the default CSV. Company and site come from the current working
            // company and file site.
            Actions.Controls.Add(Button("Export asset list", () => Download("/api/export", "&format=xlsx&layout=list&company=" + WorkingCompany + "&site=" + FileSite(), "Asset List.xlsx")));

            Actions.Controls.Add(Button("Detailed Excel", () => Download("/api/export", "&format=xlsx&company=" + WorkingCompany + "&site=" + FileSite(), "Detailed asset register.xlsx")));

            Actions.Controls.Add(Button("Export site CSV", () => Download("/api/export", "&company=" + WorkingCompany + "&site=" + FileSite(), "Site assets.csv")));

            // The first fill shows page 1 as soon as the view is built.
            fill.Invoke();

        }



        /// <summary>
        /// Checks register speed with a large list. The first site asset is copied 10,000 times
        /// with ids from 900000 and numbers LOAD-00000 to LOAD-09999, and the copies replace
        /// State["assets"]. The register is then opened and timed, and the check expects exactly
        /// 100 grid rows in under five seconds. The finally block puts the saved list back and
        /// reopens the register, even when a check throws.
        /// </summary>
        internal void VerifyLargeRegister(string output) {

            var saved = JsonHelper.Get(State, "assets");

            var sample = Assets().FirstOrDefault();

            if (sample == null) throw new Exception("Register QA needs a site asset");

            var synthetic = new List<Dictionary<string, object>>();

            for (var i = 0; i < 10000; i++) {

                // The dictionary copy gives each clone its own id and number. Nested values such
                // as test_details still point to the sample's objects.
                var copy = new Dictionary<string, object>(sample);

                copy["id"] = 900000 + i;

                copy["number"] = "LOAD-" + i.ToString("D5");

                synthetic.Add(copy);

            }

            try {

                State["assets"] = synthetic;

                var watch = Stopwatch.StartNew();

                Navigate("Asset Register");

                watch.Stop();

                // Single() throws unless Body holds exactly one SplitContainer, the panel built by
                // AssetWorkspace.
                var panel = Body.Controls.OfType<SplitContainer>().Single();

                var grid = panel.Panel1.Controls.OfType<DataGridView>().Single();

                if (grid.Rows.Count != 100) throw new Exception("Register pagination failed");

                if (watch.ElapsedMilliseconds > 5000) throw new Exception("Register initial render exceeded five seconds");

                File.WriteAllText(Path.Combine(output, "register-performance.txt"), "10,000 in-memory assets; 100 rendered rows; initial register render " + watch.ElapsedMilliseconds + " ms. Synthetic data, not a full database benchmark.");

            } finally {

                State["assets"] = saved;

                Navigate("Asset Register");

            }

        }

        /// <summary>
        /// Lists the invoices whose details.job_id equals the job's id. It saves the draft and
        /// clears the view before building, then clears Loading and refits the layout at the end.
        /// </summary>
        private void JobInvoiceList(Dictionary<string, object> job) {

            SaveDraft();

            Page = "Invoices";

            ClearView();

            Title.Text = JsonHelper.S(job, "number") + " - invoices";

            var grid = Grid(new[] { "Number", "Date", "Due", "Total" }, false, 400);

            foreach (var invoice in JsonHelper.Rows(JsonHelper.Get(State, "invoices")).Where(i => JsonHelper.N(JsonHelper.Get(i, "details"), "job_id", 0) == Convert.ToInt32(JsonHelper.Get(job, "id")))) {

                // Totals are stored in cents and shown with two decimals, so 12345 shows as
                // 123.45.
                var r = grid.Rows.Add(JsonHelper.S(invoice, "number"), JsonHelper.S(invoice, "date"), JsonHelper.S(invoice, "due"), (JsonHelper.N(JsonHelper.Get(invoice, "details"), "total", 0) / 100.0).ToString("F2"));

                grid.Rows[r].Tag = invoice;

            }

            Func<Dictionary<string, object>> selected = () => grid.CurrentRow == null ? null : grid.CurrentRow.Tag as Dictionary<string, object>;

            // Errors from the billing dialog, such as a missing company or site, are shown in a
            // message box instead of escaping the click.
            Actions.Controls.Add(Button("Invoice completed work", () => { try { CompletedWorkInvoice(job, false); } catch (Exception ex) { MessageBox.Show(ex.Message); } }));

            // Saves the current draft, records the invoice id in State, clears the draft and then
            // opens the editor on the chosen invoice.
            Actions.Controls.Add(Button("View / Edit", () => { var invoice = selected(); if (invoice != null) { SaveDraft(); State["invoiceId"] = Convert.ToInt32(JsonHelper.Get(invoice, "id")); SetDraft(null); InvoiceEditor(invoice); } }));

            Actions.Controls.Add(Button("Export PDF", () => { var invoice = selected(); if (invoice != null) Download("/api/export", "&type=invoice&format=pdf&id=" + JsonHelper.Get(invoice, "id"), JsonHelper.S(invoice, "number") + ".pdf"); }));

            Actions.Controls.Add(Button("Email invoice", () => { var invoice = selected(); if (invoice != null) EmailDialog("invoice", Convert.ToInt32(JsonHelper.Get(invoice, "id"))); }));

            Actions.Controls.Add(Button("Back to jobs", () => Navigate("Job Completion")));

            Loading = false;

            FitLayout();

            UpdateWorkspaceHeader();

        }

        private void QuoteAssetDefect(Dictionary<string, object> asset) {

            // Reads result from the asset's top level, and throws if it is not exactly FAIL.
            if (JsonHelper.S(asset, "result") != "FAIL") throw new Exception("Select a failed asset to prepare a defect quote.");

            QuoteForm();

            Inputs["title"].Text = "Repair / replacement - " + JsonHelper.S(asset, "number");

            Inputs["notes"].Text = JsonHelper.S(asset, "description") + " / " + JsonHelper.S(asset, "location") + "\r\n" + JsonHelper.S(JsonHelper.Get(asset, "test_details"), "failure");

            // Replaces every quote line with a single line: quantity 1 at 0.00, for the user to
            // price.
            ActiveGrid.Rows.Clear(); ActiveGrid.Rows.Add("Repair / replacement of " + JsonHelper.S(asset, "number") + " - " + JsonHelper.S(asset, "description"), 1, "0.00");

            Changed(); Status.Text = "Defect quote draft: enter price and scope before saving.";

        }



        /// <summary>
        /// Opens a modal dialog for choosing tested assets and prices, then writes the matching
        /// invoice lines into ActiveGrid. It needs a working company and file site first. Unless
        /// keepEditor is set, a new invoice is started before the lines are written.
        /// </summary>
        private void CompletedWorkInvoice(Dictionary<string, object> job, bool keepEditor) {

            if (WorkingCompany == "" || FileSite() == "") throw new Exception("Choose a customer and site first.");

            SaveDraft();

            // These locals are set by the confirm handler inside the dialog. They carry the
            // choices past the using block, after the form is disposed.
            var chosen = new List<Dictionary<string, object>>(); decimal unit = 0, callout = 0, minimum = 0, fixedPrice = 0; var useFixed = false; object start = "", end = "";

            using (var form = new Form { Text = "Invoice completed work - review before billing", Width = 880, Height = 740, MinimumSize = new System.Drawing.Size(760, 600), StartPosition = FormStartPosition.CenterParent, Font = this.Font }) {

                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 6 }; form.Controls.Add(layout);

                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75));

                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));

                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));

                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));

                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));

                layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Choose the completed tests to charge. One charge per asset per day; same-day corrections are combined. Existing linked invoices are excluded. Older unlinked invoices need manual review." }, 0, 0);

                var dates = new FlowLayoutPanel { Dock = DockStyle.Fill }; layout.Controls.Add(dates, 0, 1);

                var from = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130 }; var to = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130 };

                // Each picker takes the job's from or to date when that date parses; otherwise it
                // keeps its default value.
                var details = JsonHelper.Get(job, "details"); if (DateTime.TryParse(JsonHelper.S(details, "from"), out var date)) from.Value = date;

                if (DateTime.TryParse(JsonHelper.S(details, "to"), out date)) to.Value = date;

                dates.Controls.Add(new Label { Text = "From", AutoSize = true }); dates.Controls.Add(from); dates.Controls.Add(new Label { Text = "To", AutoSize = true }); dates.Controls.Add(to);

                var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, HorizontalScrollbar = true }; layout.Controls.Add(list, 0, 2);

                var info = new Label { Dock = DockStyle.Fill }; layout.Controls.Add(info, 0, 3);

                var available = new List<Dictionary<string, object>>();

                // Rebuilds the candidate list from State["tests"] for the chosen range. It runs
                // again on every date change.
                Action load = delegate {

                    list.Items.Clear(); available.Clear();

                    foreach (var row in JsonHelper.Rows(JsonHelper.Get(State, "tests"))) {

                        var test = JsonHelper.Obj(row["payload"]);

                        // Only the tests of the invoice's company and file site are listed.
                        if (!InFile(test)) continue;

                        // The day comes from createdAt as yyyy-MM-dd, or from test_date as stored.
                        // Ordinal string comparison works as a date comparison because yyyy-MM-dd
                        // sorts in date order. Any day shorter than 10 characters is skipped.
                        var day = DateTime.TryParse(JsonHelper.S(test, "createdAt"), out var tested) ? tested.ToString("yyyy-MM-dd") : "";

                        if (day == "") day = JsonHelper.S(test, "test_date");

                        if (day.Length < 10 || String.CompareOrdinal(day, from.Value.ToString("yyyy-MM-dd")) < 0 || String.CompareOrdinal(day, to.Value.ToString("yyyy-MM-dd")) > 0) continue;

                        // Keeps only the first test seen for each asset and day, so same-day
                        // retests give one charge.
                        if (available.Any(item => JsonHelper.S(item, "asset_id") == JsonHelper.S(test, "asset_id") && JsonHelper.S(item, "date") == day)) continue;

                        var inspections = JsonHelper.Int(test, "inspections", 1, 1);

                        available.Add(new Dictionary<string, object> { { "asset_id", JsonHelper.N(test, "asset_id", 0) }, { "number", JsonHelper.S(test, "number") }, { "type", JsonHelper.S(test, "test_method") == "fire" ? "Fire Safety" : "Electrical" }, { "date", day }, { "test_id", JsonHelper.Get(test, "test_id") }, { "inspections", inspections }, { "description", JsonHelper.S(test, "description") }, { "location", JsonHelper.S(test, "location") } });

                    }

                    // Drops tests whose test_id appears in any invoice's billingSource.test_ids,
                    // comparing both as strings. An invoice with no details or no link excludes
                    // nothing.
                    available = available.Where(test => JsonHelper.Rows(JsonHelper.Get(State, "invoices")).All(inv => {

                        var link = JsonHelper.Get(JsonHelper.Get(inv, "details") ?? new object(), "billingSource");

                        var ids = link is Dictionary<string, object> dictionary && dictionary.ContainsKey("test_ids") && dictionary["test_ids"] is IEnumerable<object> many ? many.Select(value => Convert.ToString(value)).ToArray() : new string[0];

                        return !ids.Contains(JsonHelper.S(test, "test_id"));

                    })).ToList();

                    // Every entry starts checked. This display text is also the key that the
                    // confirm handler matches on.
                    foreach (var test in available) list.Items.Add(JsonHelper.S(test, "number") + " / " + JsonHelper.S(test, "type") + " / " + JsonHelper.S(test, "location") + " / " + JsonHelper.N(test, "inspections", 1) + " inspection" + (JsonHelper.N(test, "inspections", 1) == 1 ? "" : "s") + (JsonHelper.S(test, "date") == "" ? "" : " / " + JsonHelper.S(test, "date")), true);

                    info.Text = available.Count + " completed assets available for " + from.Value.ToString("dd/MM/yyyy") + " to " + to.Value.ToString("dd/MM/yyyy") + ". Assets already linked to this job are excluded.";

                };

                dates.Controls.Add(Button("Load completed tests", load)); from.ValueChanged += (a, e) => load(); to.ValueChanged += (a, e) => load();

                var prices = new FlowLayoutPanel { Dock = DockStyle.Fill }; layout.Controls.Add(prices, 0, 4);

                Func<string, NumericUpDown> money = text => { var n = new NumericUpDown { Minimum = 0, Maximum = 99999, DecimalPlaces = 2, Width = 110 }; prices.Controls.Add(new Label { Text = text, AutoSize = true, Padding = new Padding(14, 5, 2, 0) }); prices.Controls.Add(n); return n; };

                var rate = money("Per item $"); var attendance = money("Call-out $"); var min = money("Minimum subtotal $");

                var fixedCheck = new CheckBox { Text = "Fixed job price", AutoSize = true }; prices.Controls.Add(fixedCheck); var fixedAmount = money("Fixed $");

                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill }; layout.Controls.Add(buttons, 0, 5);

                buttons.Controls.Add(Button("Use selected work", delegate {

                    var selectedText = list.CheckedItems.Cast<string>().ToArray();

                    // Finds the chosen entries by rebuilding each entry's display text and
                    // matching it against the checked strings. This format must stay identical to
                    // the one in load, or checked items will not be found.
                    chosen = available.Where(a => selectedText.Contains(JsonHelper.S(a, "number") + " / " + JsonHelper.S(a, "type") + " / " + JsonHelper.S(a, "location") + " / " + a["inspections"] + " inspection" + (Convert.ToInt32(a["inspections"]) == 1 ? "" : "s") + (JsonHelper.S(a, "date") == "" ? "" : " / " + JsonHelper.S(a, "date")))).ToList();

                    if (chosen.Count == 0) { MessageBox.Show("Select at least one completed asset."); return; }

                    // Without a fixed price, at least one of rate, call-out or minimum must be
                    // above zero.
                    if (!fixedCheck.Checked && rate.Value <= 0 && attendance.Value <= 0 && min.Value <= 0) { MessageBox.Show("Enter a fixed price, a per-item rate, a call-out amount or a minimum."); return; }

                    // The inputs are disabled before their values are copied. Setting DialogResult
                    // to OK then closes the modal form.
                    list.Enabled = false; from.Enabled = false; to.Enabled = false; rate.Enabled = false; attendance.Enabled = false; min.Enabled = false; fixedCheck.Enabled = false; fixedAmount.Enabled = false; buttons.Enabled = false;

                    unit = rate.Value; callout = attendance.Value; minimum = min.Value; fixedPrice = fixedAmount.Value; useFixed = fixedCheck.Checked; start = from.Value.ToString("dd/MM/yyyy"); end = to.Value.ToString("dd/MM/yyyy");

                    form.DialogResult = DialogResult.OK;

                }));

                // Closing through Cancel makes ShowDialog return something other than OK, which
                // leaves the method with nothing changed.
                var cancelButton = Button("Cancel", form.Close); buttons.Controls.Add(cancelButton);

                // In quiet mode the dialog confirms itself 250 ms after it appears, using the
                // preselected items and a per-item rate of 5 when none is entered.
                load(); if (Quiet) form.Shown += delegate { Task.Delay(250).ContinueWith(t => RunOnUiThread(() => { if (rate.Value <= 0) rate.Value = 5; buttons.Controls.OfType<Button>().First(b => b.Text == "Use selected work").PerformClick(); })); };

                // Any result other than OK, including closing the window, returns before the
                // invoice is touched.
                if (form.ShowDialog(this) != DialogResult.OK) return;

            }

            if (!keepEditor) NewInvoice();

            // Loading stays set while the lines are rebuilt and is cleared before Changed is
            // called at the end.
            Loading = true; ActiveGrid.Rows.Clear();

            // A fixed price gives one line with quantity 1. Otherwise there is one line per type,
            // with the asset count as quantity and the per-item rate as price.
            if (useFixed) ActiveGrid.Rows.Add("Fixed service charge - " + start + " to " + end, 1, fixedPrice);

            else foreach (var group in chosen.GroupBy(r => JsonHelper.S(r, "type"))) ActiveGrid.Rows.Add(group.Key + " testing - " + start + " to " + end, group.Count(), unit);

            // For example, 12 assets at 5 give 60. A call-out of 40 makes 100, and a minimum of
            // 150 then adds an adjustment line of 50.
            decimal subtotal = useFixed ? fixedPrice : chosen.Count * unit;

            if (callout > 0) { ActiveGrid.Rows.Add("Call-out / attendance", 1, callout); subtotal += callout; }

            if (minimum > subtotal) ActiveGrid.Rows.Add("Minimum service charge adjustment", 1, minimum - subtotal);

            var extra = JsonHelper.Obj(ExtraDraft);

            // Records the range, the job id and the billed test ids. Once the invoice is saved,
            // load reads test_ids to leave these tests out next time.
            extra["billingSource"] = JsonHelper.D("from", start, "to", end, "job_id", JsonHelper.Get(job, "id"), "test_ids", chosen.Select(r => JsonHelper.Get(r, "test_id")).ToArray());

            ExtraDraft = extra;

            Loading = false; Changed(); SaveDraft(); Status.Text = "Completed work loaded. Review prices and save the invoice.";

        }



        #region BrightShell

        /// <summary>
        /// Turns the Side panel into a top bar holding the logo, brand and a wrapping row of
        /// workspace buttons. Three group names get shorter labels, and an Assets button goes in at
        /// position 3. Buttons that do not fit the bar are hidden, and the check runs again on
        /// every resize.
        /// </summary>
        private void BuildBrightShell() {

            Side.Controls.Clear();

            Side.Dock = DockStyle.Top;

            Side.Height = 96;

            Side.Padding = new Padding(12, 8, 12, 8);

            Side.BackColor = Color.White;

            Logo.Dock = DockStyle.Left;

            Logo.Width = 36;

            Logo.Height = 40;

            Side.Controls.Add(Logo);

            Brand.Dock = DockStyle.Left;

            Brand.Width = 150;

            Brand.ForeColor = Ink;

            Brand.Font = new Font("Segoe UI", 10, FontStyle.Bold);

            Brand.TextAlign = ContentAlignment.MiddleLeft;

            Side.Controls.Add(Brand);

            var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = false, Padding = new Padding(8, 0, 0, 0) };

            Side.Controls.Add(nav);

            nav.BringToFront();

            WorkspaceNav.Clear();

            foreach (var workspace in WorkspaceGroups) {

                // Only the visible label changes. WorkspaceNav and SelectWorkspace still use the
                // group's own name.
                var label = workspace[0] == "Field work" ? "Inspection" : workspace[0] == "Accounts" ? "Billing" : workspace[0] == "Preferences" ? "Settings" : workspace[0];

                var b = Button(label, () => SelectWorkspace(workspace[0]));

                b.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

                b.Padding = new Padding(10, 3, 10, 3);

                b.Margin = new Padding(0, 0, 5, 0);

                b.AutoSize = false;

                b.Size = new System.Drawing.Size((label == "Customers" || label == "Documents") ? 110 : 92, 32);

                b.Font = new Font("Segoe UI", 10F);

                // Width fits the measured label plus 24 px, and height is 40.
                b.Size = new System.Drawing.Size(TextRenderer.MeasureText(label, b.Font).Width + 24, 40);

                b.Padding = System.Windows.Forms.Padding.Empty;

                b.FlatAppearance.BorderSize = 0;

                WorkspaceNav[workspace[0]] = b;

                nav.Controls.Add(b);

            }

            AssetNavButton = Button("Assets", () => Navigate("Asset Register"));

            AssetNavButton.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            AssetNavButton.FlatAppearance.BorderSize = 0;

            AssetNavButton.AutoSize = false;

            AssetNavButton.Size = new System.Drawing.Size(72, 32);

            AssetNavButton.Font = new Font("Segoe UI", 10F);

            AssetNavButton.Size = new System.Drawing.Size(TextRenderer.MeasureText("Assets", AssetNavButton.Font).Width + 24, 40);

            AssetNavButton.Padding = System.Windows.Forms.Padding.Empty;

            nav.Controls.Add(AssetNavButton);

            // Child index 3 makes Assets the fourth button in the bar.
            nav.Controls.SetChildIndex(AssetNavButton, 3);

            // Shows every button and lays them out again, then hides any that end past the right
            // edge (less 6 px) or wrap below the bar's height. Resetting them all first lets
            // buttons come back when the bar widens.
            Action fitNavigation = delegate {

                foreach (var item in nav.Controls.Cast<Control>()) item.Visible = true;

                nav.PerformLayout();

                var fits = nav.Controls.Cast<Control>().Where(item => item.Right <= nav.ClientSize.Width - 6 && item.Bottom <= nav.ClientSize.Height).ToList();

                foreach (var item in nav.Controls.Cast<Control>()) item.Visible = fits.Contains(item);

            };

            nav.SizeChanged += (a, e) => fitNavigation();

            // Also runs when the form is first shown, once the bar has its real size.
            Shown += delegate { fitNavigation(); };

            Content.Padding = new Padding(18, 12, 18, 10);

            Content.BackColor = BackgroundColor;

            Content.BringToFront();

            Header.Height = 124;

            Title.Font = new Font("Segoe UI", 16F, FontStyle.Bold);

            WorkspaceTabs.Height = 48;

            Actions.Dock = DockStyle.Top;

            Actions.Height = 82;

            Actions.BackColor = Color.White;

            Actions.Padding = new Padding(8, 5, 4, 0);

            // WinForms docks controls starting from the back of the z-order. These calls leave
            // Header furthest back, Actions next and Body in front, which decides the order in
            // which their docking space is taken.
            Actions.SendToBack();

            Header.SendToBack();

            Body.BringToFront();

            Status.Height = 26;

            Status.Font = new Font("Segoe UI", 10F);

            Status.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);

        }

        /// <summary>
        /// Sizes each action button to its text and sets the Actions strip's height from where the
        /// buttons wrapped. It also stretches any Body control tagged "inspection-desk" to fill the
        /// body.
        /// </summary>
        private void FitBrightLayout() {

            if (Actions != null) {

                foreach (var b in Actions.Controls.OfType<Button>()) { b.AutoSize = false; b.Font = new Font("Segoe UI", 10F); b.Padding = new Padding(5, 0, 5, 0); b.Size = new System.Drawing.Size(TextRenderer.MeasureText(b.Text, b.Font).Width + 26, 40); b.Margin = new Padding(0, 0, 6, 5); }

            }

            // The height is the lowest button bottom plus 5, kept between 51 and 150. Two rows
            // whose bottom is at 90 give 95.
            if (Actions != null && Actions.Controls.Count > 0) { Actions.PerformLayout(); Actions.Height = Math.Min(150, Math.Max(51, Actions.Controls.Cast<Control>().Max(b => b.Bottom) + 5)); }

            foreach (Control c in Body.Controls) {

                if (Convert.ToString(c.Tag) != "inspection-desk") continue;

                // Width and height follow the body's client area, less 20 and 12 px, but never
                // drop below 900 by 300.
                c.Width = Math.Max(900, Body.ClientSize.Width - 20);

                c.Height = Math.Max(300, Body.ClientSize.Height - 12);

            }

        }

        #endregion

    }

}
