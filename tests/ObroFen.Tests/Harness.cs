/*
 * Gives each test an isolated LocalApi on its own temporary OBROFEN_DATA folder, optionally seeded
 * with demo data and a workspace, plus a lazily shown off-screen MainForm on the same API. Tests
 * reach the form's non-public methods and fields by reflection, click buttons by their visible
 * text, and read fresh state on every State access. Dispose closes the form, the API and the
 * folder in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IxleNex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroFen.Tests {
/// <summary>A LocalApi on a fresh OBROFEN_DATA folder and, on request, the form in quiet mode, joined as Program joins them.</summary>
public sealed class Harness : IDisposable {
    /// <summary>
    /// A new GUID per harness keeps data folders from colliding between tests.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "obrofen-test-" + Guid.NewGuid().ToString("N"));
    public LocalApi Api; MainForm form;
    public Harness(bool demo = true) {
        // The variable is process-wide and is set before LocalApi is built; the assembly attribute
        // above keeps tests from running in parallel while each one sets it.
        Directory.CreateDirectory(Folder); Environment.SetEnvironmentVariable("OBROFEN_DATA", Folder); Api = new LocalApi();
        if (demo) { Api.Action("demo", JsonHelper.D()); var site = JsonHelper.Rows(JsonHelper.Get(Api.Request("/api/state", null), "sites")).First(); Api.Setting("workspace", JsonHelper.D("company_id", JsonHelper.Get(site, "company_id"), "site_id", JsonHelper.Get(site, "id"), "profile", "C", "location", "QA", "type", "Class I")); }
    }
    /// <summary>
    /// Built on first use and placed far off-screen; Show plus DoEvents lets pending messages run
    /// before tests touch controls.
    /// </summary>
    public MainForm Form { get { if (form == null) { form = new MainForm(Api, true) { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-20000, -20000) }; form.Show(); Application.DoEvents(); } return form; } }
    /// <summary>
    /// Requests /api/state anew on each access, so values read after an action are current.
    /// </summary>
    public Dictionary<string,object> State { get { return JsonHelper.Obj(Api.Request("/api/state", null)); } }
    public List<Dictionary<string,object>> Rows(string key) { return JsonHelper.Rows(JsonHelper.Get(State, key)); }
    /// <summary>
    /// Picks the first method with that name and parameter count, public or not; the inner
    /// exception is rethrown so Assert.Throws&lt;Exception&gt; sees the form's own exception rather
    /// than TargetInvocationException.
    /// </summary>
    public object Call(string name, params object[] args) { var m = typeof(MainForm).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).First(x => x.Name == name && x.GetParameters().Length == args.Length); try { return m.Invoke(Form, args); } catch (TargetInvocationException e) { throw e.InnerException; } }
    public T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
    public void Set(string name, object value) { typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value); }
    public Dictionary<string,Control> Inputs { get { return Form.Inputs; } }
    /// <summary>
    /// Pre-order, depth-first walk of every nested control.
    /// </summary>
    public static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (var y in All(x)) yield return y; } }
    /// <summary>
    /// Only visible buttons with the exact caption count; DoEvents lets the messages queued by the
    /// click run before the test reads results.
    /// </summary>
    public Button Click(string text) { var b = All(Form).OfType<Button>().First(x => x.Text == text && x.Visible); b.PerformClick(); Application.DoEvents(); return b; }
    /// <summary>Runs open (which shows a modal dialog) and hands the dialog to act once it is shown.</summary>
    public static void WithDialog(Action open, Action<Form> act) { var t = new Timer { Interval = 40 }; var before = Application.OpenForms.Cast<Form>().ToList(); t.Tick += (s, e) => { var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => !before.Contains(x) && x.Visible); if (f == null) return; t.Stop(); act(f); }; t.Start(); try { open(); } finally { t.Stop(); t.Dispose(); } }
    public string Exports { get { return Path.Combine(Folder, "exports"); } }
    /// <summary>
    /// A failure to delete the folder is ignored.
    /// </summary>
    public void Dispose() { if (form != null) { form.Close(); form.Dispose(); } Api.Dispose(); try { Directory.Delete(Folder, true); } catch { } }
}
}
