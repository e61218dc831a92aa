/*
 * Checks the tag page, printer choice, session setup, tag designer limits and saved drafts through
 * a harness around the main form. Each test stores settings through the harness API and refreshes
 * or navigates the form. Dialogs are driven inside Harness.WithDialog, and the results are read
 * from the labels, combo boxes, numeric boxes or grid rows that Harness.All finds, or from the
 * form and harness state.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using IxleNex;
using Xunit;

namespace ObroFen.Tests {
public class TagsTests {
    [Fact] public void TagPageShowsTheDesignThePrinterAndTheSavedDesigns() {
        using (var h = new Harness()) {
            // Only width, copies and rotation are changed, so the 30 mm in the expected label
            // comes from the default height.
            var design = TagDesigner.Defaults(); design["width"] = 62; design["copies"] = 2; design["rotation"] = 90;
            h.Api.Setting("tagTemplate", JsonHelper.D("name", "Zebra 62", "design", design)); h.Api.Setting("printSession", JsonHelper.D("printer", "Label-Printer"));
            // The page is built after RefreshState so that it shows the settings just stored.
            h.Form.RefreshState(); h.Form.Navigate("Tag Designer");
            var text = string.Join("\n", Harness.All(h.Form).OfType<Label>().Select(l => l.Text));
            Assert.Contains("62 × 30 mm · 2 copies · rotation 90°", text); Assert.Contains("Session printer: Label-Printer", text); Assert.Contains("Zebra 62", text);
            Assert.Contains(Harness.All(h.Form).OfType<Button>(), b => b.Text == "Open tag designer");
        }
    }

    [Fact] public void TheChosenPrinterIsTheOneDirectPrintReads() {
        using (var h = new Harness()) {
            h.Form.Navigate("Testing");
            // The printer is added to the dialog's list and chosen at index 0 before the button is
            // clicked.
            Harness.WithDialog(() => h.Call("ChooseTagPrinter"), f => { var box = Harness.All(f).OfType<ComboBox>().Single(); box.Items.Add("Label-Printer"); box.SelectedIndex = 0; Harness.All(f).OfType<Button>().Single(b => b.Text == "Use printer").PerformClick(); });
            Assert.Equal("Label-Printer", JsonHelper.S(h.Form.State["printSession"], "printer"));
            // The choice must reach both the form's own state and the state the harness reads.
            Assert.Equal("Label-Printer", JsonHelper.S(h.State["printSession"], "printer"));
        }
    }

    [Fact] public void AnOfflineSessionKeepsTheStoredDesignAndSetsTheWorkspace() {
        using (var h = new Harness()) {
            var design = TagDesigner.Defaults(); design["width"] = 70; h.Api.Setting("tagDesign", design); h.Form.RefreshState();
            // Row 1 is the second company, so starting the session on it is a real change of
            // workspace.
            var other = Convert.ToString(JsonHelper.Get(h.Rows("companies")[1], "id"));
            Harness.WithDialog(() => h.Call("SessionSetup"), f => {
                // The first combo is matched by Choice Id rather than by position. The third is
                // set to its first entry, after which the session printer is expected to be empty.
                var combos = Harness.All(f).OfType<ComboBox>().ToList(); combos[0].SelectedIndex = combos[0].Items.Cast<Choice>().ToList().FindIndex(c => c.Id == other); combos[2].SelectedIndex = 0;
                Harness.All(f).OfType<Button>().Single(b => b.Text == "Start session").PerformClick(); });
            Assert.Equal(other, JsonHelper.S(h.State["workspace"], "company_id")); Assert.Equal(other, h.Field<string>("WorkingCompany"));
            // The width of 70 stored before the session must survive it.
            Assert.Equal("", JsonHelper.S(h.State["printSession"], "printer")); Assert.Equal(70, JsonHelper.N(h.State["tagDesign"], "width"));
        }
    }

    [Fact] public void TheDesignerClampsSizeAndCopiesToItsLimits() {
        using (var h = new Harness()) {
            // Width 500, height 5 and copies 400 lie outside the limits. They must come back as
            // 300, 10 and 100 in the first, second and sixth numeric boxes.
            var design = TagDesigner.Defaults(); design["width"] = 500; design["height"] = 5; design["copies"] = 400; h.Api.Setting("tagDesign", design); h.Form.RefreshState();
            using (var d = new TagDesigner(h.Form, null, true)) { var numbers = Harness.All(d).OfType<NumericUpDown>().ToList(); Assert.Equal(300m, numbers[0].Value); Assert.Equal(10m, numbers[1].Value); Assert.Equal(100m, numbers[5].Value); }
        }
    }

    [Fact] public void SavedDraftsListsEachDraftAndOpensItOnItsOwnCompanyAndSite() {
        using (var h = new Harness()) {
            // The starting site is kept so that opening the draft can be shown to restore it after
            // another company is activated.
            var ws = h.State["workspace"]; var site = Convert.ToString(JsonHelper.Get(ws, "site_id"));
            h.Form.Navigate("Testing"); h.Inputs["description"].Text = "Half-filled kettle"; h.Form.SaveDraft(); var testKey = h.Field<string>("DraftKey");
            h.Call("NewInvoice"); h.Inputs["notes"].Text = "Half-filled invoice"; h.Form.SaveDraft();
            var other = h.Rows("companies")[1]; var otherSite = h.Rows("sites").First(s => JsonHelper.S(s, "company_id") == JsonHelper.S(other, "id"));
            // Both drafts were saved on the first company, so switching away checks that opening a
            // draft switches back to its own company and site.
            h.Call("ActivateCompany", JsonHelper.S(other, "id"), JsonHelper.S(otherSite, "id"));
            h.Form.Navigate("Saved Drafts"); var grid = Harness.All(h.Form).OfType<DataGridView>().Single(); Assert.Equal(2, grid.Rows.Count);
            // Each row's Tag holds the draft key. Column 0 shows the description and column 2 the
            // company the draft was saved on.
            var row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Tag == testKey); Assert.Equal("Half-filled kettle", row.Cells[0].Value); Assert.Equal("Harbour Cafe Group", row.Cells[2].Value);
            grid.CurrentCell = row.Cells[0]; h.Click("Open draft");
            Assert.Equal("Testing", h.Field<string>("Page")); Assert.Equal(site, JsonHelper.S(h.State["workspace"], "site_id")); Assert.Equal("Half-filled kettle", h.Inputs["description"].Text);
            // The invoice draft is found by its key prefix native-invoice rather than by its row
            // position.
            h.Form.Navigate("Saved Drafts"); grid = Harness.All(h.Form).OfType<DataGridView>().Single(); grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => ((string)r.Tag).StartsWith("native-invoice")).Cells[0]; h.Click("Open draft");
            Assert.Equal("Half-filled invoice", h.Inputs["notes"].Text);
            // Deleting whichever draft is in row 0 leaves exactly one entry in the drafts state.
            h.Form.Navigate("Saved Drafts"); grid = Harness.All(h.Form).OfType<DataGridView>().Single(); grid.CurrentCell = grid.Rows[0].Cells[0]; h.Click("Delete draft");
            Assert.Single(JsonHelper.Obj(h.State["drafts"]));
        }
    }
}
}
