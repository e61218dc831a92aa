/*
 * Exercises the main form and LocalApi end to end through a test Harness. The tests cover business
 * setup, opening another company's site, deleting and restoring a company, persistence and backup
 * restore, the keys of State, demo seeding and id order, drafts and tag templates, and
 * JsonHelper's text reads. A Harness built with false starts from an empty folder; the others
 * start from a store with two companies. Most tests set inputs and click buttons by their text,
 * then read the results back from State.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IxleNex;
using Xunit;

namespace ObroFen.Tests {
public class CoreTests {
    /// <summary>
    /// A data URL of a small PNG image, used as the logo and expected back unchanged from the
    /// store.
    /// </summary>
    const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAFklEQVQI12P8z8DAwMDAxMDAwMDAAAANHQEDasKb6QAAAABJRU5ErkJggg==";

    /// <summary>
    /// An empty folder opens on Business settings. Saving must store the name, show the trading
    /// name as the brand, load the logo image and keep the data URL as given.
    /// </summary>
    [Fact] public void EmptyFolderOpensOnSettingsAndSavesTheBusinessWithItsLogo() {
        using (var h = new Harness(false)) {
            Assert.Equal("Business settings", h.Field<Label>("Title").Text);
            h.Inputs["business"].Text = "Spark Test Pty Ltd"; h.Inputs["trading"].Text = "Spark Test"; h.Set("LogoData", Png);
            h.Click("Save business profile");
            Assert.Equal("Spark Test Pty Ltd", JsonHelper.S(h.State["business"], "business"));
            Assert.Equal("Spark Test", h.Field<Label>("Brand").Text);
            Assert.NotNull(h.Field<PictureBox>("Logo").Image);
            Assert.Equal(Png, JsonHelper.S(h.State["business"], "logo"));
        }
    }

    [Fact] public void CompaniesPageOpensTheChosenSiteFileAndRefusesASiteWithoutCompany() {
        using (var h = new Harness()) {
            // The company and site are created through the API, so State is refreshed before the
            // Companies page is built.
            var other = h.Api.Action("company", JsonHelper.D("id", null, "name", "Other Co", "details", JsonHelper.D("phone", "0400 000 000")));
            var site = h.Api.Action("site", JsonHelper.D("company_id", other, "name", "Other yard"));
            h.Form.RefreshState(); h.Form.Navigate("Companies");
            // Selects the new company by matching Choice ids; the company's label must then show
            // its phone.
            var company = (ComboBox)h.Inputs["company_id"]; company.SelectedIndex = company.Items.Cast<Choice>().ToList().FindIndex(c => c.Id == Convert.ToString(other));
            Assert.Contains("0400 000 000", Harness.All(h.Form).OfType<Label>().First(l => l.Text.StartsWith("  Other Co")).Text);
            var sites = (ComboBox)h.Inputs["site_id"]; sites.SelectedIndex = 0; // "Choose site" activates nothing
            sites.SelectedIndex = sites.Items.Cast<Choice>().ToList().FindIndex(c => c.Id == Convert.ToString(site));
            // Opening the site file must land on the dashboard with the new company as the working
            // company and the site's label shown.
            h.Click("Open site file");
            Assert.Equal("Dashboard", h.Field<string>("Page"));
            Assert.Equal(Convert.ToString(other), h.Field<string>("WorkingCompany"));
            Assert.Contains(Harness.All(h.Form).OfType<Label>(), l => l.Text.StartsWith("Other yard"));
            // With no working company, SiteDialog must refuse with this exact message.
            h.Set("WorkingCompany", ""); h.Form.Navigate("Companies");
            var ex = Assert.Throws<Exception>(() => h.Call("SiteDialog", "", null));
            Assert.Equal("Select a company first.", ex.Message);
        }
    }

    [Fact] public void DeletedCompanyIsListedAndRestoredWithItsSitesAndAssets() {
        using (var h = new Harness()) {
            // The first company's id and the asset count are recorded before the delete. The later
            // Assert.Empty means every seeded asset belongs to that company, so the restore must
            // bring the full count back.
            var company = JsonHelper.Get(h.Rows("companies")[0], "id"); int assets = h.Rows("assets").Count;
            // The second company becomes the working one, so the first can be deleted.
            h.Set("WorkingCompany", JsonHelper.S(h.Rows("companies")[1], "id")); h.Form.Navigate("Companies");
            var box = (ComboBox)h.Inputs["company_id"]; box.SelectedIndex = box.Items.Cast<Choice>().ToList().FindIndex(c => c.Id == Convert.ToString(company));
            // Delete company asks for confirmation; WithDialog answers it by clicking Yes, with
            // the & mnemonic removed from the button text.
            h.Click("Manage / delete ▸"); Harness.WithDialog(() => h.Click("Delete company"), f => Harness.All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick());
            Assert.DoesNotContain(h.Rows("sites"), s => JsonHelper.S(s, "company_id") == Convert.ToString(company));
            Assert.Empty(h.Rows("assets"));
            // The deleted companies page must hold exactly one grid, whose first row is the
            // deleted company.
            h.Form.RefreshState(); h.Call("DeletedCompanies");
            var grid = Harness.All(h.Form).OfType<DataGridView>().Single(); grid.Rows[0].Selected = true;
            h.Click("Restore company");
            Assert.Contains(h.Rows("companies"), c => JsonHelper.S(c, "id") == Convert.ToString(company));
            Assert.Equal(assets, h.Rows("assets").Count); Assert.Empty(h.Rows("archivedCompanies"));
        }
    }

    [Fact] public void RecordsSurviveARestartAndABackupRestoreUndoesLaterChanges() {
        using (var h = new Harness()) {
            // The backup is downloaded before the later change, so restoring it must remove the
            // company added afterwards.
            var backup = Path.Combine(h.Folder, "backup.json"); File.WriteAllBytes(backup, h.Api.Download("/api/backup", ""));
            h.Api.Action("company", JsonHelper.D("name", "After backup"));
            // A new LocalApi reads the folder again, so finding the company proves it was stored,
            // not just held in memory.
            h.Api.Dispose(); h.Api.Dispose(); h.Api = new LocalApi();
            Assert.Contains(h.Rows("companies"), c => JsonHelper.S(c, "name") == "After backup");
            h.Api.Restore(backup);
            Assert.DoesNotContain(h.Rows("companies"), c => JsonHelper.S(c, "name") == "After backup");
            // A JSON file without the store's contents must be refused by Restore.
            File.WriteAllText(backup, "{\"hello\":1}");
            Assert.Throws<Exception>(() => h.Api.Restore(backup));
        }
    }

    [Fact] public void StateHasEveryKeyAndIsAFreshCopy() {
        using (var h = new Harness(false)) {
            // Every listed key must exist even on an empty store, and the profiles must include
            // code C at 12 months.
            var s = h.State; foreach (var k in new[] { "business", "companies", "archivedCompanies", "sites", "assets", "tests", "invoices", "invoiceRevisions", "crm", "jobs", "drafts", "workspace", "printSession", "tagDesign", "tagTemplates", "fireConfig", "profiles" }) Assert.True(s.ContainsKey(k), k);
            Assert.Contains(JsonHelper.Rows(s["profiles"]), p => JsonHelper.S(p, "code") == "C" && JsonHelper.N(p, "months") == 12);
            // Writing into the returned drafts must not show up in the next State read, so each
            // read returns a fresh copy.
            JsonHelper.Obj(s["drafts"])["x"] = 1; Assert.Empty(JsonHelper.Obj(h.State["drafts"]));
        }
    }

    [Fact] public void DemoSeedsOnlyAnEmptyStoreAndIdsIncrease() {
        using (var h = new Harness()) {
            int companies = h.Rows("companies").Count; Assert.Equal(2, companies);
            // Once the store holds companies, the demo action returns false and adds nothing.
            Assert.Equal(false, h.Api.Action("demo", JsonHelper.D()));
            Assert.Equal(companies, h.Rows("companies").Count);
            var first = JsonHelper.Get(h.Rows("sites")[0], "id"); Assert.Contains(h.Rows("assets"), a => JsonHelper.S(a, "site_id") == Convert.ToString(first));
            // Seeded assets are dated today, in yyyy-MM-dd form.
            Assert.All(h.Rows("assets"), a => Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), JsonHelper.S(a, "date")));
            // New ids increase and start above the two seeded companies. Saving with an existing
            // id returns that id rather than a new one.
            var a1 = Convert.ToInt32(h.Api.Action("company", JsonHelper.D("name", "A"))); var a2 = Convert.ToInt32(h.Api.Action("company", JsonHelper.D("name", "B")));
            Assert.True(a2 > a1 && a1 > 2);
            Assert.Equal(a1, Convert.ToInt32(h.Api.Action("company", JsonHelper.D("id", a1, "name", "A2"))));
        }
    }

    [Fact] public void OneStoredValueFillsBothShapesOfADatum() {
        using (var h = new Harness()) {
            // An electrical asset's top-level result, due and date must equal result, next_due and
            // test_date in test_details. Only fire assets carry a fire section.
            var a = h.Rows("assets").First(x => JsonHelper.S(x, "required_test") == "electrical"); var td = JsonHelper.Get(a, "test_details");
            Assert.Equal(JsonHelper.S(a, "result"), JsonHelper.S(td, "result")); Assert.Equal(JsonHelper.S(a, "due"), JsonHelper.S(td, "next_due")); Assert.Equal(JsonHelper.S(a, "date"), JsonHelper.S(td, "test_date"));
            Assert.Null(JsonHelper.Get(td, "fire"));
            Assert.NotNull(JsonHelper.Get(JsonHelper.Get(h.Rows("assets").First(x => JsonHelper.S(x, "required_test") == "fire"), "test_details"), "fire"));
            // Blank, called by name on the first seeded company, must return its phone.
            Assert.Equal("07 5555 0111", h.Call("Blank", h.Rows("companies")[0], "phone"));
        }
    }

    [Fact] public void DraftIsStoredAndANullDraftRemovesIt() {
        using (var h = new Harness()) {
            // A draft is stored under its key, and its values are read back through that key.
            h.Api.Setting("draft", JsonHelper.D("key", "native-test:new-c1-s1", "draft", JsonHelper.D("native", true, "values", JsonHelper.D("description", "Kettle"))));
            Assert.Equal("Kettle", JsonHelper.S(JsonHelper.Get(JsonHelper.Get(h.State["drafts"], "native-test:new-c1-s1"), "values"), "description"));
            // Storing a null draft under the same key removes the entry.
            h.Api.Setting("draft", JsonHelper.D("key", "native-test:new-c1-s1", "draft", null));
            Assert.Empty(JsonHelper.Obj(h.State["drafts"]));
            // A named tag template is stored under its name and read back by it.
            h.Api.Setting("tagTemplate", JsonHelper.D("name", "Small", "design", JsonHelper.D("width", 40)));
            Assert.Equal(40, JsonHelper.N(JsonHelper.Get(h.State["tagTemplates"], "Small"), "width"));
        }
    }

    [Fact] public void ChoiceIdIsReadByNameAndFlagsReadTrue() {
        // S reads a Choice's id by property name; a boolean reads as "True" and a double keeps its
        // decimal text.
        Assert.Equal("7", JsonHelper.S(new Choice("7", "Site"), "id"));
        Assert.Equal("True", JsonHelper.S(JsonHelper.D("done", true), "done"));
        Assert.Equal("19.95", JsonHelper.S(JsonHelper.D("p", 19.95), "p"));
        // Rows of null is an empty list, and Obj returns a dictionary itself, not a copy.
        Assert.Empty(JsonHelper.Rows(null)); var d = JsonHelper.D(); Assert.Same(d, JsonHelper.Obj(d));
    }
}
}
