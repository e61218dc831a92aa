/*
 * Tests the job completion workflow: drafts built from a template, the emergency-text check,
 * approval rules and locking, revised drafts, invoicing the work of an approved job, the
 * latest-result rule, and the reports page's exports. Jobs are created through the form or
 * directly through /api/jobapprove and /api/job, then read back from /api/state. Approval is
 * refused for a date range with no saved results and, under the empty template kind, for FAIL
 * results, and an approved job can no longer be saved in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using IxleNex;
using Xunit;

namespace ObroFen.Tests {
public class JobsTests {
    /// <summary>
    /// The job with the highest numeric id, taken as the most recently created.
    /// </summary>
    static System.Collections.Generic.Dictionary<string,object> Job(Harness h) { return h.Rows("jobs").OrderByDescending(j => JsonHelper.N(j, "id")).First(); }
    static string Detail(object job, string key) { return JsonHelper.S(JsonHelper.Get(job, "details"), key); }
    /// <summary>
    /// Approves a new job directly, with an empty id, for the workspace site over from to to, dated
    /// to, with filled details and no hazards; kind picks the template. Returns the action's
    /// result, which callers keep as the job id.
    /// </summary>
    static object Approve(Harness h, string from, string to, string kind = "") { var ws = h.State["workspace"]; return h.Api.Action("/api/jobapprove", JsonHelper.D("id", "", "company_id", JsonHelper.S(ws, "company_id"), "site_id", JsonHelper.S(ws, "site_id"), "date", to, "from", from, "to", to, "scope", "Test", "details", JsonHelper.D("emergency", "Sam", "approver", "Alex", "qualification", "Lic", "references", "AS/NZS 3760", "declaration", "OK"), "hazards", new object[0], "templateKind", kind)); }

    [Fact] public void AFireJobDraftKeepsItsTemplateAndReopensWithItsValues() {
        using (var h = new Harness()) {
            // The fire template prefills the contact, the standard and the approver.
            h.Form.Navigate("Job Completion"); h.Call("JobForm", null, "fire");
            Assert.StartsWith("Site contact Sam Lee 07 5555 0111", h.Inputs["emergency"].Text); Assert.Equal("AS 1851", h.Inputs["references"].Text); Assert.Equal("Alex Tester", h.Inputs["approver"].Text);
            h.Inputs["scope"].Text = "Six-monthly extinguisher service"; h.Click("Save JSA / draft");
            // Saving a draft keeps the page on Job Completion and records the template kind.
            var job = Job(h); Assert.Equal("fire", Detail(job, "templateKind")); Assert.Equal("draft", JsonHelper.S(job, "status")); Assert.Equal("Job Completion", h.Field<string>("Page"));
            // details carries a nested details object with the same from date and a company object
            // with the demo company's name.
            Assert.Equal(Detail(job, "from"), JsonHelper.S(JsonHelper.Get(JsonHelper.Get(job, "details"), "details"), "from")); Assert.Equal("Harbour Cafe Group", JsonHelper.S(JsonHelper.Get(JsonHelper.Get(job, "details"), "company"), "name"));
            // Edit draft reopens the selected draft with its scope and three grid rows.
            var grid = Harness.All(h.Form).OfType<DataGridView>().Single(); grid.Rows[0].Selected = true; h.Click("Edit draft");
            Assert.Equal("Six-monthly extinguisher service", h.Inputs["scope"].Text); Assert.Equal(3, h.Field<DataGridView>("ActiveGrid").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            // Each document kind renders as a PDF for the same draft.
            foreach (var kind in new[] { "jsa", "certificate", "report" }) Assert.Equal("%PDF-", Encoding.ASCII.GetString(h.Api.Download("/api/pdf", "&kind=" + kind + "&id=" + JsonHelper.S(job, "id")), 0, 5));
        }
    }

    [Fact] public void ThePlaceholderEmergencyTextIsRefusedAndHighlighted() {
        using (var h = new Harness()) {
            // This is the placeholder sentence the check refuses.
            h.Form.Navigate("Job Completion"); h.Call("JobForm", null, "electrical"); h.Inputs["emergency"].Text = "Confirm site contact, phone and assembly point on arrival.";
            h.Click("Approve completion certificate");
            // Approving only highlights the field and saves nothing; saving the draft throws with
            // the reason.
            Assert.Equal(System.Drawing.Color.MistyRose, h.Inputs["emergency"].BackColor); Assert.Empty(h.Rows("jobs"));
            Assert.Contains("Replace the emergency template", Assert.Throws<Exception>(() => h.Click("Save JSA / draft")).Message);
        }
    }

    [Fact] public void ApprovalNeedsResultsAndNoFailAndLocksTheJob() {
        using (var h = new Harness()) {
            // A 2020 range holds no saved results, so approval is refused.
            Assert.Contains("no saved results", Assert.Throws<Exception>(() => Approve(h, "2020-01-01", "2020-01-31")).Message);
            // Today's range has the demo results, so approval succeeds and returns the new id.
            var today = DateTime.Today.ToString("yyyy-MM-dd"); var id = Approve(h, today, today); var job = Job(h);
            Assert.Equal("approved", JsonHelper.S(job, "status"));
            // Once approved, a save through /api/job with that id is rejected.
            Assert.Contains("Only draft certificates", Assert.Throws<Exception>(() => h.Api.Action("/api/job", JsonHelper.D("id", id, "site_id", JsonHelper.S(job, "site_id")))).Message);
            h.Form.RefreshState(); h.Form.Navigate("Job Completion"); var grid = Harness.All(h.Form).OfType<DataGridView>().Single(); grid.Rows[0].Selected = true;
            Assert.Contains("Only draft certificates", Assert.Throws<Exception>(() => h.Click("Edit draft")).Message);
            // A revised draft is a new job whose scope is prefixed with Revision of and the
            // original number, copying from and approver, while the original stays approved.
            h.Click("Create revised draft"); var revision = Job(h);
            Assert.Equal("draft", JsonHelper.S(revision, "status")); Assert.Equal("Revision of " + JsonHelper.S(job, "number") + " — Test", Detail(revision, "scope")); Assert.Equal(Detail(job, "from"), Detail(revision, "from")); Assert.Equal("Alex", Detail(revision, "approver"));
            Assert.Equal("approved", JsonHelper.S(h.Rows("jobs").Single(j => JsonHelper.S(j, "id") == JsonHelper.S(job, "id")), "status"));
        }
    }

    [Fact] public void AnApprovedJobInvoicesItsCompletedWorkAndListsItsInvoices() {
        using (var h = new Harness()) {
            // Creates one approved job and one saved through /api/job without approval.
            var today = DateTime.Today.ToString("yyyy-MM-dd"); Approve(h, today, today); h.Api.Action("/api/job", JsonHelper.D("site_id", JsonHelper.S(h.State["workspace"], "site_id"), "date", today, "from", today, "to", today, "scope", "Not approved")); h.Form.RefreshState(); h.Form.Navigate("Job Completion");
            // Row 1 holds the unapproved job here, and invoicing it is refused.
            Harness.All(h.Form).OfType<DataGridView>().Single().Rows[1].Selected = true; Assert.Contains("Approve this job completion", Assert.Throws<Exception>(() => h.Click("Invoice completed work")).Message);
            h.Form.Navigate("Job Completion"); var grid = Harness.All(h.Form).OfType<DataGridView>().Single(); grid.Rows[0].Selected = true; h.Click("Invoice completed work");
            // The invoice notes name the report range, and the grid holds two lines of completed
            // work.
            Assert.Equal("Service report " + today + " to " + today, h.Inputs["notes"].Text); Assert.Equal(2, h.Field<DataGridView>("ActiveGrid").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            h.Click("Save invoice  Ctrl+S"); h.Form.Navigate("Job Completion"); Harness.All(h.Form).OfType<DataGridView>().Single().Rows[0].Selected = true; h.Click("Job invoices");
            // Job invoices lists exactly the one invoice saved from this job.
            Assert.Equal(1, Harness.All(h.Form).OfType<DataGridView>().Single().Rows.Count);
        }
    }

    [Fact] public void TheLatestResultOfEachAssetDecidesApproval() {
        using (var h = new Harness()) {
            var ws = h.State["workspace"]; var kettle = h.Rows("assets")[0]; var today = DateTime.Today.ToString("yyyy-MM-dd");
            // Re-records a result for today on the first demo asset, with profile D and a failure
            // note.
            Func<string, object> retest = r => h.Api.Action("test", JsonHelper.D("id", JsonHelper.Get(kettle, "id"), "company_id", JsonHelper.S(ws, "company_id"), "site_id", JsonHelper.S(ws, "site_id"), "description", "Kettle", "type", "Class I", "profile", "D", "result", r, "failure", "Live to earth", "date", today, "due", ""));
            // A FAIL blocks approval under the empty template kind, yet the fire template still
            // approves.
            retest("FAIL"); Assert.Contains("FAIL results", Assert.Throws<Exception>(() => Approve(h, today, today)).Message); Approve(h, today, today, "fire");
            // A later PASS replaces the FAIL as the latest result, so approval goes through.
            retest("PASS"); Approve(h, today, today);
            // LatestResults pairs each asset, Item1, with its latest test, Item2, in the range.
            var latest = h.Api.LatestResults(JsonHelper.S(ws, "site_id"), today, today, "").Single(x => JsonHelper.S(x.Item1, "id") == JsonHelper.S(kettle, "id"));
            Assert.Equal("PASS", JsonHelper.S(latest.Item2, "result"));
        }
    }

    [Fact] public void ReportsSaveAServiceReportAndTheRegisterExports() {
        using (var h = new Harness()) {
            // From is set a month back; the service report PDF lands in the exports folder.
            h.Form.Navigate("Reports"); h.Inputs["from"].Text = DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd"); h.Click("Service report PDF");
            var file = Directory.GetFiles(h.Exports, "Service report*.pdf").Single(); Assert.Equal("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 5));
            h.Click("Asset list (Excel)"); h.Click("Site CSV"); Assert.True(File.Exists(Path.Combine(h.Exports, "Site assets.csv")));
            // A to date before from makes the report throw.
            h.Inputs["to"].Text = "2000-01-01"; Assert.Throws<Exception>(() => h.Click("Service report PDF"));
        }
    }
}
}
