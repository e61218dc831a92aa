/*
 * Exercises the form's invoice editor end to end on the demo site: pricing lines in bulk or by
 * selection, whole-cent totals with GST, fixed-price invoices, edits that keep the invoice
 * identity and file a revision, paid status on the dashboard, billing of completed tests without
 * repeats, the MIME email draft and PDF exports, and per-company drafts. Most steps go through
 * button captions and reflected members, and results are read from /api/state, where totals are
 * integer cents in details.total.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IxleNex;
using Xunit;

namespace ObroFen.Tests {
public class InvoiceTests {
    /// <summary>
    /// The editor's line grid, read from the form's ActiveGrid field.
    /// </summary>
    static DataGridView Lines(Harness h) { return h.Field<DataGridView>("ActiveGrid"); }

    [Fact] public void AnInvoiceLoadsTheSiteAssetsAndPricesAllThenSelectedLines() {
        using (var h = new Harness()) {
            // A new invoice starts with one line per asset on the workspace site, five in the demo
            // data.
            h.Call("NewInvoice"); var grid = Lines(h); Assert.Equal(5, grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            h.Inputs["unitPrice"].Text = "12.50"; h.Click("Apply to all lines");
            grid.ClearSelection(); grid.Rows[0].Selected = true; h.Inputs["unitPrice"].Text = "7"; h.Click("Apply to selected lines");
            // Worked total with one unit per line: four lines at 12.50 make 50.00, the selected
            // line at 7 makes 57.00, and 10% GST gives 62.70, stored as 6270 cents.
            h.Click("Save invoice  Ctrl+S");
            var inv = h.Rows("invoices").Single(); var d = JsonHelper.Get(inv, "details");
            // INV-00001 is the automatic number of the first invoice in a fresh data folder.
            Assert.Equal(6270, JsonHelper.N(d, "total")); Assert.Equal("INV-00001", JsonHelper.S(inv, "number"));
            Assert.Equal(JsonHelper.S(h.State["workspace"], "site_id"), JsonHelper.S(d, "site_id")); Assert.Equal(JsonHelper.S(d, "site_id"), JsonHelper.S(inv, "site_id"));
            Assert.Equal("Invoices", h.Field<string>("Page"));
        }
    }

    [Fact] public void TheTotalIsWholeCentsComputedInDecimalAndAFixedPriceIsOneLine() {
        using (var h = new Harness()) {
            // 2 × 19.95 + 30 = 69.90, and 69.90 × 1.1 = 76.89 exactly, checked as 7689 cents.
            h.Call("NewInvoice"); var grid = Lines(h); grid.Rows.Clear(); grid.Rows.Add("Electrical testing", 2, 19.95); grid.Rows.Add("Fire service", 1, 30);
            h.Call("SaveInvoice"); Assert.Equal(7689, JsonHelper.N(JsonHelper.Get(h.Rows("invoices")[0], "details"), "total"));
            // Use fixed price replaces all the lines with one line carrying the description and a
            // decimal price of 500.
            h.Call("NewInvoice"); h.Inputs["fixedDescription"].Text = "Annual service"; h.Inputs["fixedPrice"].Text = "500"; h.Click("Use fixed price");
            Assert.Equal(1, Lines(h).Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow)); Assert.Equal(500m, Lines(h).Rows[0].Cells["price"].Value);
            // GST of 0 leaves 500.00, so 50000 cents.
            h.Inputs["gst"].Text = "0"; h.Click("Save invoice  Ctrl+S"); Assert.Equal(50000, JsonHelper.N(JsonHelper.Get(h.Rows("invoices")[1], "details"), "total"));
            // Every row is deselected, so applying to selected lines has nothing to act on and
            // throws.
            h.Call("NewInvoice"); Lines(h).ClearSelection(); foreach (DataGridViewRow r in Lines(h).Rows) r.Selected = false; h.Inputs["unitPrice"].Text = "3";
            Assert.Throws<Exception>(() => h.Click("Apply to selected lines"));
        }
    }

    [Fact] public void AnEditKeepsIdAndNumberAndFilesARevision() {
        using (var h = new Harness()) {
            // A typed number replaces the automatic one; five lines at 10 plus GST come to 55.00.
            h.Call("NewInvoice"); h.Inputs["number"].Text = "A-100"; h.Inputs["unitPrice"].Text = "10"; h.Click("Apply to all lines"); h.Click("Save invoice  Ctrl+S");
            var inv = h.Rows("invoices").Single(); h.Form.RefreshState();
            // Opening the saved invoice and saving again is an edit, not a new invoice.
            h.Call("InvoiceEditor", inv); h.Inputs["notes"].Text = "Edited"; h.Click("Save invoice  Ctrl+S");
            var saved = h.Rows("invoices").Single(); Assert.Equal(JsonHelper.S(inv, "id"), JsonHelper.S(saved, "id")); Assert.Equal("A-100", JsonHelper.S(saved, "number")); Assert.Equal("Edited", JsonHelper.S(JsonHelper.Get(saved, "details"), "notes"));
            // Revisions are kept in state under the invoice id; one edit files one revision.
            var revisions = JsonHelper.Rows(JsonHelper.Get(h.State["invoiceRevisions"], JsonHelper.S(inv, "id"))); Assert.Single(revisions);
            Assert.Contains("Total AUD $55.00", (string)h.Call("FormatInvoiceRevision", revisions[0]));
            // A new invoice with no id reusing A-100 for the same company is refused with an
            // already used message.
            Assert.Contains("already used", Assert.Throws<Exception>(() => h.Api.Action("invoice", JsonHelper.D("company_id", JsonHelper.Get(saved, "company_id"), "number", "A-100", "details", JsonHelper.D("lines", new[] { JsonHelper.D("description", "x", "qty", 1, "price", 1) })))).Message);
        }
    }

    [Fact] public void MarkingPaidChangesTheOutstandingTotal() {
        using (var h = new Harness()) {
            h.Call("NewInvoice"); h.Inputs["unitPrice"].Text = "10"; h.Click("Apply to all lines"); h.Click("Save invoice  Ctrl+S");
            // Rebuilds the dashboard each time and returns its This file: summary line, which
            // carries the outstanding total.
            Func<string> outstanding = () => { h.Form.Navigate("Dashboard"); return Harness.All(h.Form).OfType<Label>().First(l => l.Text.StartsWith("This file:")).Text; };
            Assert.Contains("outstanding AUD $55.00", outstanding());
            // The invoices grid is the only grid on that page; its first row is made current
            // before toggling paid.
            h.Form.Navigate("Invoices"); Harness.All(h.Form).OfType<DataGridView>().Single().CurrentCell = Harness.All(h.Form).OfType<DataGridView>().Single().Rows[0].Cells[0]; h.Click("Mark paid / unpaid");
            // Paid reads back as 1 and the outstanding figure falls to zero.
            Assert.Equal("1", JsonHelper.S(h.Rows("invoices")[0], "paid")); Assert.Contains("outstanding AUD $0.00", outstanding());
        }
    }

    [Fact] public void BilledTestsAreLeftOutOfTheNextCompletedWorkList() {
        using (var h = new Harness()) {
            // Adds a passing test on every site but the first, which is the site the harness chose
            // as workspace, so only that site's own five tests should be gathered.
            foreach (var s in h.Rows("sites").Skip(1)) h.Api.Action("test", JsonHelper.D("company_id", JsonHelper.S(s, "company_id"), "site_id", JsonHelper.S(s, "id"), "description", "Other file", "type", "Class I", "profile", "C", "result", "PASS", "date", DateTime.Today.ToString("yyyy-MM-dd"), "due", ""));
            // CompletedWorkInvoice gathers the unbilled tests into ExtraDraft's billingSource.
            h.Form.RefreshState(); h.Call("NewInvoice"); h.Call("CompletedWorkInvoice", null, true);
            var source = JsonHelper.Get(h.Field<object>("ExtraDraft"), "billingSource"); Assert.Equal(5, ((object[])JsonHelper.Get(source, "test_ids")).Length);
            // Saving copies the five test ids into the invoice's details; the next list below
            // leaves them out.
            h.Call("SaveInvoice"); Assert.Equal(5, ((System.Collections.IEnumerable)JsonHelper.Get(JsonHelper.Get(JsonHelper.Get(h.Rows("invoices")[0], "details"), "billingSource"), "test_ids")).Cast<object>().Count());
            // The test action returns the asset id, used below to find the new test's payload and
            // its test_id.
            var ws = h.State["workspace"]; var id = h.Api.Action("test", JsonHelper.D("company_id", JsonHelper.S(ws, "company_id"), "site_id", JsonHelper.S(ws, "site_id"), "description", "Late item", "type", "Class I", "profile", "C", "result", "PASS", "date", DateTime.Today.ToString("yyyy-MM-dd"), "due", ""));
            h.Form.RefreshState(); h.Call("NewInvoice"); h.Call("CompletedWorkInvoice", null, true);
            var again = (object[])JsonHelper.Get(JsonHelper.Get(h.Field<object>("ExtraDraft"), "billingSource"), "test_ids");
            var testId = JsonHelper.S(JsonHelper.Get(h.Rows("tests").Single(t => JsonHelper.S(JsonHelper.Get(t, "payload"), "asset_id") == Convert.ToString(id)), "payload"), "test_id");
            // Only the late test is listed; the five already billed are left out.
            Assert.Equal(new[] { testId }, again.Select(x => JsonHelper.Text(x)));
        }
    }

    [Fact] public void TheInvoiceEmailIsAnUnsentDraftWithThePdfAttached() {
        using (var h = new Harness()) {
            h.Call("NewInvoice"); h.Inputs["unitPrice"].Text = "10"; h.Click("Apply to all lines"); h.Click("Save invoice  Ctrl+S");
            var inv = h.Rows("invoices")[0]; h.Form.RefreshState(); var pdf = h.Api.Download("/api/pdf", "&kind=invoice&id=" + JsonHelper.S(inv, "id"));
            // The export route yields a PDF for the same invoice too.
            Assert.Equal("%PDF-", Encoding.ASCII.GetString(h.Api.Download("/api/export", "&type=invoice&format=pdf&id=" + JsonHelper.S(inv, "id")), 0, 5));
            var mime = (string)h.Call("BuildInvoiceEmail", inv, pdf);
            // X-Unsent: 1 marks the .eml as an unsent draft for mail clients that honour it;
            // recipient and subject follow.
            Assert.StartsWith("X-Unsent: 1\r\nTo: accounts@harbourcafe.example\r\nSubject: Invoice INV-00001\r\n", mime);
            var boundary = Regex.Match(mime, "boundary=\"([^\"]+)\"").Groups[1].Value; var parts = mime.Split(new[] { "--" + boundary }, StringSplitOptions.None);
            // Splitting on the boundary gives the headers, the text body, the PDF attachment and
            // the closing -- marker.
            Assert.Equal(4, parts.Length); Assert.Equal("--\r\n", parts[3]); Assert.Contains("filename=\"Invoice-INV-00001.pdf\"", parts[2]);
            // Everything after the part's blank header line is base64 that decodes back to the
            // exact PDF bytes.
            Assert.Equal(pdf, Convert.FromBase64String(parts[2].Substring(parts[2].IndexOf("\r\n\r\n")).Trim()));
            Assert.Contains("55.00", Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Substring(parts[1].IndexOf("\r\n\r\n")).Trim())));
            h.Form.Navigate("Invoices"); Harness.All(h.Form).OfType<DataGridView>().Single().CurrentCell = Harness.All(h.Form).OfType<DataGridView>().Single().Rows[0].Cells[0]; h.Click("Email invoice"); h.Click("Invoice PDF");
            // The two buttons write their files into the harness's exports folder.
            Assert.True(File.Exists(Path.Combine(h.Exports, "Invoice-INV-00001.eml"))); Assert.Equal("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(h.Exports, "INV-00001.pdf")), 0, 5));
        }
    }

    [Fact] public void ChoosingAnotherCompanySwitchesTheWorkingCompanyAndKeepsEachDraft() {
        using (var h = new Harness()) {
            var first = h.Field<string>("WorkingCompany"); h.Call("NewInvoice"); h.Inputs["notes"].Text = "First company notes"; h.Form.SaveDraft();
            // Choosing another company in the company_id box switches WorkingCompany and shows
            // that company's own, empty draft.
            var box = (ComboBox)h.Inputs["company_id"]; box.SelectedIndex = box.Items.Cast<Choice>().ToList().FindIndex(c => c.Id != first);
            Assert.NotEqual(first, h.Field<string>("WorkingCompany")); Assert.Equal(h.Field<string>("WorkingCompany"), ((Choice)((ComboBox)h.Inputs["company_id"]).SelectedItem).Id); Assert.Equal("", h.Inputs["notes"].Text);
            // Switching back restores the first company's notes and five lines from its saved
            // draft.
            box = (ComboBox)h.Inputs["company_id"]; box.SelectedIndex = box.Items.Cast<Choice>().ToList().FindIndex(c => c.Id == first);
            Assert.Equal("First company notes", h.Inputs["notes"].Text); Assert.Equal(5, Lines(h).Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
        }
    }
}
}
