using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace IxleNex {
/// <summary>
/// Reads and builds the loose JSON-shaped records the form and LocalApi pass around. Every reader
/// is null-safe: a missing record or key gives null, "" or the default.
/// </summary>
public static class JsonHelper {
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
    public static Dictionary<string,object> D(params object[] kv) { var d = new Dictionary<string,object>(); for (int i = 0; i + 1 < kv.Length; i += 2) d[Convert.ToString(kv[i])] = kv[i + 1]; return d; }
    /// <summary>Dictionaries are read by key; other objects (such as Choice) by public member name, ignoring case.</summary>
    public static object Get(object o, string key) {
        if (o == null || key == null) return null;
        var d = o as IDictionary<string,object>; if (d != null) { object v; return d.TryGetValue(key, out v) ? v : null; }
        var id = o as IDictionary; if (id != null) return id.Contains(key) ? id[key] : null;
        if (o is string || o.GetType().IsPrimitive) return null;
        var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase;
        var p = o.GetType().GetProperty(key, flags); if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(o);
        var f = o.GetType().GetField(key, flags); return f == null ? null : f.GetValue(o);
    }
    public static string S(object o, string key) { return Text(Get(o, key)); }
    internal static string Text(object v) {
        if (v == null) return ""; if (v is bool) return (bool)v ? "True" : "False";
        if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture); if (v is float) return ((float)v).ToString("R", CultureInfo.InvariantCulture);
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }
    public static double N(object o, string key, double def = 0) { return Num(Get(o, key), def); }
    internal static double Num(object v, double def = 0) {
        if (v == null || v is bool) return def; if (v is IConvertible && !(v is string)) try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return def; }
        double r; return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : def;
    }
    /// <summary>A whole number, def when missing, never below min.</summary>
    public static int Int(object o, string key, int def, int min) { return Math.Max(min, (int)Math.Round(N(o, key, def))); }
    public static List<Dictionary<string,object>> Rows(object o) {
        var list = o as List<Dictionary<string,object>>; if (list != null) return list;
        var rows = new List<Dictionary<string,object>>(); var e = o as IEnumerable; if (e == null || o is string || o is IDictionary) return rows;
        foreach (var x in e) rows.Add(Obj(x)); return rows;
    }
    /// <summary>The same instance for a dictionary, a parsed copy for a JSON object string, else a new dictionary.</summary>
    public static Dictionary<string,object> Obj(object o) {
        var d = o as Dictionary<string,object>; if (d != null) return d;
        var s = o as string; if (s != null && s.TrimStart().StartsWith("{")) try { return Obj(Json.DeserializeObject(s)); } catch { }
        var r = new Dictionary<string,object>();
        var gd = o as IDictionary<string,object>; if (gd != null) { foreach (var kv in gd) r[kv.Key] = kv.Value; return r; }
        var id = o as IDictionary; if (id != null) foreach (DictionaryEntry kv in id) r[Convert.ToString(kv.Key)] = kv.Value;
        return r;
    }
    public static IEnumerable<string> Strings(object o) { var e = o as IEnumerable; if (e == null || o is string) return new string[0]; return e.Cast<object>().Select(Text).ToList(); }
}
/// <summary>A combo or list item: Id is the stored value, the text is what the user sees.</summary>
public class Choice {
    public string Id; public string Text;
    public Choice(string id, string text) { Id = id ?? ""; Text = text ?? ""; }
    public override string ToString() { return Text; }
}
}
