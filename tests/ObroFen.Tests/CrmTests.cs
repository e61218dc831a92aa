/*
 * Drives the form's customer CRM page through a Harness. Follow-ups and appointments are seeded
 * through the crm API action, the page is opened by reflection, and results are read back from the
 * grid and from /api/state. The tests cover due-status ordering and completion, a quote's full
 * save, edit, PDF and email round trip, quote-to-invoice conversion, accepting an enquiry into a
 * new company and site, and CSV import with preview and duplicate skipping. Each test owns its own
 * Harness, so its data folder and demo data start fresh.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using IxleNex;
using Xunit;

namespace ObroFen.Tests {
public class CrmTests {
    /// <summary>
    /// The first DataGridView in the depth-first control walk; the tests read the CRM list from it,
    /// with the kind in column 0, the title or contact in column 1 and the status in column 4.
    /// </summary>
    static DataGridView Grid(Harness h) { return Harness.All(h.Form).OfType<DataGridView>().First(); }
    /// <summary>
    /// Makes column 0 of the first row the predicate accepts the current cell, so buttons that act
    /// on the current row see that item; First throws if no row matches.
    /// </summary>
    static void Pick(Harness h, Func<DataGridViewRow, bool> which) { var g = Grid(h); g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(which).Cells[0]; }
    /// <summary>
    /// Starts every crm request with the workspace's company_id and site_id, then overlays the
    /// arguments read as key, value pairs, so a caller can override either id; kv needs an even
    /// length or kv[i + 1] runs past the end. Returns whatever the action returns, which the
    /// conversion test keeps as the item's id.
    /// </summary>
    static object Crm(Harness h, params object[] kv) { var ws = h.State["workspace"]; var d = JsonHelper.D("company_id", JsonHelper.S(ws, "company_id"), "site_id", JsonHelper.S(ws, "site_id")); for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return h.Api.Action("crm", d); }

    [Fact] public void OverdueFollowUpsShowFirstAndMarkingCompleteReadsTrue() {
        using (var h = new Harness()) {
            Crm(h, "kind", "appointment", "title", "Site visit", "date", DateTime.Today.ToString("yyyy-MM-dd"), "time", "09:00");
            Crm(h, "kind", "followup", "title", "Call back", "date", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
            Crm(h, "kind", "followup", "title", "Next year", "date", DateTime.Today.AddDays(300).ToString("yyyy-MM-dd"));
            // The items went in through the API behind the form, so RefreshState reloads them
            // before the page is built.
            h.Form.RefreshState(); h.Call("CustomerCrm");
            var rows = Grid(h).Rows.Cast<DataGridViewRow>().ToList();
            // Yesterday's follow-up is Overdue and sorts ahead of today's appointment, while the
            // one 300 days out stays Open and comes last.
            Assert.Equal(new[] { "Call back", "Site visit", "Next year" }, rows.Select(r => (string)r.Cells[1].Value)); Assert.Equal(new[] { "Overdue", "Due today", "Open" }, rows.Select(r => (string)r.Cells[4].Value));
            Pick(h, r => (string)r.Cells[1].Value == "Call back"); h.Click("Mark complete");
            Assert.Equal("True", JsonHelper.S(h.Rows("crm").First(x => JsonHelper.S(x, "title") == "Call back"), "done"));
            // Once completed, the follow-up ends up in the third grid row and reads Completed.
            Assert.Equal("Completed", (string)Grid(h).Rows[2].Cells[4].Value);
            // Completing through the API directly sets the same done flag, read back as the text
            // True.
            Crm(h, "id", JsonHelper.Get(h.Rows("crm")[0], "id"), "action", "complete"); Assert.Equal("True", JsonHelper.S(h.Rows("crm")[0], "done"));
        }
    }

    [Fact] public void EveryQuoteFieldSurvivesASaveAndTheDraftIsCleared() {
        using (var h = new Harness()) {
            // The draft key is captured before saving so the test can check afterwards that the
            // draft stored under it is gone.
            h.Call("CustomerCrm"); h.Click("New quote"); var key = h.Field<string>("DraftKey");
            h.Inputs["title"].Text = "Annual testing"; h.Inputs["validUntil"].Text = "2027-02-01"; h.Inputs["gst"].Text = "10"; h.Inputs["notes"].Text = "Excludes fixed wiring"; h.Inputs["terms"].Text = "14 days"; h.Inputs["workDates"].Text = "March"; h.Inputs["paymentMethod"].Text = "EFT";
            // The second line's price is given as text and must come back as the number 45.5;
            // SaveDraft stores a draft so that its removal on save can be observed.
            var g = h.Field<DataGridView>("ActiveGrid"); g.Rows.Clear(); g.Rows.Add("Test and tag", 20, 5); g.Rows.Add("Call-out", 1, "45.50"); h.Form.SaveDraft();
            h.Click("Save quote");
            var q = h.Rows("crm").Single(); Assert.Equal("quote", JsonHelper.S(q, "kind")); Assert.Equal("2027-02-01", JsonHelper.S(q, "validUntil")); Assert.Equal("EFT", JsonHelper.S(q, "paymentMethod")); Assert.Equal(45.5, JsonHelper.N(JsonHelper.Rows(JsonHelper.Get(q, "lines"))[1], "price"));
            Assert.Null(JsonHelper.Get(h.State["drafts"], key)); Assert.Equal("Customer CRM", h.Field<string>("Page"));
            // Column 0 holds the kind, so this picks the saved quote; editing reloads its fields
            // and both lines.
            Pick(h, r => (string)r.Cells[0].Value == "quote"); h.Click("Edit selected"); Assert.StartsWith("Edit quotation QT-", h.Field<Label>("Title").Text);
            Assert.Equal("Annual testing", h.Inputs["title"].Text); Assert.Equal("14 days", h.Inputs["terms"].Text); Assert.Equal(2, h.Field<DataGridView>("ActiveGrid").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            var pdf = h.Api.Download("/api/pdf", "&kind=quote&id=" + JsonHelper.S(q, "id")); Assert.Equal("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
            // The quote form never set a recipient, yet the email goes to the demo company's
            // accounts address.
            Assert.Contains("To: accounts@harbourcafe.example", (string)h.Call("QuoteEmailContent", h.Rows("crm").Single(), pdf));
        }
    }

    [Fact] public void AQuoteConvertsIntoAnInvoiceOnce() {
        using (var h = new Harness()) {
            // Worked total: 2 × 25 = 50, plus 10% GST is 55.00, stored as 5500 cents.
            var id = Crm(h, "kind", "quote", "title", "Repairs", "gst", 10, "lines", new[] { JsonHelper.D("description", "Replace lead", "qty", 2, "price", 25) });
            h.Form.RefreshState(); h.Call("CustomerCrm"); Pick(h, r => (string)r.Cells[1].Value == "Repairs"); h.Click("Quote → invoice");
            var inv = h.Rows("invoices").Single(); Assert.Equal(5500, JsonHelper.N(JsonHelper.Get(inv, "details"), "total")); Assert.Equal("Invoices", h.Field<string>("Page"));
            Assert.Equal(JsonHelper.S(inv, "id"), JsonHelper.S(h.Rows("crm").Single(), "invoice_id"));
            // The quote now has an invoice_id, so a second conversion is refused.
            Assert.Throws<Exception>(() => Crm(h, "id", id, "action", "convert"));
        }
    }

    [Fact] public void AnAcceptedEnquiryCreatesItsCompanySiteAndOpensAnInvoice() {
        using (var h = new Harness()) {
            // An enquiry carries the contact and site as plain fields with no company yet, so its
            // company_id is saved empty.
            h.Call("NewEnquiry"); h.Inputs["contactName"].Text = "Bay Bakery"; h.Inputs["email"].Text = "orders@bay.example"; h.Inputs["siteName"].Text = "Bay St shop";
            // 10 × 6 = 60, and with 10% GST that gives the 6600-cent total checked after
            // acceptance.
            var g = h.Field<DataGridView>("ActiveGrid"); g.Rows.Add("Test and tag", 10, 6); h.Click("Save quote");
            var q = h.Rows("crm").Single(); Assert.Equal("True", JsonHelper.S(q, "enquiry")); Assert.Equal("", JsonHelper.S(q, "company_id"));
            Assert.Contains("To: orders@bay.example", (string)h.Call("QuoteEmailContent", q, new byte[1]));
            // For an enquiry, column 1 shows the contact name; accepting creates the company and
            // site, then an invoice.
            Pick(h, r => (string)r.Cells[1].Value == "Bay Bakery"); h.Click("Accept / create invoice");
            var company = h.Rows("companies").Single(c => JsonHelper.S(c, "name") == "Bay Bakery"); Assert.Equal("orders@bay.example", JsonHelper.S(JsonHelper.Get(company, "details"), "email"));
            var site = h.Rows("sites").Single(s => JsonHelper.S(s, "company_id") == JsonHelper.S(company, "id")); Assert.Equal("Bay St shop", JsonHelper.S(site, "name"));
            Assert.Equal(6600, JsonHelper.N(JsonHelper.Get(h.Rows("invoices").Single(i => JsonHelper.S(i, "company_id") == JsonHelper.S(company, "id")), "details"), "total")); Assert.NotEqual("", JsonHelper.S(h.Rows("crm").Single(), "invoice_id"));
            // Accepting also switches the working company and opens a new invoice draft whose key
            // is built from the new company and site ids.
            Assert.Equal(JsonHelper.S(company, "id"), h.Field<string>("WorkingCompany")); Assert.Equal("native-invoice:new-c" + JsonHelper.S(company, "id") + "-s" + JsonHelper.S(site, "id"), h.Field<string>("DraftKey"));
            // The enquiry already has an invoice, so a second convert-enquiry call throws.
            Assert.Throws<Exception>(() => h.Api.Action("convert-enquiry", JsonHelper.D("id", JsonHelper.Get(q, "id"))));
        }
    }

    [Fact] public void ACsvImportPreviewsWithoutWritingAndASecondImportSkipsWhatIsPresent() {
        // A demo harness exports its workspace site as CSV; the string outlives that harness and
        // is replayed into an empty one.
        string csv; using (var h = new Harness()) { var ws = h.State["workspace"]; csv = Encoding.UTF8.GetString(h.Api.Download("/api/export", "&company=" + JsonHelper.S(ws, "company_id") + "&site=" + JsonHelper.S(ws, "site_id"))); }
        using (var h = new Harness(false)) {
            // Preview counts the company, assets and records in the CSV but writes nothing, as the
            // empty lists below confirm.
            var preview = h.Api.Action("importCsv", JsonHelper.D("csv", csv, "preview", true));
            Assert.Equal("Harbour Cafe Group", JsonHelper.S(preview, "company")); Assert.Equal(5, JsonHelper.N(preview, "assets")); Assert.Equal(5, JsonHelper.N(preview, "records"));
            Assert.Empty(h.Rows("companies")); Assert.Empty(h.Rows("assets"));
            var done = h.Api.Action("importCsv", JsonHelper.D("csv", csv, "preview", false));
            Assert.Equal(5, h.Rows("assets").Count); Assert.Contains(h.Rows("assets"), a => JsonHelper.S(a, "number") == "T00002" && JsonHelper.S(JsonHelper.Get(a, "test_details"), "serial") == "L2002");
            Assert.Equal(JsonHelper.S(done, "company_id"), JsonHelper.S(h.Rows("companies").Single(), "id"));
            // The second import finds all five assets already present, skips them, and leaves the
            // count at five.
            var again = h.Api.Action("importCsv", JsonHelper.D("csv", csv, "preview", false)); Assert.Equal(5, JsonHelper.N(again, "skipped")); Assert.Equal(5, h.Rows("assets").Count);
            // A CSV whose only headers are a and b is rejected even in preview.
            Assert.Throws<Exception>(() => h.Api.Action("importCsv", JsonHelper.D("csv", "a,b\n1,2", "preview", true)));
        }
    }
}
}
