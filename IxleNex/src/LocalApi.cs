/*
 * Keeps every record in one in-memory dictionary, db, loaded from and saved to a JSON file in the
 * data folder. Load normalises any store into fixed shapes: tables as lists of dictionaries, named
 * objects as dictionaries, plus default profiles, fire types and id counters. Request returns a
 * reshaped deep copy for the form; Setting and Action run a validating helper that mostly returns
 * the record id, then rewrite the file through Save. Download serves backups, PDFs, CSV and
 * workbooks. Every public member takes the gate lock and checks Live first, and the lock is
 * re-entrant, so Download's workbook callback into History does not block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IxleNex {
/// <summary>
/// The program's own local back end, in process. Records live in one JSON file in the data folder,
/// written atomically after every change. The "/api/…" strings are route names only. Every member
/// locks one object, because History runs on a worker thread.
/// </summary>
public sealed class LocalApi : IDisposable {
    /// <summary>
    /// The single lock object; Documents reads db through Raw only while Download holds it.
    /// </summary>
    readonly object gate = new object();
    /// <summary>
    /// Top-level keys are the table names, the object names, "business", "fireConfig", "profiles"
    /// and "seq"; Load guarantees each exists with its type.
    /// </summary>
    Dictionary<string,object> db;
    /// <summary>
    /// Set by Dispose; from then on Live makes every call throw.
    /// </summary>
    bool disposed;
    public string DataPath { get; private set; }
    string StorePath { get { return Path.Combine(DataPath, "obrofen-data.json"); } }
    /// <summary>
    /// Each table is a list of record dictionaries keyed by a numeric "id"; NextId, Find and the
    /// sorts in the archive methods rely on that.
    /// </summary>
    static readonly string[] Tables = { "companies", "archivedCompanies", "sites", "assets", "archivedAssets", "invoices", "crm", "jobs" };
    /// <summary>
    /// Each of these is a dictionary keyed by name, such as drafts by draft key or invoice
    /// revisions by invoice id.
    /// </summary>
    static readonly string[] Objects = { "invoiceRevisions", "drafts", "workspace", "printSession", "tagDesign", "tagTemplates" };
    static readonly string[] Electrical = { "Class I", "Class II", "Extension lead / cord set", "Power board", "RCD" };

    /// <summary>
    /// The OBROFEN_DATA environment variable overrides the data folder. With no store file yet, the
    /// store starts from "{}" filled with defaults and is written only on the first change.
    /// </summary>
    public LocalApi() {
        DataPath = Environment.GetEnvironmentVariable("OBROFEN_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObroFen");
        Directory.CreateDirectory(DataPath);
        db = File.Exists(StorePath) ? Load(File.ReadAllText(StorePath)) : Load("{}");
    }
    /// <summary>Parses a store and fills every key with its default; throws when the text is no ObroFen store.</summary>
    static Dictionary<string,object> Load(string text) {
        Dictionary<string,object> d;
        // Any parse error is treated like text that is not a JSON object, so both give the same
        // message below.
        try { d = JsonHelper.Json.DeserializeObject(text) as Dictionary<string,object>; } catch { d = null; }
        if (d == null) throw new Exception("This file is not an ObroFen data file.");
        // Norm turns the parsed numbers, dates and collections into the plain shapes the rest of
        // the class casts to.
        d = (Dictionary<string,object>)Norm(d);
        // Each table becomes a List of dictionaries even when missing or malformed; an item that
        // is not an object becomes an empty dictionary.
        foreach (var t in Tables) d[t] = JsonHelper.Rows(JsonHelper.Get(d, t)).ToList();
        // Each named object becomes a dictionary, empty when missing, so O can cast without
        // checks.
        foreach (var o in Objects) d[o] = JsonHelper.Obj(JsonHelper.Get(d, o));
        // business stays null until set; Demo treats a non-null business as a store in use.
        if (!d.ContainsKey("business")) d["business"] = null;
        if (JsonHelper.Get(d["printSession"], "printer") == null) ((Dictionary<string,object>)d["printSession"])["printer"] = "";
        // Missing or empty fire settings fall back to the built-in equipment types, so SaveTest
        // always has months to look up.
        if (!(JsonHelper.Get(d, "fireConfig") is Dictionary<string,object>) || ((Dictionary<string,object>)d["fireConfig"]).Count == 0) d["fireConfig"] = DefaultFireConfig();
        // Likewise an empty profile list gets the built-in retest profiles.
        if (JsonHelper.Rows(JsonHelper.Get(d, "profiles")).Count == 0) d["profiles"] = DefaultProfiles();
        // seq holds one counter per table, plus "tests"; see NextId.
        d["seq"] = JsonHelper.Obj(JsonHelper.Get(d, "seq"));
        return d;
    }
    /// <summary>Environments and retest intervals of AS/NZS 3760 (months).</summary>
    static List<object> DefaultProfiles() {
        // Each profile pairs a code with retest months; SaveTest finds months by the asset's
        // profile code when no due date is given, so code "D" gives a due date 60 months after the
        // test.
        return new List<object> { P("A", "Construction, mining and demolition", 3), P("B", "Factory, workshop, manufacturing and outdoor work", 6), P("C", "Hostile use: cords and equipment moved or flexed in normal use", 12), P("D", "Office, school and other non-hostile environments", 60), P("E", "Hire equipment (before each hire)", 3), P("F", "Residential type areas of hotels and hospitals", 24) };
    }
    static Dictionary<string,object> P(string code, string name, int months) { return JsonHelper.D("code", code, "name", name, "months", months); }
    static Dictionary<string,object> DefaultFireConfig() {
        // Keys are fire equipment type names, matched against an asset's "type". Each gives a
        // procedure line, the months between services and the checklist items.
        return JsonHelper.D(
            "Portable fire extinguisher", JsonHelper.D("procedure", "AS 1851 section 10: six-monthly inspection and test", "months", 6, "checks", new object[] { "Location, signage and access clear", "Pressure gauge in operating range", "Seal, pin and tamper indicator intact", "Hose, horn and nozzle undamaged", "Maintenance record tag updated" }),
            "Fire blanket", JsonHelper.D("procedure", "AS 1851 section 11: six-monthly inspection", "months", 6, "checks", new object[] { "Location, signage and access clear", "Container undamaged and secure", "Release tapes accessible", "Maintenance record tag updated" }),
            "Fire hose reel", JsonHelper.D("procedure", "AS 1851 section 9: six-monthly inspection and flow test", "months", 6, "checks", new object[] { "Access clear and signage in place", "Hose free of damage and kinks", "Nozzle operates and shuts off", "Flow test satisfactory", "Maintenance record tag updated" }),
            "Emergency and exit lighting", JsonHelper.D("procedure", "AS/NZS 2293.2: six-monthly discharge test", "months", 6, "checks", new object[] { "Luminaire and exit sign intact", "Charge indicator on", "Discharge test 90 minutes passed", "Logbook updated" }));
    }
    /// <summary>Turns any value the form sends into plain JSON values (dictionaries, lists, numbers, strings, bools).</summary>
    static object Norm(object v) {
        // Strings, bools and null are already plain JSON values and pass through.
        if (v == null || v is string || v is bool) return v;
        if (v is int || v is long) return v;
        // Other numbers go through decimal; a whole value within int range becomes an int, so 3.0
        // is stored as 3 and 2.5 stays the decimal 2.5.
        if (v is decimal || v is double || v is float || v is short || v is byte) { var m = Convert.ToDecimal(v, CultureInfo.InvariantCulture); return m == Math.Truncate(m) && Math.Abs(m) < int.MaxValue ? (object)(int)m : m; }
        // Dates become ISO 8601 round-trip strings.
        if (v is DateTime) return ((DateTime)v).ToString("o");
        // Dictionaries are rebuilt key by key with normalised values; non-generic dictionaries get
        // their keys turned to strings.
        var gd = v as IDictionary<string,object>; if (gd != null) { var r = new Dictionary<string,object>(); foreach (var kv in gd) r[kv.Key] = Norm(kv.Value); return r; }
        var id = v as IDictionary; if (id != null) { var r = new Dictionary<string,object>(); foreach (DictionaryEntry kv in id) r[Convert.ToString(kv.Key)] = Norm(kv.Value); return r; }
        // Any other collection becomes a List of normalised items.
        var e = v as IEnumerable; if (e != null) { var l = new List<object>(); foreach (var x in e) l.Add(Norm(x)); return l; }
        // Any remaining object is stored as its invariant-culture text.
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }
    /// <summary>A deep copy; tables come back as lists of dictionaries, nested lists as object arrays.</summary>
    static object Copy(object v) {
        // Dictionaries are copied key by key, so a caller can change the result without touching
        // the store.
        var d = v as Dictionary<string,object>; if (d != null) { var r = new Dictionary<string,object>(d.Count); foreach (var kv in d) r[kv.Key] = Copy(kv.Value); return r; }
        // Lists come back as object arrays, not List, so code that needs a List, such as Request's
        // tables, copies rows itself.
        var l = v as IList; if (l != null && !(v is string)) { var r = new object[l.Count]; for (int i = 0; i < r.Length; i++) r[i] = Copy(l[i]); return r; }
        // Strings, numbers and bools are returned as they are.
        return v;
    }
    /// <summary>
    /// Valid for every name in Tables once Load has run; any other name fails the lookup or the
    /// cast.
    /// </summary>
    internal List<Dictionary<string,object>> Table(string name) { return (List<Dictionary<string,object>>)db[name]; }
    Dictionary<string,object> O(string name) { return (Dictionary<string,object>)db[name]; }
    /// <summary>
    /// Each table has its own counter, and the new id is stored back in seq, so ids keep rising
    /// even after records move or are archived.
    /// </summary>
    int NextId(string table) {
        // The sequence is stored with the records; a store without one starts after the highest id present.
        var seq = O("seq"); int max = (int)JsonHelper.N(seq, table);
        // With no counter yet, the highest existing id is found, counting archived assets for
        // "assets" and archived companies for "companies". Example: active asset ids up to 7 and
        // an archived asset 9 give 10.
        if (!seq.ContainsKey(table)) foreach (var t in Tables.Where(x => x == table || x == "archivedAssets" && table == "assets" || x == "archivedCompanies" && table == "companies")) foreach (var r in Table(t)) max = Math.Max(max, (int)JsonHelper.N(r, "id"));
        // The "tests" counter has no table of its own; it starts after the highest test_id in any
        // asset's records, active or archived.
        if (!seq.ContainsKey(table) && table == "tests") foreach (var a in Table("assets").Concat(Table("archivedAssets"))) foreach (var r in JsonHelper.Rows(JsonHelper.Get(a, "records"))) max = Math.Max(max, (int)JsonHelper.N(r, "test_id"));
        seq[table] = max + 1; return max + 1;
    }
    /// <summary>
    /// Trims and lower-cases the text, so true, "True", 1, "yes" and "on" count as set; anything
    /// else, including null, counts as unset.
    /// </summary>
    static bool Truthy(object v) { var s = JsonHelper.Text(v).Trim().ToLowerInvariant(); return s == "true" || s == "1" || s == "yes" || s == "on"; }
    /// <summary>
    /// A null, blank or "0" id means the payload describes a new record.
    /// </summary>
    static bool NoId(object id) { return id == null || JsonHelper.Text(id) == "" || JsonHelper.Text(id) == "0"; }
    /// <summary>
    /// Ids are compared as text, so the int 5 and the string "5" find the same row; the first match
    /// is returned, or null.
    /// </summary>
    internal static Dictionary<string,object> Find(List<Dictionary<string,object>> rows, object id) { var s = JsonHelper.Text(id); return rows.FirstOrDefault(r => JsonHelper.S(r, "id") == s); }
    /// <summary>
    /// Uses the machine's local date in yyyy-MM-dd form, the form every stored date uses.
    /// </summary>
    static string Today() { return DateTime.Today.ToString("yyyy-MM-dd"); }
    void Save() {
        // Writes to a uniquely named temp file in the same folder, then swaps it over the store
        // with File.Replace, or moves it into place the first time, so a failed write leaves the
        // previous store whole.
        var tmp = Path.Combine(DataPath, ".obrofen-data-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Writes UTF-8 without a byte-order mark.
        try { File.WriteAllText(tmp, JsonHelper.Json.Serialize(db), new UTF8Encoding(false)); if (File.Exists(StorePath)) File.Replace(tmp, StorePath, null); else File.Move(tmp, StorePath); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    void Live() { if (disposed) throw new ObjectDisposedException("LocalApi", "The data store is closed."); }

    /// <summary>
    /// Only "/api/state" is known; it returns the full state as copies reshaped for the form, so
    /// the form never holds the store's own objects.
    /// </summary>
    public object Request(string path, object body) {
        lock (gate) {
            Live();
            if (path != "/api/state") throw new Exception("Unknown request " + path);
            var s = new Dictionary<string,object>();
            // Every non-table entry is deep copied; the id counters in "seq" are withheld.
            foreach (var kv in db) if (kv.Key != "seq" && !Tables.Contains(kv.Key)) s[kv.Key] = Copy(kv.Value);
            // Rows are copied one by one to keep each table a List of dictionaries, which the
            // loops below cast to.
            foreach (var t in Tables) s[t] = Table(t).Select(r => (Dictionary<string,object>)Copy(r)).ToList();
            // Assets are replaced by their read-out views: records removed, latest result and
            // history added.
            s["assets"] = Table("assets").Select(AssetOut).ToList();
            s["archivedAssets"] = Table("archivedAssets").Select(AssetOut).ToList();
            // Adds a flat "tests" list with one entry per service record of active assets, each
            // wrapped in "payload" with the asset and site fields beside it.
            s["tests"] = Table("assets").SelectMany(a => Records(a).Select(r => JsonHelper.D("payload", JsonHelper.D("test_id", JsonHelper.Get(r, "test_id"), "asset_id", JsonHelper.Get(a, "id"), "number", JsonHelper.Get(a, "number"), "description", JsonHelper.Get(a, "description"), "location", JsonHelper.Get(a, "location"), "test_method", IsFire(a) ? "fire" : "electrical", "test_date", JsonHelper.Get(r, "date"), "createdAt", JsonHelper.Get(r, "createdAt"), "inspections", 1, "result", JsonHelper.Get(r, "result"), "company_id", JsonHelper.Get(a, "company_id"), "site_id", JsonHelper.Get(a, "site_id"))))).ToList();
            // Invoices keep the site inside details; it is copied up so readers find it on the
            // invoice itself.
            foreach (var i in (List<Dictionary<string,object>>)s["invoices"]) i["site_id"] = JsonHelper.S(JsonHelper.Get(i, "details"), "site_id");
            // Each crm entry gets a "client": a copy of its linked company, or, for an enquiry
            // without one, a company-shaped object built from the entry's contact fields. An entry
            // with neither gets no client.
            foreach (var q in (List<Dictionary<string,object>>)s["crm"]) { var c = Find(Table("companies"), JsonHelper.Get(q, "company_id")); if (c != null) q["client"] = Copy(c); else if (Truthy(JsonHelper.Get(q, "enquiry"))) q["client"] = JsonHelper.D("name", JsonHelper.S(q, "contactName"), "details", JsonHelper.D("email", JsonHelper.S(q, "email"), "phone", JsonHelper.S(q, "phone"), "address", JsonHelper.S(q, "address"))); }
            // JobOut works on these copies, so the stored jobs keep their plain shape.
            foreach (var j in (List<Dictionary<string,object>>)s["jobs"]) JobOut(j);
            return s;
        }
    }
    static bool IsFire(Dictionary<string,object> a) { return JsonHelper.S(a, "required_test") == "fire"; }
    /// <summary>
    /// Ordered oldest first by date string, then by test_id, so records of the same day stay in
    /// save order; LastOrDefault is therefore the latest.
    /// </summary>
    static List<Dictionary<string,object>> Records(Dictionary<string,object> a) { return JsonHelper.Rows(JsonHelper.Get(a, "records")).OrderBy(r => JsonHelper.S(r, "date"), StringComparer.Ordinal).ThenBy(r => JsonHelper.N(r, "test_id")).ToList(); }
    /// <summary>One stored asset read out in every shape the form reads (contract C1–C8).</summary>
    Dictionary<string,object> AssetOut(Dictionary<string,object> stored) {
        // last is null for an asset without records, which leaves result, date and due as "".
        var a = (Dictionary<string,object>)Copy(stored); var recs = Records(stored); var last = recs.LastOrDefault(); bool fire = IsFire(stored);
        // The latest record's values are copied so the view below can be changed freely.
        var values = JsonHelper.Obj(Copy(JsonHelper.Get(last, "values")));
        var site = Find(Table("sites"), JsonHelper.Get(stored, "site_id"));
        // The record list is dropped from the view and replaced by the summary fields and history
        // below.
        a.Remove("records");
        a["result"] = JsonHelper.S(last, "result"); a["date"] = JsonHelper.S(last, "date"); a["due"] = JsonHelper.S(last, "due");
        // site_location joins site name and location with a middle dot, or is the site name alone
        // when no location is stored.
        a["site"] = JsonHelper.S(site, "name"); a["site_location"] = JsonHelper.S(site, "name") + (JsonHelper.S(stored, "location") == "" ? "" : " · " + JsonHelper.S(stored, "location"));
        // History is newest first and carries only the test date, result and due date of each
        // record.
        a["history"] = recs.AsEnumerable().Reverse().Select(r => JsonHelper.D("test_date", JsonHelper.S(r, "date"), "result", JsonHelper.S(r, "result"), "due", JsonHelper.S(r, "due"))).ToList();
        // Test details start from the latest record's values, less the keys that are already
        // top-level fields of the view.
        var td = new Dictionary<string,object>(values);
        foreach (var k in new[] { "description", "location", "type", "profile", "result", "date", "due", "interval", "id" }) td.Remove(k);
        // test_method holds the asset's type, not the fire/electrical kind.
        td["test_method"] = JsonHelper.S(stored, "type"); td["test_date"] = a["date"]; td["next_due"] = a["due"]; td["result"] = a["result"];
        // The checklist is a copy, or an empty list when the latest record has none.
        td["operator"] = JsonHelper.S(last, "operator"); td["checklist"] = Copy(JsonHelper.Get(last, "checklist") ?? new List<object>());
        // These keys are always present as strings, even for an asset with no records.
        foreach (var k in new[] { "manufacturer", "model", "serial", "failure", "notes" }) td[k] = JsonHelper.S(values, k);
        // Fire assets also get a "fire" object with the service fields; its checklist is the same
        // object as the one in test_details.
        if (fire) { var f = new Dictionary<string,object>(); foreach (var k in new[] { "manufacturer", "model", "serial", "installed", "zone", "procedureReference", "work", "measurements", "serviceLevel", "serviceStatus", "restoration", "rectifyBy", "responsible" }) f[k] = JsonHelper.S(values, k); f["checklist"] = td["checklist"]; td["fire"] = f; }
        a["test_details"] = td;
        return a;
    }
    public object Calc(object asset) {
        // Reads the summary from the asset object it is given, without looking anything up in the
        // store.
        lock (gate) { return JsonHelper.D("last", JsonHelper.S(asset, "date"), "due", JsonHelper.S(asset, "due"), "result", JsonHelper.S(asset, "result")); }
    }
    /// <summary>The asset's service records, newest first.</summary>
    public List<Dictionary<string,object>> History(string id) {
        // Takes the lock itself, since it can be called from a worker thread.
        lock (gate) {
            Live();
            // Archived assets are searched too, so their history remains readable; an unknown id
            // gives an empty list.
            var a = Find(Table("assets"), id) ?? Find(Table("archivedAssets"), id);
            // Each entry copies the record's values and checklist, so changes to the result do not
            // reach the store.
            return a == null ? new List<Dictionary<string,object>>() : Records(a).AsEnumerable().Reverse().Select(r => JsonHelper.D("test_id", JsonHelper.Get(r, "test_id"), "date", JsonHelper.S(r, "date"), "result", JsonHelper.S(r, "result"), "due", JsonHelper.S(r, "due"), "createdAt", JsonHelper.S(r, "createdAt"), "operator", JsonHelper.S(r, "operator"), "details", Copy(JsonHelper.Get(r, "values")), "checklist", Copy(JsonHelper.Get(r, "checklist")))).ToList();
        }
    }

    public void Setting(string name, object value) {
        lock (gate) {
            // The value is normalised first, so the cases below can rely on plain dictionaries and
            // lists.
            Live(); var v = Norm(value);
            switch (name) {
                // A draft is stored under its key, and a null draft deletes that key; each save
                // stamps savedAt with the local time to the minute.
                case "draft": { var key = JsonHelper.S(v, "key"); if (key == "") throw new Exception("A draft needs a key."); var d = JsonHelper.Get(v, "draft") as Dictionary<string,object>; if (d == null) O("drafts").Remove(key); else { d["savedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"); O("drafts")[key] = d; } break; }
                // A null design deletes the named template. Saving a design also makes a separate
                // copy of it the current tag design, so later edits to one do not change the
                // other.
                case "tagTemplate": { var n = JsonHelper.S(v, "name").Trim(); if (n == "") throw new Exception("Enter a name for the design."); if (JsonHelper.Get(v, "design") == null) O("tagTemplates").Remove(n); else { O("tagTemplates")[n] = JsonHelper.Get(v, "design"); db["tagDesign"] = JsonHelper.Obj(Copy(JsonHelper.Get(v, "design"))); } break; }
                // Fire settings must keep at least one equipment type, because SaveTest looks up
                // months by type.
                case "fireConfig": { var f = v as Dictionary<string,object>; if (f == null || f.Count == 0) throw new Exception("Keep at least one fire equipment type."); db[name] = f; break; }
                // Anything that is not a dictionary is stored as an empty dictionary, so these
                // keys keep their shape.
                case "workspace": case "printSession": case "tagDesign": db[name] = JsonHelper.Obj(v); break;
                // A value that is not a dictionary sets business to null.
                case "business": db[name] = v as Dictionary<string,object>; break;
                default: throw new Exception("Unknown setting " + name);
            }
            // The store is written only after the setting was accepted; a refused setting throws
            // before this line.
            Save();
        }
    }

    public object Action(string name, object payload) {
        lock (gate) {
            // The payload is normalised and turned into a dictionary, so every handler receives a
            // plain Dictionary.
            Live(); var p = JsonHelper.Obj(Norm(payload)); object result;
            switch (name) {
                case "company": result = SaveCompany(p); break;
                case "site": result = SaveSite(p); break;
                case "archiveCompany": result = ArchiveCompany(JsonHelper.Get(p, "id"), Truthy(JsonHelper.Get(p, "restore"))); break;
                case "reactivateCompany": result = ArchiveCompany(JsonHelper.Get(p, "id"), true); break;
                case "demo": result = Demo(); break;
                case "test": result = SaveTest(p); break;
                case "archiveAsset": result = ArchiveAsset(JsonHelper.Get(p, "id"), Truthy(JsonHelper.Get(p, "restore"))); break;
                case "invoice": result = SaveInvoice(p); break;
                // The paid flag is stored as 1 or 0, the form the invoice PDF reads back.
                case "paid": { var inv = Find(Table("invoices"), JsonHelper.Get(p, "id")); if (inv == null) throw new Exception("That invoice no longer exists."); inv["paid"] = Truthy(JsonHelper.Get(p, "paid")) ? 1 : 0; result = inv["id"]; break; }
                case "crm": case "quotation": result = SaveCrm(p, name == "quotation"); break;
                case "convert-enquiry": case "acceptEnquiry": result = ConvertEnquiry(p); break;
                // The template is built fresh and nothing changes, so it returns at once without
                // saving or copying.
                case "jobTemplate": return JobTemplate(JsonHelper.S(p, "kind"));
                // "/api/jobapprove" always approves, "job" approves only when the payload's status
                // is "approved", and "/api/job" saves a draft.
                case "/api/job": case "/api/jobapprove": case "job": result = SaveJob(p, name == "/api/jobapprove" || name == "job" && JsonHelper.S(p, "status") == "approved"); break;
                // A preview counts what an import would do and returns without writing the store.
                case "importCsv": { var r = ImportCsv(JsonHelper.S(p, "csv"), Truthy(JsonHelper.Get(p, "preview"))); if (Truthy(JsonHelper.Get(p, "preview"))) return r; result = r; break; }
                default: throw new Exception("Unknown action " + name);
            }
            // Saves, then returns a copy, so a dictionary result never shares objects with the
            // store.
            Save(); return Copy(result);
        }
    }
    /// <summary>
    /// Deleting an asset moves it into archivedAssets; it can be restored through the archiveAsset
    /// action with restore set.
    /// </summary>
    public void Del(object id) { lock (gate) { Live(); ArchiveAsset(id, false); Save(); } }

    object SaveCompany(Dictionary<string,object> p) {
        // The trimmed name is required and is stored trimmed.
        var name = JsonHelper.S(p, "name").Trim(); if (name == "") throw new Exception("Enter the company name.");
        var c = NoId(JsonHelper.Get(p, "id")) ? null : Find(Table("companies"), JsonHelper.Get(p, "id"));
        // A non-blank id that matches no active company is refused, which covers archived
        // companies. A new company starts with an empty code and details.
        if (c == null) { if (!NoId(JsonHelper.Get(p, "id"))) throw new Exception("That company no longer exists."); c = JsonHelper.D("id", NextId("companies"), "code", "", "details", JsonHelper.D()); Table("companies").Add(c); }
        // The code changes only when the payload has a "code" key, so a payload without it keeps
        // the stored code.
        c["name"] = name; if (p.ContainsKey("code")) c["code"] = JsonHelper.S(p, "code");
        // Details are replaced as a whole when a dictionary is sent; sending none keeps the stored
        // ones.
        if (JsonHelper.Get(p, "details") is Dictionary<string,object>) c["details"] = p["details"];
        return c["id"];
    }
    object SaveSite(Dictionary<string,object> p) {
        // The company must be active; archived companies cannot get new sites.
        var company = Find(Table("companies"), JsonHelper.Get(p, "company_id")); if (company == null) throw new Exception("Select a company first.");
        var name = JsonHelper.S(p, "name").Trim(); if (name == "") throw new Exception("Enter the site name.");
        var s = NoId(JsonHelper.Get(p, "id")) ? null : Find(Table("sites"), JsonHelper.Get(p, "id"));
        // A new site is created when the id is blank or matches no site, and starts with an empty
        // code and address.
        if (s == null) { s = JsonHelper.D("id", NextId("sites"), "code", "", "address", ""); Table("sites").Add(s); }
        // The site is always assigned to the given company; code and address change only when
        // their keys are present.
        s["company_id"] = company["id"]; s["name"] = name; foreach (var k in new[] { "code", "address" }) if (p.ContainsKey(k)) s[k] = JsonHelper.S(p, k);
        return s["id"];
    }
    /// <summary>Moves a company with its sites and records into archivedCompanies, or back.</summary>
    object ArchiveCompany(object id, bool restore) {
        // Every record with the company's id in these tables moves with it, archived assets
        // included.
        var key = JsonHelper.Text(id); var moved = new[] { "sites", "assets", "archivedAssets", "invoices", "crm", "jobs" };
        if (!restore) {
            var c = Find(Table("companies"), id); if (c == null) throw new Exception("Choose a company first.");
            var records = new Dictionary<string,object>();
            // Matching rows are removed from each table and kept in the company's "records" object
            // under the table name.
            foreach (var t in moved) { var rows = Table(t).Where(r => JsonHelper.S(r, "company_id") == key).ToList(); records[t] = rows.Cast<object>().ToList(); Table(t).RemoveAll(rows.Contains); }
            // The archive time is local, to the minute.
            Table("companies").Remove(c); c["records"] = records; c["archivedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"); Table("archivedCompanies").Add(c);
        } else {
            var c = Find(Table("archivedCompanies"), id); if (c == null) throw new Exception("Choose one deleted company.");
            // Restoring appends each table's kept rows back.
            foreach (var t in moved) Table(t).AddRange(JsonHelper.Rows(JsonHelper.Get(JsonHelper.Get(c, "records"), t)));
            // Each table is then sorted by numeric id, so restored rows return to id order.
            foreach (var t in moved) Table(t).Sort((x, y) => JsonHelper.N(x, "id").CompareTo(JsonHelper.N(y, "id")));
            // The archive fields are removed, and the company rejoins the active list in id order.
            c.Remove("records"); c.Remove("archivedAt"); Table("archivedCompanies").Remove(c); Table("companies").Add(c); Table("companies").Sort((x, y) => JsonHelper.N(x, "id").CompareTo(JsonHelper.N(y, "id")));
        }
        // Returns the id as it was given, not as stored.
        return id;
    }
    object ArchiveAsset(object id, bool restore) {
        // Restore reads from archivedAssets and delete from assets; an id missing from the source
        // table is refused.
        var from = Table(restore ? "archivedAssets" : "assets"); var a = Find(from, id); if (a == null) throw new Exception(restore ? "Choose a deleted asset." : "Choose an asset first.");
        // The target table is re-sorted by numeric id so lists keep id order.
        from.Remove(a); var to = Table(restore ? "assets" : "archivedAssets"); to.Add(a); to.Sort((x, y) => JsonHelper.N(x, "id").CompareTo(JsonHelper.N(y, "id")));
        // deletedAt records when the asset was archived and is removed on restore.
        if (restore) a.Remove("deletedAt"); else a["deletedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        return a["id"];
    }
    /// <summary>Seeds a business, two companies, sites and tested assets, only into an empty store.</summary>
    object Demo() {
        // Seeds only an empty store, with no companies, no archived companies and no business;
        // otherwise it returns false and changes nothing.
        if (Table("companies").Count > 0 || Table("archivedCompanies").Count > 0 || db["business"] != null) return false;
        db["business"] = JsonHelper.D("business", "Demo Test & Tag Pty Ltd", "trading", "Demo Test & Tag", "abn", "12 345 678 901", "phone", "07 5555 0100", "email", "office@demo-testtag.example", "address", "1 Demo Street, Brisbane QLD 4000", "bank", "BSB 000-000 Account 12345678", "operator", "Alex Tester", "licence", "Electrical licence 123456", "logo", "");
        // The seed runs through SaveCompany, SaveSite and SaveTest, so it gets the same validation
        // and ids as user input.
        var c1 = SaveCompany(JsonHelper.D("name", "Harbour Cafe Group", "code", "HCG", "details", JsonHelper.D("address", "10 Wharf Road, Brisbane QLD 4000", "abn", "98 765 432 109", "email", "accounts@harbourcafe.example", "phone", "07 5555 0111", "contact", "Sam Lee")));
        var c2 = SaveCompany(JsonHelper.D("name", "Northside Builders", "code", "NSB", "details", JsonHelper.D("address", "22 Quarry Lane, Chermside QLD 4032", "abn", "11 222 333 444", "email", "office@northside.example", "phone", "07 5555 0122", "contact", "Jo Smith")));
        var s1 = SaveSite(JsonHelper.D("company_id", c1, "name", "Harbour Cafe — Wharf Road", "code", "HCWR", "address", "10 Wharf Road, Brisbane QLD 4000"));
        SaveSite(JsonHelper.D("company_id", c1, "name", "Harbour Cafe — Kitchen store", "code", "HCKS", "address", "12 Wharf Road, Brisbane QLD 4000"));
        SaveSite(JsonHelper.D("company_id", c2, "name", "Northside yard", "code", "NSY", "address", "22 Quarry Lane, Chermside QLD 4032"));
        var today = Today();
        // A blank due makes SaveTest compute each due date from the profile's months.
        foreach (var e in new[] { new[] { "Kettle", "Kitchen", "Class I", "D", "Breville", "BKE420", "K1001" }, new[] { "Extension lead 10 m", "Store room", "Extension lead / cord set", "C", "HPM", "EL10", "L2002" }, new[] { "Power board 6 outlet", "Counter", "Power board", "C", "Jackson", "PB6", "P3003" } })
            SaveTest(JsonHelper.D("company_id", c1, "site_id", s1, "fire", false, "description", e[0], "location", e[1], "type", e[2], "profile", e[3], "manufacturer", e[4], "model", e[5], "serial", e[6], "result", "PASS", "date", today, "due", "", "polarity", "Correct"));
        // The fire items also leave due blank, so their due dates come from the fire settings.
        SaveTest(JsonHelper.D("company_id", c1, "site_id", s1, "fire", true, "description", "CO2 extinguisher 3.5 kg", "location", "Kitchen exit", "type", "Portable fire extinguisher", "manufacturer", "FlameStop", "model", "CO2 3.5kg", "serial", "FX1001", "result", "PASS", "date", today, "due", "", "serviceLevel", "Six-monthly", "serviceStatus", "Operational", "procedureReference", "AS 1851"));
        SaveTest(JsonHelper.D("company_id", c1, "site_id", s1, "fire", true, "description", "Fire blanket 1.2 m", "location", "Kitchen", "type", "Fire blanket", "result", "PASS", "date", today, "due", "", "serviceLevel", "Six-monthly", "serviceStatus", "Operational", "procedureReference", "AS 1851"));
        // True tells the caller seeding happened; Action then saves the store.
        return true;
    }
    /// <summary>
    /// Saves one test or service. The first save creates the asset with a Code 39-safe number; later
    /// saves add a service record. A blank due date is filled from the profile's or fire type's months.
    /// </summary>
    object SaveTest(Dictionary<string,object> p) {
        // The payload's "fire" flag decides validation wording, interval lookup and, for a new
        // asset, its number prefix and required_test.
        bool fire = Truthy(JsonHelper.Get(p, "fire"));
        var a = NoId(JsonHelper.Get(p, "id")) ? null : Find(Table("assets"), JsonHelper.Get(p, "id"));
        // A non-blank id must name an active asset; an archived asset has to be restored before it
        // can take a new record.
        if (a == null && !NoId(JsonHelper.Get(p, "id"))) throw new Exception("That asset was deleted. Restore it from Deleted assets first.");
        // An existing asset keeps its own company and site; the payload's are used only when
        // creating one.
        var company = JsonHelper.Get(a, "company_id") ?? JsonHelper.Get(p, "company_id"); var siteId = JsonHelper.Get(a, "site_id") ?? JsonHelper.Get(p, "site_id");
        // The site must exist and belong to that company, compared as text.
        var site = Find(Table("sites"), siteId); if (site == null || JsonHelper.S(site, "company_id") != JsonHelper.Text(company)) throw new Exception("Choose a company and site first.");
        var errors = new List<string>();
        // Every missing field is collected first, so the message lists all of them at once.
        if (JsonHelper.S(p, "description").Trim() == "") errors.Add("Description");
        // Result must be exactly "PASS" or "FAIL", in upper case.
        var result = JsonHelper.S(p, "result"); if (result != "PASS" && result != "FAIL") errors.Add("Result (PASS or FAIL)");
        DateTime date; if (!DateTime.TryParseExact(JsonHelper.S(p, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) errors.Add("Test / service date (YYYY-MM-DD)");
        // A FAIL needs a reason, labelled to match the fire or electrical form.
        if (result == "FAIL" && JsonHelper.S(p, "failure").Trim() == "") errors.Add(fire ? "Problem found" : "Failure / defect reason");
        if (errors.Count > 0) throw new Exception("Complete before saving:\n• " + string.Join("\n• ", errors));
        var type = JsonHelper.S(p, "type"); var due = JsonHelper.S(p, "due").Trim();
        if (due == "") {
            // The interval is, for fire items, the payload's "interval", else the fire settings'
            // months for the type, else 12. For electrical items it is the months of the profile
            // with the matching code, else 12. A fractional value is cut to whole months.
            double months = fire ? JsonHelper.N(p, "interval", JsonHelper.N(JsonHelper.Get(db["fireConfig"], type), "months", 12)) : JsonHelper.N(JsonHelper.Rows(db["profiles"]).FirstOrDefault(x => JsonHelper.S(x, "code") == JsonHelper.S(p, "profile")), "months", 12);
            // AddMonths keeps the day of the month when it exists and otherwise uses the last day
            // of the target month.
            due = date.AddMonths((int)months).ToString("yyyy-MM-dd");
        }
        // A typed due date must also be yyyy-MM-dd.
        DateTime dueDate; if (!DateTime.TryParseExact(due, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dueDate)) throw new Exception("Next due date must be YYYY-MM-DD.");
        // A new asset's number is "F" for fire or "T" for electrical plus the id in five digits,
        // so id 7 gives "T00007". Its company comes from the site row.
        if (a == null) { int id = NextId("assets"); a = JsonHelper.D("id", id, "number", (fire ? "F" : "T") + id.ToString("D5"), "company_id", Find(Table("sites"), siteId)["company_id"], "site_id", site["id"], "required_test", fire ? "fire" : "electrical", "records", new List<object>(), "createdAt", DateTime.Now.ToString("s")); Table("assets").Add(a); }
        // Descriptive fields are overwritten on each save, so the asset shows what its latest save
        // sent; fire assets get the profile "FIRE".
        a["description"] = JsonHelper.S(p, "description").Trim(); a["location"] = JsonHelper.S(p, "location"); a["type"] = type; a["profile"] = fire ? "FIRE" : JsonHelper.S(p, "profile");
        // Every other payload key is stored as text in the record's values, so booleans become
        // "True" or "False".
        var values = new Dictionary<string,object>(); foreach (var kv in p) if (kv.Key != "checklist" && kv.Key != "fire" && kv.Key != "id" && kv.Key != "company_id" && kv.Key != "site_id") values[kv.Key] = JsonHelper.Text(kv.Value);
        // The values also keep the due date actually used, including one computed above.
        values["due"] = due;
        ((List<object>)a["records"]).Add(JsonHelper.D("test_id", NextId("tests"), "date", date.ToString("yyyy-MM-dd"), "due", due, "result", result, "createdAt", DateTime.Now.ToString("s"), "operator", JsonHelper.S(db["business"], "operator"), "values", values, "checklist", JsonHelper.Get(p, "checklist") ?? new List<object>()));
        return a["id"];
    }
    /// <summary>An invoice total in whole cents, computed in decimal: lines × (1 + GST %, 10 when blank).</summary>
    internal static int Cents(object details) {
        // A missing or blank GST means 10 %, while an explicit 0 is kept as 0.
        decimal gst = JsonHelper.Get(details, "gst") == null || JsonHelper.S(details, "gst") == "" ? 10m : Dec(JsonHelper.Get(details, "gst"));
        decimal sum = JsonHelper.Rows(JsonHelper.Get(details, "lines")).Sum(l => Dec(JsonHelper.Get(l, "qty")) * Dec(JsonHelper.Get(l, "price")));
        // Rounds whole cents away from zero: one line of 1 × 0.05 at 10 % gives 0.055 × 100 = 5.5,
        // stored as 6 cents.
        return (int)Math.Round(sum * (1 + gst / 100m) * 100m, MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// Decimals and ints convert directly; any other value is parsed as invariant-culture text, and
    /// text that does not parse gives 0.
    /// </summary>
    internal static decimal Dec(object v) { decimal d; return v is decimal ? (decimal)v : v is int ? (int)v : decimal.TryParse(JsonHelper.Text(v), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0m; }
    /// <summary>Creates or edits an invoice. An edit files the old version in invoiceRevisions first.</summary>
    object SaveInvoice(Dictionary<string,object> p) {
        // The customer must be an active company.
        var company = Find(Table("companies"), JsonHelper.Get(p, "company_id")); if (company == null) throw new Exception("Choose the customer company.");
        // An invoice needs at least one line.
        var details = JsonHelper.Obj(JsonHelper.Get(p, "details")); if (JsonHelper.Rows(JsonHelper.Get(details, "lines")).Count == 0) throw new Exception("Add at least one invoice line.");
        var inv = NoId(JsonHelper.Get(p, "id")) ? null : Find(Table("invoices"), JsonHelper.Get(p, "id"));
        // A non-blank id must name an existing invoice.
        if (inv == null && !NoId(JsonHelper.Get(p, "id"))) throw new Exception("That invoice no longer exists.");
        var number = JsonHelper.S(p, "number").Trim();
        // The number is the one sent, or the invoice's current number on an edit, or the next free
        // number for a new invoice.
        if (number == "") number = inv != null ? JsonHelper.S(inv, "number") : NextNumber();
        // Numbers are unique across all invoices, ignoring the invoice being edited.
        if (Table("invoices").Any(i => i != inv && JsonHelper.S(i, "number") == number)) throw new Exception("Invoice number " + number + " is already used.");
        if (inv != null) {
            // On an edit, the revision list for this invoice id is read, so a revision is appended
            // to any earlier ones.
            var list = JsonHelper.Rows(JsonHelper.Get(O("invoiceRevisions"), JsonHelper.S(inv, "id"))).Cast<object>().ToList();
            // The old number, dates and details are kept, the details as a JSON string.
            list.Add(JsonHelper.D("revisedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "number", inv["number"], "date", JsonHelper.Get(inv, "date"), "due", JsonHelper.Get(inv, "due"), "details", JsonHelper.Json.Serialize(JsonHelper.Get(inv, "details"))));
            O("invoiceRevisions")[JsonHelper.S(inv, "id")] = list;
        } else { inv = JsonHelper.D("id", NextId("invoices"), "paid", 0, "status", "issued", "createdAt", DateTime.Now.ToString("s")); Table("invoices").Add(inv); }
        // The total is recomputed in cents on every save, and a blank GST is stored as 10 so
        // readers see the rate that was used.
        details["total"] = Cents(details); if (JsonHelper.Get(details, "gst") == null || JsonHelper.S(details, "gst") == "") details["gst"] = 10;
        // When job_id is blank it is taken from billingSource, as an int, or null when that is
        // blank too.
        if (JsonHelper.Get(details, "job_id") == null || JsonHelper.S(details, "job_id") == "") { var job = JsonHelper.Get(JsonHelper.Get(details, "billingSource"), "job_id"); details["job_id"] = job == null || JsonHelper.Text(job) == "" ? null : (object)(int)JsonHelper.Num(job); }
        // site_id is always present, empty when none was given.
        if (JsonHelper.Get(details, "site_id") == null) details["site_id"] = "";
        // A blank date becomes today; the status changes only when one is sent.
        inv["number"] = number; inv["company_id"] = company["id"]; inv["date"] = JsonHelper.S(p, "date") == "" ? Today() : JsonHelper.S(p, "date"); inv["due"] = JsonHelper.S(p, "due"); if (JsonHelper.S(p, "status") != "") inv["status"] = JsonHelper.S(p, "status");
        inv["details"] = details;
        return inv["id"];
    }
    /// <summary>
    /// Starts at the invoice count + 1 and steps past numbers already used: with INV-00001,
    /// INV-00002 and INV-00004 stored, it tries INV-00004, which is taken, and returns INV-00005.
    /// </summary>
    string NextNumber() { int n = Table("invoices").Count + 1; while (Table("invoices").Any(i => JsonHelper.S(i, "number") == "INV-" + n.ToString("D5"))) n++; return "INV-" + n.ToString("D5"); }
    /// <summary>Notes, follow-ups, appointments and quotes. done and enquiry are stored as bools.</summary>
    object SaveCrm(Dictionary<string,object> p, bool quote) {
        var action = JsonHelper.S(p, "action"); var r = NoId(JsonHelper.Get(p, "id")) ? null : Find(Table("crm"), JsonHelper.Get(p, "id"));
        // "complete" only marks the existing entry done.
        if (action == "complete") { if (r == null) throw new Exception("Select an entry."); r["done"] = true; return r["id"]; }
        // "convert" turns a quote into an invoice, at most once.
        if (action == "convert") {
            if (r == null || JsonHelper.S(r, "kind") != "quote") throw new Exception("Select a quote first.");
            // A non-empty invoice_id means the quote was converted already, and the message names
            // that invoice's number.
            if (JsonHelper.S(r, "invoice_id") != "") throw new Exception("This quote was already converted to invoice " + JsonHelper.S(Find(Table("invoices"), r["invoice_id"]), "number") + ".");
            // The invoice is dated today, due 14 days later, and its notes name the quote in the
            // QT-00000 form the quote PDF uses.
            var id = SaveInvoice(JsonHelper.D("company_id", r["company_id"], "date", Today(), "due", DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"), "details", JsonHelper.D("site_id", JsonHelper.S(r, "site_id"), "lines", JsonHelper.Get(r, "lines"), "gst", JsonHelper.Get(r, "gst"), "notes", "From quotation QT-" + JsonHelper.S(r, "id").PadLeft(5, '0') + ". " + JsonHelper.S(r, "title"), "quote_id", r["id"])));
            // The quote remembers its invoice and is marked done; the invoice id is returned.
            r["invoice_id"] = id; r["done"] = true; return id;
        }
        // The "quotation" action forces kind "quote", whatever the payload says.
        if (quote) p["kind"] = "quote";
        var kind = JsonHelper.S(p, "kind"); if (!new[] { "note", "followup", "appointment", "quote" }.Contains(kind)) throw new Exception("Unknown entry type " + kind + ".");
        // An entry stays an enquiry once stored as one, even when a later payload omits the flag.
        bool enquiry = Truthy(JsonHelper.Get(p, "enquiry")) || r != null && Truthy(JsonHelper.Get(r, "enquiry"));
        // An enquiry needs a contact name, in the payload or already stored.
        if (enquiry && JsonHelper.S(p, "contactName").Trim() == "" && JsonHelper.S(r, "contactName") == "") throw new Exception("Enter the customer / business name.");
        // Any other entry needs an active company, from the payload or already stored.
        if (!enquiry && Find(Table("companies"), JsonHelper.Get(p, "company_id") ?? JsonHelper.Get(r, "company_id")) == null) throw new Exception("Select a company first.");
        // A non-blank id that matches no entry is refused. A new entry starts not done, with no
        // invoice.
        if (r == null) { if (!NoId(JsonHelper.Get(p, "id"))) throw new Exception("That entry no longer exists."); r = JsonHelper.D("id", NextId("crm"), "done", false, "createdAt", DateTime.Now.ToString("s"), "invoice_id", ""); Table("crm").Add(r); }
        // Payload keys are copied onto the entry except id, action and the "client" object Request
        // adds. Once an enquiry is converted, its company and site are no longer overwritten.
        foreach (var kv in p) if (kv.Key != "id" && kv.Key != "action" && kv.Key != "client" && !(JsonHelper.S(r, "converted") != "" && (kv.Key == "company_id" || kv.Key == "site_id"))) r[kv.Key] = kv.Value;
        // done and enquiry are stored as bools whatever text the payload sent.
        r["done"] = Truthy(JsonHelper.Get(r, "done")); r["enquiry"] = enquiry;
        // An unconverted enquiry keeps no company or site, since they do not exist yet.
        if (enquiry && JsonHelper.S(r, "converted") == "") { r["company_id"] = ""; r["site_id"] = ""; }
        return r["id"];
    }
    /// <summary>
    /// Accepting an enquiry quote creates its customer company and site, files the quote under them
    /// and invoices its lines.
    /// </summary>
    object ConvertEnquiry(Dictionary<string,object> p) {
        // Only an existing enquiry entry can be accepted.
        var q = Find(Table("crm"), JsonHelper.Get(p, "id")); if (q == null || !Truthy(JsonHelper.Get(q, "enquiry"))) throw new Exception("Select an enquiry quote.");
        // The converted stamp blocks a second acceptance.
        if (JsonHelper.S(q, "converted") != "") throw new Exception("This enquiry was already accepted.");
        var name = JsonHelper.S(q, "contactName").Trim(); if (name == "") throw new Exception("Enter the customer / business name.");
        // The new company takes the contact name as both its name and its contact person.
        var cid = SaveCompany(JsonHelper.D("name", name, "code", "", "details", JsonHelper.D("address", JsonHelper.S(q, "address"), "abn", "", "email", JsonHelper.S(q, "email"), "phone", JsonHelper.S(q, "phone"), "contact", name)));
        // The site is named from siteName, or after the customer when that is blank.
        var sid = SaveSite(JsonHelper.D("company_id", cid, "name", JsonHelper.S(q, "siteName").Trim() == "" ? name : JsonHelper.S(q, "siteName").Trim(), "code", "", "address", JsonHelper.S(q, "address")));
        // converted holds the local date of acceptance and from then on guards company_id and
        // site_id in SaveCrm.
        q["company_id"] = cid; q["site_id"] = sid; q["converted"] = DateTime.Now.ToString("yyyy-MM-dd");
        // An invoice is made only when the quote has lines, since SaveInvoice refuses an invoice
        // without lines.
        if (JsonHelper.Rows(JsonHelper.Get(q, "lines")).Count > 0) q["invoice_id"] = SaveInvoice(JsonHelper.D("company_id", cid, "date", Today(), "due", DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"), "details", JsonHelper.D("site_id", sid, "lines", JsonHelper.Get(q, "lines"), "gst", JsonHelper.Get(q, "gst"), "notes", "From quotation QT-" + JsonHelper.S(q, "id").PadLeft(5, '0') + ". " + JsonHelper.S(q, "title"), "quote_id", q["id"])));
        return JsonHelper.D("company_id", cid, "site_id", sid, "invoice_id", JsonHelper.Get(q, "invoice_id"));
    }

    /// <summary>Starter content of a job's JSA and completion declaration.</summary>
    Dictionary<string,object> JobTemplate(string kind) {
        bool fire = kind == "fire"; var b = db["business"]; var design = O("tagDesign");
        // The customer comes from the workspace's current company; with none, contact is blank and
        // the emergency text asks to confirm the site contact.
        var company = Find(Table("companies"), JsonHelper.Get(O("workspace"), "company_id")); var cd = JsonHelper.Get(company, "details");
        string contact = (JsonHelper.S(cd, "contact") + " " + JsonHelper.S(cd, "phone")).Trim();
        // A standard set in the tag design replaces the built-in default text.
        string standard = fire ? (JsonHelper.S(design, "fireStandard") == "" ? "AS 1851" : JsonHelper.S(design, "fireStandard")) : (JsonHelper.S(design, "electricalStandard") == "" ? "AS/NZS 3760:2022" : JsonHelper.S(design, "electricalStandard"));
        var hazards = fire ? new[] { new[] { "Access equipment in occupied areas", "Trips, blocked egress", "Medium", "Keep exits clear, barricade work area, work outside peak times", "Low" }, new[] { "Handle pressurised extinguishers", "Uncontrolled discharge, strain", "Medium", "Inspect before handling, secure cylinders, correct lifting", "Low" }, new[] { "Discharge / flow testing", "Slips, water damage", "Medium", "Test to procedure, contain water, signage", "Low" } }
            : new[] { new[] { "Unplug and inspect equipment", "Electric shock from damaged cords", "High", "Visual inspection first, isolate and tag damaged items", "Low" }, new[] { "Insulation and earth testing", "Test voltage, equipment start-up", "Medium", "Tester per manufacturer, notify users, keep clear during tests", "Low" }, new[] { "Work around desks and kitchens", "Trips, manual handling", "Medium", "Route leads safely, lift correctly, restore equipment", "Low" } };
        // The template starts unreviewed, so a certificate made from it shows "review pending"
        // until the job is saved as reviewed.
        return JsonHelper.D("date", Today(), "from", Today(), "to", Today(), "templateKind", fire ? "fire" : "electrical", "templateVersion", (fire ? "fire" : "electrical") + "-2026.1", "templateReviewed", false,
            "scope", fire ? "Routine inspection and test of fire protection equipment to " + standard + "." : "Inspection and testing of in-service electrical equipment to " + standard + ".",
            "workers", JsonHelper.S(b, "operator"), "ppe", fire ? "Safety boots, gloves, eye protection. Notify site before discharge tests." : "Safety boots, insulated gloves where required. No live work; equipment isolated at the plug.",
            "emergency", contact == "" ? "Confirm site contact, phone and assembly point on arrival." : "Site contact " + contact + ". Assembly point as shown on the site evacuation diagram.",
            "hazards", hazards.Select(h => (object)JsonHelper.D("task", h[0], "hazard", h[1], "initial", h[2], "controls", h[3], "residual", h[4])).ToList(),
            "approver", JsonHelper.S(b, "operator"), "qualification", JsonHelper.S(b, "licence"), "references", standard, "exclusions", "Fixed wiring and items not presented for testing.",
            "declaration", "I declare that the work described was carried out to " + standard + " and the results recorded are true and correct for the service period.");
    }
    /// <summary>The latest saved result of each asset of the site within the period (inclusive).</summary>
    internal List<Tuple<Dictionary<string,object>, Dictionary<string,object>>> LatestResults(object site, string from, string to, string service) {
        var list = new List<Tuple<Dictionary<string,object>, Dictionary<string,object>>>();
        // A blank service keeps all active assets of the site, "fire" only fire assets, and any
        // other value only non-fire assets.
        foreach (var a in Table("assets").Where(x => JsonHelper.S(x, "site_id") == JsonHelper.Text(site) && (service == "" || service == "fire" == IsFire(x)))) {
            // Takes the latest record whose yyyy-MM-dd date lies within from and to, both
            // inclusive, comparing strings ordinally; a blank to matches no dated record.
            var r = Records(a).LastOrDefault(x => string.CompareOrdinal(JsonHelper.S(x, "date"), from) >= 0 && string.CompareOrdinal(JsonHelper.S(x, "date"), to) <= 0);
            // Assets without a record in the period are left out.
            if (r != null) list.Add(Tuple.Create(a, r));
        }
        return list;
    }
    /// <summary>Saves a job's JSA and declaration. An approved job is locked; approval needs results and no FAIL.</summary>
    object SaveJob(Dictionary<string,object> p, bool approve) {
        // Flattens the payload: top-level keys win over keys in "details", and nested objects
        // there, such as the company and site JobOut adds, are skipped.
        var flat = new Dictionary<string,object>(p); var nested = JsonHelper.Get(p, "details") as Dictionary<string,object>; flat.Remove("details"); if (nested != null) foreach (var kv in nested) if (!flat.ContainsKey(kv.Key) && !(kv.Value is Dictionary<string,object>)) flat[kv.Key] = kv.Value;
        var job = NoId(JsonHelper.Get(p, "id")) ? null : Find(Table("jobs"), JsonHelper.Get(p, "id"));
        // An approved job is locked against any further save.
        if (job != null && JsonHelper.S(job, "status") == "approved") throw new Exception("Only draft certificates can be edited. Create a revised draft if the completion facts changed.");
        // The site must exist; the job's company is taken from it.
        var site = Find(Table("sites"), JsonHelper.Get(flat, "site_id")); if (site == null) throw new Exception("Select a modelled site.");
        string from = JsonHelper.S(flat, "from"), to = JsonHelper.S(flat, "to");
        if (approve) {
            // Approval checks the latest result of each asset in the period for the job's template
            // kind.
            var results = LatestResults(site["id"], from, to, JsonHelper.S(flat, "templateKind"));
            // At least one result is required.
            if (results.Count == 0) throw new Exception("Approval is blocked: there are no saved results for this site from " + from + " to " + to + ".");
            var failed = results.Where(x => JsonHelper.S(x.Item2, "result") == "FAIL").Select(x => JsonHelper.S(x.Item1, "number")).ToList();
            // Any FAIL blocks approval, and the message lists the asset numbers.
            if (failed.Count > 0) throw new Exception("Approval is blocked: FAIL results in the period (" + string.Join(", ", failed) + "). Rectify and retest first.");
        }
        // A new job's number is "JOB-" plus its id in five digits, so id 5 gives "JOB-00005".
        if (job == null) { int id = NextId("jobs"); job = JsonHelper.D("id", id, "number", "JOB-" + id.ToString("D5"), "details", JsonHelper.D()); Table("jobs").Add(job); }
        var d = JsonHelper.Obj(job["details"]);
        // Only these keys are taken from the payload; a key that is absent keeps its stored value.
        foreach (var k in new[] { "date", "from", "to", "scope", "workers", "ppe", "emergency", "approver", "qualification", "references", "exclusions", "declaration", "templateKind", "templateVersion", "templateReviewed" }) if (flat.ContainsKey(k)) d[k] = flat[k];
        if (flat.ContainsKey("hazards")) d["hazards"] = flat["hazards"];
        // Accepts either the form's text "Reviewed for this job" or a true value, and stores a
        // bool.
        d["templateReviewed"] = JsonHelper.S(d, "templateReviewed") == "Reviewed for this job" || Truthy(JsonHelper.Get(d, "templateReviewed"));
        // A blank job date becomes today; a save without approval sets the status back to draft.
        job["company_id"] = site["company_id"]; job["site_id"] = site["id"]; job["date"] = JsonHelper.S(d, "date") == "" ? Today() : JsonHelper.S(d, "date"); job["status"] = approve ? "approved" : "draft";
        // The approval time is local, to the minute.
        if (approve) job["approvedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        job["details"] = d; return job["id"];
    }
    /// <summary>Fills the shapes the job's readers use: flat details, details.details, company and site objects.</summary>
    void JobOut(Dictionary<string,object> j) {
        // Ensures details is a dictionary on this copy, so the lines below can add to it.
        var d = JsonHelper.Obj(j["details"]); j["details"] = d;
        // Readers that expect details.details find the service period there.
        d["details"] = JsonHelper.D("from", JsonHelper.S(d, "from"), "to", JsonHelper.S(d, "to"));
        // Copies of the company and site; a missing one gives null.
        d["company"] = Copy(Find(Table("companies"), JsonHelper.Get(j, "company_id"))); d["site"] = Copy(Find(Table("sites"), JsonHelper.Get(j, "site_id")));
        // Ids and date are copied down into details for readers that look only there.
        d["company_id"] = JsonHelper.Get(j, "company_id"); d["site_id"] = JsonHelper.Get(j, "site_id"); if (JsonHelper.S(d, "date") == "") d["date"] = JsonHelper.Get(j, "date");
    }

    /// <summary>
    /// The export header and column order; import looks columns up by header name, so their order
    /// is not required on import.
    /// </summary>
    static readonly string[] CsvColumns = { "company", "site", "number", "description", "location", "kind", "type", "profile", "result", "test_date", "next_due", "manufacturer", "model", "serial", "failure", "notes" };
    /// <summary>
    /// A cell with a comma, quote or line break is quoted with inner quotes doubled, so a"b,c
    /// becomes "a""b,c".
    /// </summary>
    static string Csv(IEnumerable<string> cells) { return string.Join(",", cells.Select(c => c.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c)); }
    /// <summary>
    /// A small state machine: inside quotes everything is kept, and a doubled quote is one literal
    /// quote.
    /// </summary>
    static List<List<string>> ParseCsv(string text) {
        var rows = new List<List<string>>(); var row = new List<string>(); var cell = new StringBuilder(); bool quoted = false;
        for (int i = 0; i < text.Length; i++) {
            char ch = text[i];
            // A single quote inside quotes ends quoted mode, so text that follows it continues the
            // same cell.
            if (quoted) { if (ch == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else quoted = false; } else cell.Append(ch); }
            else if (ch == '"') quoted = true; else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\n' || ch == '\r') { if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; row.Add(cell.ToString()); cell.Clear(); if (row.Any(c => c != "")) rows.Add(row); row = new List<string>(); }
            else cell.Append(ch);
        }
        // The last row is added even without a final line break; rows whose cells are all empty
        // are dropped throughout.
        row.Add(cell.ToString()); if (row.Any(c => c != "")) rows.Add(row); return rows;
    }
    /// <summary>Reads back the site CSV export. A preview counts only; a second import skips what is present.</summary>
    Dictionary<string,object> ImportCsv(string text, bool preview) {
        // The first row is the header, so at least one data row is needed.
        var rows = ParseCsv(text ?? ""); if (rows.Count < 2) throw new Exception("The CSV has no asset rows.");
        // Headers are trimmed and lower-cased; the four identifying columns must be present.
        var head = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList(); foreach (var need in new[] { "company", "site", "number", "description" }) if (!head.Contains(need)) throw new Exception("The CSV lacks the column \"" + need + "\". Use a site CSV exported by ObroFen.");
        // Returns the trimmed cell under a header, or "" when the column is missing or the row is
        // short.
        Func<List<string>, string, string> cell = (r, k) => { int i = head.IndexOf(k); return i >= 0 && i < r.Count ? r[i].Trim() : ""; };
        var data = rows.Skip(1).ToList(); var names = data.Select(r => cell(r, "company")).Where(n => n != "").Distinct().ToList();
        // Exactly one distinct non-blank company name is allowed per file.
        if (names.Count != 1) throw new Exception("Import one company's assets at a time.");
        // The company is matched by name, ignoring case, among active companies only.
        var company = Table("companies").FirstOrDefault(c => string.Equals(JsonHelper.S(c, "name"), names[0], StringComparison.OrdinalIgnoreCase));
        int assets = 0, records = 0, skipped = 0; object cid = company == null ? null : company["id"];
        // A preview does not create the company; with cid null no site matches, so every row
        // counts as new.
        if (!preview && company == null) cid = SaveCompany(JsonHelper.D("name", names[0], "code", "", "details", JsonHelper.D()));
        foreach (var r in data) {
            // A blank site means a site named after the company.
            var siteName = cell(r, "site") == "" ? names[0] : cell(r, "site");
            var site = Table("sites").FirstOrDefault(s => JsonHelper.S(s, "company_id") == JsonHelper.Text(cid) && string.Equals(JsonHelper.S(s, "name"), siteName, StringComparison.OrdinalIgnoreCase));
            // An asset is matched by number within the site, archived assets included.
            var existing = site == null ? null : Table("assets").Concat(Table("archivedAssets")).FirstOrDefault(a => JsonHelper.S(a, "site_id") == JsonHelper.S(site, "id") && JsonHelper.S(a, "number") == cell(r, "number"));
            bool hasRecord = cell(r, "result") != "" && cell(r, "test_date") != "";
            // A row is skipped when its asset exists and either carries no record or that asset
            // already has a record on the same date, so a second import of the same file adds
            // nothing.
            if (existing != null && (!hasRecord || Records(existing).Any(x => JsonHelper.S(x, "date") == cell(r, "test_date")))) { skipped++; continue; }
            // Counts a new asset and a new record separately; a row can add both.
            if (existing == null) assets++; if (hasRecord) records++;
            if (preview) continue;
            // A missing site is created for the company with an empty code and address.
            if (site == null) site = Find(Table("sites"), SaveSite(JsonHelper.D("company_id", cid, "name", siteName, "code", "", "address", "")));
            bool fire = cell(r, "kind") == "fire";
            if (hasRecord) {
                // A row with a record goes through SaveTest, which validates it and creates the
                // asset when new.
                var id = SaveTest(JsonHelper.D("id", existing == null ? null : existing["id"], "company_id", cid, "site_id", site["id"], "fire", fire, "description", cell(r, "description"), "location", cell(r, "location"), "type", cell(r, "type"), "profile", cell(r, "profile"), "result", cell(r, "result"), "date", cell(r, "test_date"), "due", cell(r, "next_due"), "manufacturer", cell(r, "manufacturer"), "model", cell(r, "model"), "serial", cell(r, "serial"), "failure", cell(r, "failure"), "notes", cell(r, "notes")));
                // The imported number replaces the generated one only when no active asset already
                // uses it.
                if (existing == null && cell(r, "number") != "" && !Table("assets").Any(a => JsonHelper.S(a, "number") == cell(r, "number"))) Find(Table("assets"), id)["number"] = cell(r, "number");
            } else { int id = NextId("assets"); Table("assets").Add(JsonHelper.D("id", id, "number", cell(r, "number") == "" || Table("assets").Any(a => JsonHelper.S(a, "number") == cell(r, "number")) ? (fire ? "F" : "T") + id.ToString("D5") : cell(r, "number"), "company_id", cid, "site_id", site["id"], "required_test", fire ? "fire" : "electrical", "description", cell(r, "description"), "location", cell(r, "location"), "type", cell(r, "type"), "profile", fire ? "FIRE" : cell(r, "profile"), "records", new List<object>())); }
        }
        // Returns the counts, plus the company id, which is null after a preview for a new
        // company.
        return JsonHelper.D("company", names[0], "company_id", cid, "assets", assets, "records", records, "skipped", skipped);
    }

    static Dictionary<string,string> Query(string q) {
        // Leading "?" and "&" are dropped. A later duplicate key overwrites an earlier one, a key
        // without "=" gets "", and only values are unescaped, so "+" stays a plus sign.
        var d = new Dictionary<string,string>(); foreach (var part in (q ?? "").TrimStart('?', '&').Split('&')) { if (part == "") continue; int i = part.IndexOf('='); d[i < 0 ? part : part.Substring(0, i)] = i < 0 ? "" : Uri.UnescapeDataString(part.Substring(i + 1)); }
        return d;
    }
    public byte[] Download(string path, string query) {
        lock (gate) {
            Live(); var q = Query(query); string v;
            switch (path) {
                // The backup is the whole store, id counters included, serialized as it is held.
                case "/api/backup": return Encoding.UTF8.GetBytes(JsonHelper.Json.Serialize(db));
                // The PDF kind comes from the query; a missing kind reaches Pdf as "" and is
                // refused there.
                case "/api/pdf": return Documents.Pdf(this, q.TryGetValue("kind", out v) ? v : "", q);
                case "/api/export":
                    // An invoice export is the invoice PDF.
                    if (q.TryGetValue("type", out v) && v == "invoice") return Documents.Pdf(this, "invoice", q);
                    // Filters active assets by company and site ids as text; a filter left out
                    // keeps every asset, and the rows are the asset views.
                    var assets = Table("assets").Where(a => (!q.ContainsKey("company") || JsonHelper.S(a, "company_id") == q["company"]) && (!q.ContainsKey("site") || JsonHelper.S(a, "site_id") == q["site"])).Select(AssetOut).ToList();
                    // The "list" layout gives one row per asset, any other the detailed register;
                    // History is called back while this lock is held.
                    if (q.TryGetValue("format", out v) && v == "xlsx") return Documents.Workbook(assets, q.TryGetValue("layout", out v) && v == "list", id => History(id));
                    // Plain CSV with CRLF line ends and the header first.
                    var sb = new StringBuilder(Csv(CsvColumns) + "\r\n");
                    // Each row shows the asset's latest record, its company looked up by id, plus
                    // the equipment fields from the test details.
                    foreach (var a in assets) { var company = Find(Table("companies"), a["company_id"]); var td = JsonHelper.Get(a, "test_details"); sb.Append(Csv(new[] { JsonHelper.S(company, "name"), JsonHelper.S(a, "site"), JsonHelper.S(a, "number"), JsonHelper.S(a, "description"), JsonHelper.S(a, "location"), JsonHelper.S(a, "required_test"), JsonHelper.S(a, "type"), JsonHelper.S(a, "profile"), JsonHelper.S(a, "result"), JsonHelper.S(a, "date"), JsonHelper.S(a, "due"), JsonHelper.S(td, "manufacturer"), JsonHelper.S(td, "model"), JsonHelper.S(td, "serial"), JsonHelper.S(td, "failure"), JsonHelper.S(td, "notes") }) + "\r\n"); }
                    return Encoding.UTF8.GetBytes(sb.ToString());
                default: throw new Exception("Unknown download " + path);
            }
        }
    }
    /// <summary>Replaces the store with a backup file after checking that it is an ObroFen store.</summary>
    public void Restore(string path) {
        lock (gate) {
            // Requires the companies, sites and drafts keys before the store is replaced.
            Live(); var text = File.ReadAllText(path); var parsed = JsonHelper.Json.DeserializeObject(text) as Dictionary<string,object>;
            if (parsed == null || !parsed.ContainsKey("companies") || !parsed.ContainsKey("sites") || !parsed.ContainsKey("drafts")) throw new Exception("This file is not an ObroFen backup.");
            // Load normalises the backup, or throws and keeps the current store; Save then writes
            // the restored store to disk.
            db = Load(text); Save();
        }
    }
    /// <summary>
    /// Takes the lock, so a call already running finishes first; every later call throws in Live.
    /// </summary>
    public void Dispose() { lock (gate) { disposed = true; } }

    // Read access for the document builders, under the caller's lock.
    internal Dictionary<string,object> Raw { get { return db; } }
    /// <summary>
    /// Looks in active assets, then archived ones, and returns the read-out view, or null for an
    /// unknown id.
    /// </summary>
    internal Dictionary<string,object> Asset(object id) { var a = Find(Table("assets"), id) ?? Find(Table("archivedAssets"), id); return a == null ? null : AssetOut(a); }
}
}
