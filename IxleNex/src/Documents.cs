using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace IxleNex {
/// <summary>
/// The PDFs (invoice, quote, JSA, certificate, service report) and Excel registers that LocalApi
/// serves. Runs under LocalApi's lock.
/// </summary>
static class Documents {
    /// <summary>PDFsharp finds no system fonts on Linux; this resolver serves DejaVu Sans.</summary>
    sealed class Fonts : IFontResolver {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) { return new FontResolverInfo(bold ? "DejaVuSans-Bold" : "DejaVuSans"); }
        public byte[] GetFont(string face) {
            foreach (var dir in new[] { "/usr/share/fonts/truetype/dejavu", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }) { var f = Path.Combine(dir ?? "", face + ".ttf"); if (File.Exists(f)) return File.ReadAllBytes(f); }
            var win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", face.EndsWith("Bold") ? "arialbd.ttf" : "arial.ttf");
            if (File.Exists(win)) return File.ReadAllBytes(win);
            throw new Exception("Font " + face + " is missing. Install fonts-dejavu-core.");
        }
    }
    static Documents() { if (GlobalFontSettings.FallbackFontResolver == null) GlobalFontSettings.FallbackFontResolver = new Fonts(); }

    /// <summary>A top-down page writer: text wraps, tables break across pages.</summary>
    sealed class Doc {
        readonly PdfDocument pdf = new PdfDocument(); XGraphics g; double y; const double Left = 40, Width = 515, Bottom = 800;
        readonly string watermark;
        public Doc(string title, string watermark) { this.watermark = watermark; pdf.Info.Title = title; NewPage(); }
        void NewPage() { if (g != null) g.Dispose(); var page = pdf.AddPage(); page.Size = PdfSharp.PageSize.A4; g = XGraphics.FromPdfPage(page); y = 40; if (watermark != "") g.DrawString(watermark, new XFont("DejaVu Sans", 60, XFontStyleEx.Bold), new XSolidBrush(XColor.FromArgb(60, 220, 38, 38)), new XRect(0, 330, 595, 100), XStringFormats.Center); }
        void Room(double h) { if (y + h > Bottom) NewPage(); }
        static XFont F(double size, bool bold) { return new XFont("DejaVu Sans", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular); }
        List<string> Wrap(string text, XFont font, double width) {
            var lines = new List<string>();
            foreach (var para in (text ?? "").Replace("\r", "").Split('\n')) {
                var line = ""; foreach (var word in para.Split(' ')) { var t = line == "" ? word : line + " " + word; if (line != "" && g.MeasureString(t, font).Width > width) { lines.Add(line); line = word; } else line = t; }
                lines.Add(line);
            }
            return lines;
        }
        public void Text(string text, double size = 10, bool bold = false, double x = Left, double width = Width) { var f = F(size, bold); foreach (var l in Wrap(text, f, width)) { Room(size + 5); g.DrawString(l, f, XBrushes.Black, new XRect(x, y, width, size + 5), XStringFormats.TopLeft); y += size + 5; } }
        public void Gap(double h = 8) { y += h; }
        public void Field(string label, string value) { if ((value ?? "").Trim() == "") return; Room(15); var top = y; var f = F(10, false); foreach (var l in Wrap(label, F(9, true), 175)) { g.DrawString(l, F(9, true), XBrushes.DimGray, new XRect(Left, y, 175, 14), XStringFormats.TopLeft); y += 13; } var end = y; y = top; foreach (var l in Wrap(value, f, Width - 185)) { Room(15); g.DrawString(l, f, XBrushes.Black, new XRect(Left + 185, y, Width - 185, 14), XStringFormats.TopLeft); y += 14; } y = Math.Max(y, end) + 2; }
        public void Logo(string dataUrl) {
            if ((dataUrl ?? "").IndexOf(',') < 0) return;
            try { using (var ms = new MemoryStream(Convert.FromBase64String(dataUrl.Split(',')[1]))) { var img = XImage.FromStream(ms); double h = 50, w = Math.Min(160, img.PixelWidth * h / Math.Max(1, img.PixelHeight)); g.DrawImage(img, Left + Width - w, 36, w, h); } } catch { }
        }
        public void Table(string[] heads, double[] widths, IEnumerable<string[]> rows) {
            var hf = F(8, true); var f = F(8, false); double scale = Width / widths.Sum();
            Action head = () => { Room(30); double x = Left; for (int i = 0; i < heads.Length; i++) { g.DrawRectangle(new XSolidBrush(XColor.FromArgb(241, 245, 249)), x, y, widths[i] * scale, 16); g.DrawString(heads[i], hf, XBrushes.Black, new XRect(x + 2, y + 2, widths[i] * scale - 4, 14), XStringFormats.TopLeft); x += widths[i] * scale; } y += 18; };
            head();
            foreach (var r in rows) {
                var cells = r.Select((c, i) => Wrap(c, f, widths[i] * scale - 4)).ToList(); double h = cells.Max(c => c.Count) * 11 + 3;
                if (y + h > Bottom) { NewPage(); head(); }
                double x = Left; for (int i = 0; i < heads.Length; i++) { for (int k = 0; k < cells[i].Count; k++) g.DrawString(cells[i][k], f, XBrushes.Black, new XRect(x + 2, y + k * 11, widths[i] * scale - 4, 11), XStringFormats.TopLeft); x += widths[i] * scale; }
                y += h; g.DrawLine(new XPen(XColor.FromArgb(226, 232, 240), 0.5), Left, y - 1, Left + Width, y - 1);
            }
            y += 6;
        }
        public byte[] Bytes() { g.Dispose(); using (var ms = new MemoryStream()) { pdf.Save(ms, false); return ms.ToArray(); } }
    }

    static string S(object o, string k) { return JsonHelper.S(o, k); }
    static string Money(decimal v) { return "$" + v.ToString("N2", CultureInfo.InvariantCulture); }
    static void Business(Doc doc, object b, string heading) {
        doc.Logo(S(b, "logo")); doc.Text(S(b, "trading") == "" ? S(b, "business") : S(b, "trading"), 16, true, 40, 330);
        if (S(b, "trading") != "" && S(b, "business") != "") doc.Text(S(b, "business"), 9, false, 40, 330);
        doc.Text(string.Join("  ·  ", new[] { S(b, "abn") == "" ? "" : "ABN " + S(b, "abn"), S(b, "phone"), S(b, "email") }.Where(x => x != "")), 9); doc.Text(S(b, "address"), 9);
        doc.Gap(10); doc.Text(heading, 14, true); doc.Gap(4);
    }
    static void Customer(Doc doc, object company, object site) {
        var d = JsonHelper.Get(company, "details"); doc.Field("Customer", S(company, "name")); doc.Field("Contact", string.Join("  ·  ", new[] { S(d, "contact"), S(d, "phone"), S(d, "email") }.Where(x => x != "")));
        doc.Field("Address", S(d, "address")); if (S(d, "abn") != "") doc.Field("ABN", S(d, "abn")); if (site != null) doc.Field("Site", S(site, "name") + (S(site, "address") == "" ? "" : " — " + S(site, "address")));
    }
    static void Lines(Doc doc, object lines, object gstValue, string totalCents) {
        var rows = JsonHelper.Rows(lines); decimal sub = rows.Sum(l => LocalApi.Dec(JsonHelper.Get(l, "qty")) * LocalApi.Dec(JsonHelper.Get(l, "price"))); decimal gst = JsonHelper.Text(gstValue) == "" ? 10m : LocalApi.Dec(gstValue);
        doc.Table(new[] { "Description", "Qty", "Unit price", "Amount" }, new[] { 55d, 10, 17, 18 }, rows.Select(l => new[] { S(l, "description"), S(l, "qty"), Money(LocalApi.Dec(JsonHelper.Get(l, "price"))), Money(LocalApi.Dec(JsonHelper.Get(l, "qty")) * LocalApi.Dec(JsonHelper.Get(l, "price"))) }));
        decimal total = totalCents == "" ? Math.Round(sub * (1 + gst / 100m), 2) : LocalApi.Dec(totalCents) / 100m;
        doc.Field("Subtotal", Money(sub)); doc.Field("GST " + gst.ToString("0.##", CultureInfo.InvariantCulture) + " %", Money(total - sub)); doc.Field("Total AUD", Money(total));
    }

    internal static byte[] Pdf(LocalApi api, string kind, Dictionary<string,string> q) {
        var db = api.Raw; var b = db["business"]; string id; q.TryGetValue("id", out id);
        switch (kind) {
            case "invoice": {
                var inv = LocalApi.Row(api.Table("invoices"), id); if (inv == null) throw new Exception("That invoice no longer exists.");
                var d = JsonHelper.Get(inv, "details"); bool paid = S(inv, "paid") == "1";
                var doc = new Doc("Invoice " + S(inv, "number"), paid ? "PAID" : ""); Business(doc, b, "TAX INVOICE " + S(inv, "number"));
                doc.Field("Invoice date", S(inv, "date")); doc.Field("Due date", S(inv, "due")); doc.Field("Status", paid ? "PAID" : "UNPAID");
                Customer(doc, LocalApi.Row(api.Table("companies"), JsonHelper.Get(inv, "company_id")), LocalApi.Row(api.Table("sites"), S(d, "site_id"))); doc.Gap();
                Lines(doc, JsonHelper.Get(d, "lines"), JsonHelper.Get(d, "gst"), S(d, "total")); doc.Field("Notes", S(d, "notes"));
                doc.Gap(); doc.Field("Payment", S(b, "bank") == "" ? "" : S(b, "bank") + "  ·  Reference " + S(inv, "number"));
                return doc.Bytes();
            }
            case "quote": {
                var r = LocalApi.Row(api.Table("crm"), id); if (r == null || S(r, "kind") != "quote") throw new Exception("Select a quote first.");
                var number = "QT-" + S(r, "id").PadLeft(5, '0'); var doc = new Doc("Quotation " + number, ""); Business(doc, b, "QUOTATION " + number);
                doc.Field("Quote description", S(r, "title")); doc.Field("Quote date", S(r, "date")); doc.Field("Valid until", S(r, "validUntil"));
                var company = LocalApi.Row(api.Table("companies"), JsonHelper.Get(r, "company_id"));
                if (company != null) Customer(doc, company, LocalApi.Row(api.Table("sites"), JsonHelper.Get(r, "site_id")));
                else { doc.Field("Customer", S(r, "contactName")); doc.Field("Contact", string.Join("  ·  ", new[] { S(r, "phone"), S(r, "email") }.Where(x => x != ""))); doc.Field("Address", S(r, "address")); doc.Field("Site", S(r, "siteName")); }
                doc.Gap(); Lines(doc, JsonHelper.Get(r, "lines"), JsonHelper.Get(r, "gst"), "");
                doc.Field("Scope / exclusions", S(r, "notes")); doc.Field("Payment / work terms", S(r, "terms")); doc.Field("Start / finish dates", S(r, "workDates")); doc.Field("Payment method", S(r, "paymentMethod"));
                return doc.Bytes();
            }
            case "jsa": case "certificate": {
                var j = LocalApi.Row(api.Table("jobs"), id); if (j == null) throw new Exception("Select a job.");
                var d = JsonHelper.Get(j, "details"); bool draft = S(j, "status") != "approved";
                var company = LocalApi.Row(api.Table("companies"), JsonHelper.Get(j, "company_id")); var site = LocalApi.Row(api.Table("sites"), JsonHelper.Get(j, "site_id"));
                var doc = new Doc(kind == "jsa" ? "JSA " + S(j, "number") : "Certificate " + S(j, "number"), draft ? "DRAFT" : "");
                Business(doc, b, (kind == "jsa" ? "JOB SAFETY ANALYSIS " : "COMPLETION / COMPLIANCE CERTIFICATE ") + S(j, "number") + (draft ? " — DRAFT" : ""));
                doc.Field("Status", draft ? "DRAFT — not an issued document" : "Approved " + S(j, "approvedAt")); Customer(doc, company, site);
                doc.Field("Job document date", S(j, "date")); doc.Field("Service period", S(d, "from") + " to " + S(d, "to")); doc.Field("Exact work scope", S(d, "scope"));
                if (kind == "jsa") {
                    doc.Field("Workers / supervisor", S(d, "workers")); doc.Field("PPE / permits / isolations", S(d, "ppe")); doc.Field("Emergency arrangements", S(d, "emergency")); doc.Gap();
                    doc.Text("Hazards and controls", 11, true);
                    doc.Table(new[] { "Task", "Hazard", "Initial risk", "Controls", "Residual risk" }, new[] { 20d, 20, 12, 36, 12 }, JsonHelper.Rows(JsonHelper.Get(d, "hazards")).Select(h => new[] { S(h, "task"), S(h, "hazard"), S(h, "initial"), S(h, "controls"), S(h, "residual") }));
                } else {
                    doc.Field("Responsible person", S(d, "approver")); doc.Field("Qualification / licence / authority", S(d, "qualification")); doc.Field("Applicable requirements / standards", S(d, "references"));
                    doc.Field("Exclusions / limitations", S(d, "exclusions")); doc.Field("Declaration", S(d, "declaration")); doc.Field("Template", S(d, "templateVersion") + (S(d, "templateReviewed") == "True" ? " · reviewed for this job" : " · review pending")); doc.Gap();
                    doc.Text("Latest saved result of each asset in the service period", 11, true);
                    doc.Table(new[] { "Asset", "Description", "Type", "Test date", "Result", "Next due" }, new[] { 14d, 30, 20, 12, 10, 14 }, api.Results(JsonHelper.Get(j, "site_id"), S(d, "from"), S(d, "to"), S(d, "templateKind")).Select(x => new[] { S(x.Item1, "number"), S(x.Item1, "description"), S(x.Item1, "type"), S(x.Item2, "date"), S(x.Item2, "result"), S(x.Item2, "due") }));
                    doc.Text("This document does not replace prescribed statutory forms.", 8);
                }
                return doc.Bytes();
            }
            case "report": {
                string company, site, from, to, service; q.TryGetValue("company", out company); q.TryGetValue("site", out site); q.TryGetValue("from", out from); q.TryGetValue("to", out to); q.TryGetValue("service", out service);
                var job = id == null ? null : LocalApi.Row(api.Table("jobs"), id);
                if (job != null) { var d = JsonHelper.Get(job, "details"); company = S(job, "company_id"); site = S(job, "site_id"); from = S(d, "from"); to = S(d, "to"); service = S(d, "templateKind"); }
                from = string.IsNullOrEmpty(from) ? "0000-00-00" : from; to = string.IsNullOrEmpty(to) ? "9999-99-99" : to; service = service ?? "";
                var siteRow = LocalApi.Row(api.Table("sites"), site); if (siteRow == null) throw new Exception("Choose a company and site first.");
                bool fire = service == "fire"; var doc = new Doc("Service report", ""); Business(doc, b, (fire ? "FIRE SAFETY" : service == "electrical" ? "ELECTRICAL TEST AND TAG" : "") + " SERVICE REPORT");
                Customer(doc, LocalApi.Row(api.Table("companies"), siteRow["company_id"]), siteRow); doc.Field("Period", from.Replace("0000-00-00", "start") + " to " + to.Replace("9999-99-99", "today")); doc.Gap();
                var rows = new List<string[]>();
                foreach (var a in api.Table("assets").Where(x => S(x, "site_id") == S(siteRow, "id") && (service == "" || (S(x, "required_test") == "fire") == fire)))
                    foreach (var r in JsonHelper.Rows(JsonHelper.Get(a, "records")).Where(r => string.CompareOrdinal(S(r, "date"), from) >= 0 && string.CompareOrdinal(S(r, "date"), to) <= 0).OrderBy(r => S(r, "date"))) {
                        var v = JsonHelper.Get(r, "values");
                        rows.Add(fire ? new[] { S(a, "number"), S(a, "description") + " / " + S(a, "location"), S(a, "type") + "\n" + string.Join(" ", S(v, "manufacturer"), S(v, "model"), S(v, "serial")).Trim(), S(r, "date"), S(r, "result") + "\n" + S(v, "serviceStatus"), S(r, "due"), string.Join("\n", new[] { S(v, "serviceLevel"), S(v, "procedureReference"), S(v, "work"), S(v, "measurements"), S(v, "failure"), S(v, "notes") }.Where(x => x != "")) + "\n" + string.Join("; ", JsonHelper.Rows(JsonHelper.Get(r, "checklist")).Select(c => S(c, "Item") + ": " + S(c, "Result")).Where(c => !c.EndsWith(": "))) }
                            : new[] { S(a, "number"), S(a, "description") + " / " + S(a, "location"), S(a, "type") + " / " + S(a, "profile"), S(r, "date"), S(r, "result"), S(r, "due"), string.Join("\n", new[] { S(v, "polarity") == "" ? "" : "Polarity " + S(v, "polarity"), S(v, "rcd_ms") == "" ? "" : "RCD " + S(v, "rcd_ms") + " ms " + S(v, "rcd_ma") + " mA " + S(v, "rcd_mode"), S(v, "failure"), S(v, "notes") }.Where(x => x != "")) });
                    }
                doc.Text(rows.Count + " service records · " + rows.Count(r => r[4].StartsWith("FAIL")) + " FAIL", 10, true);
                doc.Table(new[] { "Asset", "Description / location", fire ? "Type / equipment" : "Type / profile", "Date", "Result", "Next due", fire ? "Service, checklist and notes" : "Readings and notes" }, new[] { 11d, 22, 18, 11, 9, 11, 28 }, rows);
                doc.Field("Tester", S(b, "operator") + (S(b, "licence") == "" ? "" : " · " + S(b, "licence")));
                return doc.Bytes();
            }
            default: throw new Exception("Unknown document " + kind);
        }
    }

    /// <summary>The asset list (one row an asset) or the detailed register (one row a service, every detail).</summary>
    internal static byte[] Workbook(List<Dictionary<string,object>> assets, bool list, Func<string, List<Dictionary<string,object>>> history) {
        using (var wb = new XLWorkbook()) {
            var ws = wb.Worksheets.Add(list ? "Asset list" : "Asset register"); var rows = new List<string[]>(); string[] heads;
            if (list) { heads = new[] { "Asset", "Description", "Location", "Type", "Last test", "Next due", "Result" }; rows.AddRange(assets.Select(a => new[] { S(a, "number"), S(a, "description"), S(a, "location"), S(a, "type"), S(a, "date"), S(a, "due"), S(a, "result") })); }
            else {
                var records = assets.SelectMany(a => history(S(a, "id")).Select(h => Tuple.Create(a, h))).ToList();
                var keys = records.SelectMany(r => JsonHelper.Obj(JsonHelper.Get(r.Item2, "details")).Keys).Where(k => !new[] { "description", "location", "type", "profile", "result", "date", "due" }.Contains(k)).Distinct().ToList();
                heads = new[] { "Asset", "Description", "Location", "Site", "Kind", "Type", "Profile", "Test date", "Result", "Next due", "Operator" }.Concat(keys).Concat(new[] { "Checklist" }).ToArray();
                rows.AddRange(records.Select(r => new[] { S(r.Item1, "number"), S(r.Item1, "description"), S(r.Item1, "location"), S(r.Item1, "site"), S(r.Item1, "required_test"), S(r.Item1, "type"), S(r.Item1, "profile"), S(r.Item2, "date"), S(r.Item2, "result"), S(r.Item2, "due"), S(r.Item2, "operator") }.Concat(keys.Select(k => S(JsonHelper.Get(r.Item2, "details"), k))).Concat(new[] { string.Join("; ", JsonHelper.Rows(JsonHelper.Get(r.Item2, "checklist")).Select(c => string.Join(" ", c.Values.Select(JsonHelper.Text)).Trim())) }).ToArray()));
            }
            for (int c = 0; c < heads.Length; c++) { ws.Cell(1, c + 1).Value = heads[c]; ws.Cell(1, c + 1).Style.Font.Bold = true; }
            for (int r = 0; r < rows.Count; r++) for (int c = 0; c < rows[r].Length; c++) ws.Cell(r + 2, c + 1).Value = rows[r][c];
            for (int c = 0; c < heads.Length; c++) ws.Column(c + 1).Width = c == 1 ? 36 : 16;
            using (var ms = new MemoryStream()) { wb.SaveAs(ms); return ms.ToArray(); }
        }
    }
}
}
