/*
 * Covers electrical and fire testing, due-date rules, recall and retest, the asset register,
 * deletion and restore, exports and keyboard shortcuts. Each test opens a fresh harness, navigates
 * to a page, fills inputs by key and calls form members by name through the harness. It then
 * checks the selected asset, the stored rows or the state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using IxleNex;
using Xunit;

namespace ObroFen.Tests {
public class TestingTests {
    /// <summary>
    /// A null result skips SetResult and leaves the result unset, which the refusal and shortcut
    /// tests rely on.
    /// </summary>
    static void Fill(Harness h, string description, string result) { h.Inputs["description"].Text = description; if (result != null) h.Call("SetResult", result); }

    [Fact] public void ElectricalTestCreatesANumberedAssetAndClearsItsDraft() {
        using (var h = new Harness()) {
            // The draft key is read before saving, and the draft is stored so that the save can be
            // shown to remove it.
            h.Form.Navigate("Testing"); var key = h.Field<string>("DraftKey"); Fill(h, "Microwave", "PASS"); h.Inputs["serial"].Text = "MW-77"; h.Form.SaveDraft();
            // The two spaces before Ctrl+S are part of the button text passed to Click.
            h.Click("Save  Ctrl+S");
            // Electrical numbers are T followed by exactly five digits.
            var a = h.Form.SelectedAsset; Assert.Matches("^T\\d{5}$", JsonHelper.S(a, "number"));
            Assert.Equal("PASS", JsonHelper.S(JsonHelper.Get(a, "test_details"), "result")); Assert.Equal("MW-77", JsonHelper.S(JsonHelper.Get(a, "test_details"), "serial"));
            Assert.Null(JsonHelper.Get(h.State["drafts"], key));
            // A tests row must link this asset's id and the electrical method in its payload.
            Assert.Contains(h.Rows("tests"), t => JsonHelper.S(JsonHelper.Get(t, "payload"), "asset_id") == JsonHelper.S(a, "id") && JsonHelper.S(JsonHelper.Get(t, "payload"), "test_method") == "electrical");
            // An operator is recorded even though the test never enters one.
            Assert.Equal("Alex Tester", JsonHelper.S(JsonHelper.Get(a, "test_details"), "operator"));
        }
    }

    [Fact] public void SavingIsRefusedWithoutAResultOrWithAFailAndNoReason() {
        using (var h = new Harness()) {
            h.Form.Navigate("Testing"); Fill(h, "Toaster", null);
            Assert.Contains("Result", Assert.Throws<Exception>(() => h.Click("Save  Ctrl+S")).Message);
            // After FAIL, the failure box's container is shown and is at least 28 pixels taller
            // than the box.
            h.Call("SetResult", "FAIL"); Assert.True(h.Inputs["failure"].Parent.Visible); Assert.True(h.Inputs["failure"].Parent.Height >= h.Inputs["failure"].Height + 28);
            Assert.Contains(Harness.All(h.Form).OfType<Button>(), b => b.Text == "Recall existing asset" && !b.IsDisposed);
            Assert.Contains("Failure / defect reason", Assert.Throws<Exception>(() => h.Click("Save  Ctrl+S")).Message);
            // The API refuses a FAIL without a failure reason on its own, not only through the
            // form.
            Assert.Throws<Exception>(() => h.Api.Action("test", JsonHelper.D("company_id", JsonHelper.S(h.State["workspace"], "company_id"), "site_id", JsonHelper.S(h.State["workspace"], "site_id"), "description", "X", "result", "FAIL", "date", "2026-01-01", "due", "2027-01-01")));
            h.Inputs["failure"].Text = "Cracked case"; h.Click("Save  Ctrl+S");
            Assert.Equal("FAIL", JsonHelper.S(h.Form.SelectedAsset, "result"));
        }
    }

    [Fact] public void DueDatesFollowTheProfileTheFireTypeOrTheIntervalAndAnEnteredDateIsKept() {
        using (var h = new Harness()) {
            h.Form.Navigate("Testing"); var profile = (ComboBox)h.Inputs["profile"]; profile.SelectedIndex = profile.Items.Cast<Choice>().ToList().FindIndex(c => c.Id == "D");
            // With due cleared, moving the date to 2026-01-30 recomputes due as 2031-01-30, five
            // years on for profile D.
            h.Inputs["date"].Text = "2026-01-31"; h.Inputs["due"].Text = ""; h.Inputs["date"].Text = "2026-01-30";
            Assert.Equal("2031-01-30", h.Inputs["due"].Text);
            // A due date typed by hand is kept when the test date changes afterwards.
            h.Inputs["due"].Text = "2026-06-01"; h.Inputs["date"].Text = "2026-02-01"; Assert.Equal("2026-06-01", h.Inputs["due"].Text);
            // With detailed fire off and no type chosen, 2026-03-31 gives 2026-09-30: six months
            // on, with the day dropped to 30 because September has no 31st.
            h.Set("DetailedFire", false); h.Form.Navigate("Fire Safety"); Fill(h, "CO2 3.5", "PASS"); h.Inputs["date"].Text = "2026-03-31";
            h.Click("Save"); Assert.Equal("2026-09-30", JsonHelper.S(h.Form.SelectedAsset, "due"));
            // Clearing the selected asset starts a new record, and an interval of 3 takes
            // 2026-03-01 to 2026-06-01.
            h.Form.SelectedAsset = null; h.Form.Navigate("Fire Safety"); Fill(h, "Blanket", "PASS"); h.Inputs["date"].Text = "2026-03-01"; var interval = (ComboBox)h.Inputs["interval"]; interval.SelectedIndex = interval.Items.Cast<Choice>().ToList().FindIndex(c => c.Id == "3");
            Assert.Equal("2026-06-01", h.Inputs["due"].Text);
        }
    }

    [Fact] public void DetailedFireServiceKeepsTheChecklistUnderFireDetails() {
        using (var h = new Harness()) {
            h.Set("DetailedFire", true); h.Form.Navigate("Fire Safety"); Fill(h, "Hose reel 1", "PASS");
            // Switching from blanket to hose reel must leave exactly one Procedure label, the hose
            // reel's, so the previous type's text is replaced rather than added to.
            var type = (ComboBox)h.Inputs["type"]; type.SelectedIndex = type.Items.Cast<Choice>().ToList().FindIndex(c => c.Id == "Fire blanket"); type.SelectedIndex = type.Items.Cast<Choice>().ToList().FindIndex(c => c.Id == "Fire hose reel");
            Assert.Equal(new[] { "Procedure: " + JsonHelper.S(JsonHelper.Get(h.State["fireConfig"], "Fire hose reel"), "procedure") }, Harness.All(h.Form).OfType<Label>().Where(l => l.Text.StartsWith("Procedure: ")).Select(l => l.Text));
            // Detailed service requires a service level before it can be saved.
            Assert.Contains("Service level", Assert.Throws<Exception>(() => h.Click("Save  Ctrl+S")).Message);
            h.Inputs["procedureReference"].Text = "AS 1851 s9"; h.Inputs["serviceLevel"].Text = "Six-monthly"; ((ComboBox)h.Inputs["serviceStatus"]).SelectedIndex = 0;
            // Cell 1 of the first checklist row holds that item's result.
            var grid = Harness.All(h.Form).OfType<DataGridView>().First(); grid.Rows[0].Cells[1].Value = "PASS";
            h.Click("Save  Ctrl+S");
            // The fire details are saved under test_details.fire, and the asset's required test
            // becomes fire.
            var fire = JsonHelper.Get(JsonHelper.Get(h.Form.SelectedAsset, "test_details"), "fire");
            Assert.Equal("AS 1851 s9", JsonHelper.S(fire, "procedureReference"));
            Assert.Equal("PASS", JsonHelper.S(JsonHelper.Rows(JsonHelper.Get(fire, "checklist"))[0], "Result"));
            Assert.Equal("fire", JsonHelper.S(h.Form.SelectedAsset, "required_test"));
        }
    }

    [Fact] public void ARecalledAssetIsRetestedAndItsHistoryHasTwoRecords() {
        using (var h = new Harness()) {
            // Match finds the kettle from a lower-case number and the lead from an L-prefixed
            // code.
            var recall = new RecallForm(h.Api); var kettle = recall.Match("t00001"); Assert.Equal("Kettle", JsonHelper.S(kettle, "description"));
            Assert.Equal("Extension lead 10 m", JsonHelper.S(recall.Match("L2002"), "description")); recall.Dispose();
            // Retest with false clears the result and sets the date to today, so saving adds a
            // second record to the same asset.
            h.Form.SelectedAsset = kettle; h.Call("Retest", false);
            Assert.Equal("", ((ComboBox)h.Inputs["result"]).Text); Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), h.Inputs["date"].Text);
            h.Call("SetResult", "PASS"); h.Inputs["due"].Text = "2027-01-01"; h.Click("Save  Ctrl+S");
            // History holds the original record and the retest, with the retest first.
            var history = h.Api.History(JsonHelper.S(kettle, "id")); Assert.Equal(2, history.Count); Assert.Equal("2027-01-01", JsonHelper.S(history[0], "due"));
            Assert.Contains("Due: 2027-01-01", (string)h.Call("HistoryText", h.Form.SelectedAsset));
        }
    }

    [Fact] public void RegisterSearchesBySerialFiltersFailedAndPagesAHundredAtATime() {
        using (var h = new Harness()) {
            var ws = h.State["workspace"];
            // Adds 105 assets, Lead 0 to Lead 104, with only Lead 7 failed. Together with the five
            // already listed this makes 110, so the register shows 100 rows and the next page
            // shows 10.
            for (int i = 0; i < 105; i++) h.Api.Action("test", JsonHelper.D("company_id", JsonHelper.S(ws, "company_id"), "site_id", JsonHelper.S(ws, "site_id"), "description", "Lead " + i, "type", "Class I", "profile", "C", "serial", "S-" + i, "result", i == 7 ? "FAIL" : "PASS", "failure", "Frayed", "date", "2026-01-01", "due", ""));
            h.Form.RefreshState(); h.Form.Navigate("Asset Register");
            var grid = Harness.All(h.Form).OfType<DataGridView>().Single(); Assert.Equal(100, grid.Rows.Count);
            h.Click("Next"); Assert.Equal(10, grid.Rows.Count);
            var filters = Harness.All(h.Form).OfType<ComboBox>().ToList(); filters[0].SelectedItem = "Failed";
            Assert.Equal(new[] { "Lead 7" }, grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[1].Value)));
            filters[0].SelectedItem = "All statuses"; filters[1].SelectedItem = "Fire Safety"; Assert.Equal(2, grid.Rows.Count);
            // The search applies after a delay, so the loop pumps Windows messages for 600 ms
            // before checking.
            filters[1].SelectedItem = "All equipment"; h.Inputs["search"].Text = "S-42"; var t0 = DateTime.Now; while ((DateTime.Now - t0).TotalMilliseconds < 600) Application.DoEvents();
            // Among S-0 to S-104, only S-42 contains the searched text, so exactly one row
            // remains.
            Assert.Equal("Lead 42", Convert.ToString(grid.Rows[0].Cells[1].Value)); Assert.Equal(1, grid.Rows.Count);
        }
    }

    [Fact] public void ADeletedAssetLeavesTheRegisterAndIsRestored() {
        using (var h = new Harness()) {
            // Deleting the first asset removes it from the rows. The deleted list then holds just
            // that one, and restoring it brings the count back and returns to the register.
            int before = h.Rows("assets").Count; h.Form.SelectedAsset = h.Rows("assets")[0];
            h.Call("Delete"); Assert.Equal(before - 1, h.Rows("assets").Count);
            h.Call("DeletedAssets"); var grid = Harness.All(h.Form).OfType<DataGridView>().Single(); Assert.Equal(1, grid.Rows.Count); grid.Rows[0].Selected = true;
            h.Click("Restore asset"); Assert.Equal(before, h.Rows("assets").Count); Assert.Equal("Asset Register", h.Field<string>("Page"));
        }
    }

    [Fact] public void ExportsWriteTheListWorkbookTheDetailedWorkbookAndTheSiteCsv() {
        using (var h = new Harness()) {
            h.Form.Navigate("Asset Register"); h.Click("Export asset list"); h.Click("Detailed Excel"); h.Click("Export site CSV");
            // The xlsx files are zip packages, and the detailed one must carry serviceStatus among
            // its shared strings.
            using (var zip = ZipFile.OpenRead(Path.Combine(h.Exports, "Asset List.xlsx"))) Assert.Contains(zip.Entries, e => e.FullName.StartsWith("xl/worksheets/"));
            using (var zip = ZipFile.OpenRead(Path.Combine(h.Exports, "Detailed asset register.xlsx"))) using (var r = new StreamReader(zip.Entries.First(e => e.FullName == "xl/sharedStrings.xml").Open())) Assert.Contains("serviceStatus", r.ReadToEnd());
            // Six lines are the header plus one row for each of the site's five assets.
            var csv = File.ReadAllLines(Path.Combine(h.Exports, "Site assets.csv")); Assert.StartsWith("company,site,number", csv[0]); Assert.Equal(6, csv.Length); Assert.Contains("Harbour Cafe Group", csv[1]);
            // No .obrofen-*.tmp file may remain after any of the exports.
            Assert.Empty(Directory.GetFiles(h.Exports, ".obrofen-*.tmp"));
        }
    }

    [Fact] public void AnExportHeldOpenKeepsItsBytesAndLeavesNoTemporaryFile() {
        using (var h = new Harness()) {
            var path = Path.Combine(h.Folder, "x.pdf"); h.Call("WriteExportFile", path, new byte[] { 1, 2 });
            // While another handle holds the file with FileShare.None, the write fails with an
            // IOException and the old two bytes stay. Once the handle closes, the next write
            // replaces them and no temporary file is left.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) Assert.ThrowsAny<IOException>(() => h.Call("WriteExportFile", path, new byte[] { 9 }));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(path)); h.Call("WriteExportFile", path, new byte[] { 3 }); Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(path));
            Assert.Empty(Directory.GetFiles(h.Folder, ".obrofen-*.tmp"));
        }
    }

    [Fact] public void FireProceduresEditAddAndKeepAtLeastOneType() {
        using (var h = new Harness()) {
            // Saving 3 months updates the Portable fire extinguisher entry, which is the type the
            // procedures dialog edits here.
            h.Form.Navigate("Fire Safety"); h.Call("FireProcedures"); h.Inputs["months"].Text = "3"; h.Click("Save procedure");
            Assert.Equal(3, JsonHelper.N(JsonHelper.Get(h.State["fireConfig"], "Portable fire extinguisher"), "months"));
            // Checks are split on line breaks, so two lines become two stored checks.
            h.Call("FireProcedures"); h.Inputs["fireName"].Text = "Fire door"; h.Inputs["checks"].Text = "Closes\r\nLatches"; h.Click("Add as new type");
            Assert.Equal(new[] { "Closes", "Latches" }, JsonHelper.Strings(JsonHelper.Get(JsonHelper.Get(h.State["fireConfig"], "Fire door"), "checks")));
            // An empty fireConfig is refused, so at least one fire type has to remain.
            Assert.Throws<Exception>(() => h.Api.Setting("fireConfig", JsonHelper.D()));
        }
    }

    [Fact] public void ShortcutsClickTheButtonsTheLegendNames() {
        using (var h = new Harness()) {
            h.Form.Navigate("Testing"); Fill(h, "Heater", null);
            // Ctrl+R sets PASS, Ctrl+S saves the asset and Ctrl+L opens the register, the same
            // actions as the buttons named in the legend.
            h.Call("Shortcuts", h.Form, new KeyEventArgs(Keys.Control | Keys.R)); Assert.Equal("PASS", ((ComboBox)h.Inputs["result"]).Text);
            h.Call("Shortcuts", h.Form, new KeyEventArgs(Keys.Control | Keys.S)); Assert.Equal("Heater", JsonHelper.S(h.Form.SelectedAsset, "description"));
            h.Call("Shortcuts", h.Form, new KeyEventArgs(Keys.Control | Keys.L)); Assert.Equal("Asset Register", h.Field<string>("Page"));
        }
    }
}
}
