/*
 * Builds the downloadable PDFs and workbooks from the in-memory store. Pdf chooses a layout by
 * kind and reads records through LocalApi's Table, Find and LatestResults. It writes them top-down
 * through the nested Doc page writer, whose Bytes call ends the document and returns the file.
 * Business, Customer and Lines are shared blocks: the business header, the customer block, and
 * priced lines with GST and total. Workbook fills one worksheet from asset views passed in,
 * calling the history callback per asset for the detailed layout. The static constructor installs
 * a fallback font resolver before Pdf or Workbook first runs.
 */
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
        /// <summary>
        /// Every family name maps to one of two faces, chosen only by bold; italic is ignored, so
        /// italic text is drawn upright. The face name returned here is what GetFont receives.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) { return new FontResolverInfo(bold ? "DejaVuSans-Bold" : "DejaVuSans"); }
        public byte[] GetFont(string face) {
            // Looks for "<face>.ttf" first in the DejaVu directory, then in the system font
            // folder, and returns the first file found.
            foreach (var dir in new[] { "/usr/share/fonts/truetype/dejavu", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }) { var f = Path.Combine(dir ?? "", face + ".ttf"); if (File.Exists(f)) return File.ReadAllBytes(f); }
            // As a last resort it substitutes Arial from the Windows font folder, picking the bold
            // file when the face name ends in "Bold", so "DejaVuSans-Bold" loads arialbd.ttf.
            var win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", face.EndsWith("Bold") ? "arialbd.ttf" : "arial.ttf");
            if (File.Exists(win)) return File.ReadAllBytes(win);
            // With no font file anywhere, text cannot be measured or drawn, so the document fails
            // with this message instead of producing a PDF.
            throw new Exception("Font " + face + " is missing. Install fonts-dejavu-core.");
        }
    }
    /// <summary>
    /// Sets the resolver only when none is installed, so one set elsewhere in the process is kept;
    /// PDFsharp's font settings are global to the process.
    /// </summary>
    static Documents() { if (GlobalFontSettings.FallbackFontResolver == null) GlobalFontSettings.FallbackFontResolver = new Fonts(); }

    /// <summary>A top-down page writer: text wraps, tables break across pages.</summary>
    sealed class Doc {
        /// <summary>
        /// y is the top of the next item in points from the page top. Left and Width give a 40-pt
        /// margin on each side of an A4 page (40 + 515 + 40 = 595 pt wide), and Bottom is the
        /// lowest y content may reach before a page break on the 842-pt-high page.
        /// </summary>
        readonly PdfDocument pdf = new PdfDocument(); XGraphics g; double y; const double Left = 40, Width = 515, Bottom = 800;
        readonly string watermark;
        /// <summary>
        /// The first page is opened here, so g is set before any drawing method runs.
        /// </summary>
        public Doc(string title, string watermark) { this.watermark = watermark; pdf.Info.Title = title; NewPage(); }
        /// <summary>
        /// Disposes the previous page's graphics before opening the next. The watermark is drawn
        /// first on every page so later text lies over it, in red with alpha 60 of 255, centred in
        /// the band from y 330 to 430. An empty watermark draws nothing.
        /// </summary>
        void NewPage() { if (g != null) g.Dispose(); var page = pdf.AddPage(); page.Size = PdfSharp.PageSize.A4; g = XGraphics.FromPdfPage(page); y = 40; if (watermark != "") g.DrawString(watermark, new XFont("DejaVu Sans", 60, XFontStyleEx.Bold), new XSolidBrush(XColor.FromArgb(60, 220, 38, 38)), new XRect(0, 330, 595, 100), XStringFormats.Center); }
        /// <summary>
        /// Breaks the page only when an item of height h would pass Bottom; an item taller than a
        /// whole page is still drawn from the top and runs past Bottom.
        /// </summary>
        void Room(double h) { if (y + h > Bottom) NewPage(); }
        static XFont Font(double size, bool bold) { return new XFont("DejaVu Sans", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular); }
        /// <summary>
        /// Greedy word wrap: carriage returns are dropped and each newline starts a paragraph, and
        /// words join a line while the measured line fits width. A single word wider than width
        /// stays alone on its own line and is not split. An empty paragraph, or null text, yields
        /// one empty line, so blank lines keep their spacing.
        /// </summary>
        List<string> Wrap(string text, XFont font, double width) {
            var lines = new List<string>();
            foreach (var para in (text ?? "").Replace("\r", "").Split('\n')) {
                // The line != "" test lets the first word of a line in even when it alone is too
                // wide, so the loop always makes progress.
                var line = ""; foreach (var word in para.Split(' ')) { var t = line == "" ? word : line + " " + word; if (line != "" && g.MeasureString(t, font).Width > width) { lines.Add(line); line = word; } else line = t; }
                lines.Add(line);
            }
            return lines;
        }
        /// <summary>
        /// Each wrapped line takes size + 5 points, so 10-pt text advances 15 per line. Room is
        /// checked per line, so a long paragraph can continue on the next page.
        /// </summary>
        public void Text(string text, double size = 10, bool bold = false, double x = Left, double width = Width) { var f = Font(size, bold); foreach (var l in Wrap(text, f, width)) { Room(size + 5); g.DrawString(l, f, XBrushes.Black, new XRect(x, y, width, size + 5), XStringFormats.TopLeft); y += size + 5; } }
        public void Gap(double h = 8) { y += h; }
        public void Field(string label, string value) { if ((value ?? "").Trim() == "") return; Room(15); var top = y; var f = Font(10, false); foreach (var l in Wrap(label, Font(9, true), 175)) { g.DrawString(l, Font(9, true), XBrushes.DimGray, new XRect(Left, y, 175, 14), XStringFormats.TopLeft); y += 13; } var end = y; y = top; foreach (var l in Wrap(value, f, Width - 185)) { Room(15); g.DrawString(l, f, XBrushes.Black, new XRect(Left + 185, y, Width - 185, 14), XStringFormats.TopLeft); y += 14; } y = Math.Max(y, end) + 2; }
        public void Logo(string dataUrl) {
            // Needs a data URL with a comma; only the text after the first comma is decoded as
            // base64.
            if ((dataUrl ?? "").IndexOf(',') < 0) return;
            // Scales the image to 50 pt high, with width proportional but at most 160 pt: a 400 ×
            // 200 pixel image gives w = min(160, 400 × 50 / 200) = 100, drawn right-aligned at x
            // 455, y 36. Max(1, …) avoids dividing by zero, and any decode or image error is
            // swallowed so the document renders without a logo.
            try { using (var ms = new MemoryStream(Convert.FromBase64String(dataUrl.Split(',')[1]))) { var img = XImage.FromStream(ms); double h = 50, w = Math.Min(160, img.PixelWidth * h / Math.Max(1, img.PixelHeight)); g.DrawImage(img, Left + Width - w, 36, w, h); } } catch { }
        }
        /// <summary>
        /// Column widths are relative weights scaled to fill Width: the invoice weights 55, 10, 17,
        /// 18 sum to 100, so scale is 5.15 and Description gets 283.25 pt. A row is never split;
        /// when it would cross Bottom a new page starts and the header is repeated. Each row needs
        /// at least as many cells as there are headings.
        /// </summary>
        public void Table(string[] heads, double[] widths, IEnumerable<string[]> rows) {
            var hf = Font(8, true); var f = Font(8, false); double scale = Width / widths.Sum();
            // The header asks for 30 pt of room, more than its own 18, so it does not sit alone at
            // a page foot. It draws a 16-pt light band with 8-pt bold text in each column.
            Action head = () => { Room(30); double x = Left; for (int i = 0; i < heads.Length; i++) { g.DrawRectangle(new XSolidBrush(XColor.FromArgb(241, 245, 249)), x, y, widths[i] * scale, 16); g.DrawString(heads[i], hf, XBrushes.Black, new XRect(x + 2, y + 2, widths[i] * scale - 4, 14), XStringFormats.TopLeft); x += widths[i] * scale; } y += 18; };
            // The header is drawn even when rows is empty, giving an empty table.
            head();
            foreach (var r in rows) {
                // Each cell is wrapped to its column width less 4 pt of padding, and the row
                // height is the tallest cell's line count × 11 + 3, so a cell of three lines makes
                // the row 36 pt.
                var cells = r.Select((c, i) => Wrap(c, f, widths[i] * scale - 4)).ToList(); double h = cells.Max(c => c.Count) * 11 + 3;
                if (y + h > Bottom) { NewPage(); head(); }
                double x = Left; for (int i = 0; i < heads.Length; i++) { for (int k = 0; k < cells[i].Count; k++) g.DrawString(cells[i][k], f, XBrushes.Black, new XRect(x + 2, y + k * 11, widths[i] * scale - 4, 11), XStringFormats.TopLeft); x += widths[i] * scale; }
                // The separator is drawn 1 pt above the next row's top, across the full content
                // width.
                y += h; g.DrawLine(new XPen(XColor.FromArgb(226, 232, 240), 0.5), Left, y - 1, Left + Width, y - 1);
            }
            y += 6;
        }
        /// <summary>
        /// Disposes the last page's graphics and saves the whole document, so nothing can be drawn
        /// afterwards; call it once, as the last step.
        /// </summary>
        public byte[] Bytes() { g.Dispose(); using (var ms = new MemoryStream()) { pdf.Save(ms, false); return ms.ToArray(); } }
    }

    /// <summary>
    /// Uses the invariant culture, grouping thousands with two decimals, so 1234.5 gives
    /// "$1,234.50" whatever the machine's locale.
    /// </summary>
    static string Money(decimal v) { return "$" + v.ToString("N2", CultureInfo.InvariantCulture); }
    /// <summary>
    /// The trading name is the heading, or the legal name when no trading name is set. The width is
    /// limited to 330 pt, ending at x 370, so it stays left of the logo, which starts at x 395 or
    /// later. The legal name is added below only when both names exist. b is null before a business
    /// is saved; the readers then give "" and the header is blank.
    /// </summary>
    static void Business(Doc doc, object b, string heading) {
        doc.Logo(JsonHelper.S(b, "logo")); doc.Text(JsonHelper.S(b, "trading") == "" ? JsonHelper.S(b, "business") : JsonHelper.S(b, "trading"), 16, true, 40, 330);
        if (JsonHelper.S(b, "trading") != "" && JsonHelper.S(b, "business") != "") doc.Text(JsonHelper.S(b, "business"), 9, false, 40, 330);
        // Only non-empty parts join the contact line, and ABN gets its prefix only when present;
        // an empty address still advances y by one line.
        doc.Text(string.Join("  ·  ", new[] { JsonHelper.S(b, "abn") == "" ? "" : "ABN " + JsonHelper.S(b, "abn"), JsonHelper.S(b, "phone"), JsonHelper.S(b, "email") }.Where(x => x != "")), 9); doc.Text(JsonHelper.S(b, "address"), 9);
        doc.Gap(10); doc.Text(heading, 14, true); doc.Gap(4);
    }
    /// <summary>
    /// Company contact details sit under its "details" object; Field hides any blank item. The site
    /// line is added only when a site row was found, with its address after a dash when one is
    /// stored.
    /// </summary>
    static void Customer(Doc doc, object company, object site) {
        var d = JsonHelper.Get(company, "details"); doc.Field("Customer", JsonHelper.S(company, "name")); doc.Field("Contact", string.Join("  ·  ", new[] { JsonHelper.S(d, "contact"), JsonHelper.S(d, "phone"), JsonHelper.S(d, "email") }.Where(x => x != "")));
        doc.Field("Address", JsonHelper.S(d, "address")); if (JsonHelper.S(d, "abn") != "") doc.Field("ABN", JsonHelper.S(d, "abn")); if (site != null) doc.Field("Site", JsonHelper.S(site, "name") + (JsonHelper.S(site, "address") == "" ? "" : " — " + JsonHelper.S(site, "address")));
    }
    /// <summary>
    /// The subtotal is summed in decimal from qty × price per line. The GST percentage is 10 when
    /// the value is blank. With totalCents given, the total is the stored amount in cents and the
    /// GST shown is total minus subtotal; otherwise the total is computed and rounded to cents.
    /// Example: subtotal 100.00 at 10 % gives total 110.00 and a GST line of $10.00.
    /// </summary>
    static void Lines(Doc doc, object lines, object gstValue, string totalCents) {
        var rows = JsonHelper.Rows(lines); decimal sub = rows.Sum(l => LocalApi.Dec(JsonHelper.Get(l, "qty")) * LocalApi.Dec(JsonHelper.Get(l, "price"))); decimal gst = JsonHelper.Text(gstValue) == "" ? 10m : LocalApi.Dec(gstValue);
        doc.Table(new[] { "Description", "Qty", "Unit price", "Amount" }, new[] { 55d, 10, 17, 18 }, rows.Select(l => new[] { JsonHelper.S(l, "description"), JsonHelper.S(l, "qty"), Money(LocalApi.Dec(JsonHelper.Get(l, "price"))), Money(LocalApi.Dec(JsonHelper.Get(l, "qty")) * LocalApi.Dec(JsonHelper.Get(l, "price"))) }));
        decimal total = totalCents == "" ? Math.Round(sub * (1 + gst / 100m), 2) : LocalApi.Dec(totalCents) / 100m;
        // The rate prints with up to two decimals and no trailing zeros, so 12.5 shows as "GST
        // 12.5 %" and 10 as "GST 10 %".
        doc.Field("Subtotal", Money(sub)); doc.Field("GST " + gst.ToString("0.##", CultureInfo.InvariantCulture) + " %", Money(total - sub)); doc.Field("Total AUD", Money(total));
    }

    /// <summary>
    /// Builds one PDF by kind, with the record id taken from the query string; a missing record
    /// ends with a message meant for the user rather than a partial document.
    /// </summary>
    internal static byte[] Pdf(LocalApi api, string kind, Dictionary<string,string> q) {
        // id stays null when the query has no "id", and then Find matches no record.
        var db = api.Raw; var b = db["business"]; string id; q.TryGetValue("id", out id);
        switch (kind) {
            case "invoice": {
                var inv = LocalApi.Find(api.Table("invoices"), id); if (inv == null) throw new Exception("That invoice no longer exists.");
                // The "paid" action stores 1 or 0, so only "1" counts as paid; a paid invoice gets
                // the PAID watermark on every page.
                var d = JsonHelper.Get(inv, "details"); bool paid = JsonHelper.S(inv, "paid") == "1";
                var doc = new Doc("Invoice " + JsonHelper.S(inv, "number"), paid ? "PAID" : ""); Business(doc, b, "TAX INVOICE " + JsonHelper.S(inv, "number"));
                doc.Field("Invoice date", JsonHelper.S(inv, "date")); doc.Field("Due date", JsonHelper.S(inv, "due")); doc.Field("Status", paid ? "PAID" : "UNPAID");
                // An invoice keeps its site id inside details, so the site is looked up there
                // rather than on the invoice row.
                Customer(doc, LocalApi.Find(api.Table("companies"), JsonHelper.Get(inv, "company_id")), LocalApi.Find(api.Table("sites"), JsonHelper.S(d, "site_id"))); doc.Gap();
                // Passes the saved cents total so the PDF shows exactly the total the invoice was
                // saved with.
                Lines(doc, JsonHelper.Get(d, "lines"), JsonHelper.Get(d, "gst"), JsonHelper.S(d, "total")); doc.Field("Notes", JsonHelper.S(d, "notes"));
                // With no bank details the value is "" and Field drops the payment line; otherwise
                // the invoice number is given as the payment reference.
                doc.Gap(); doc.Field("Payment", JsonHelper.S(b, "bank") == "" ? "" : JsonHelper.S(b, "bank") + "  ·  Reference " + JsonHelper.S(inv, "number"));
                return doc.Bytes();
            }
            case "quote": {
                // Quotes are crm entries whose kind is "quote"; any other entry kind is refused.
                var r = LocalApi.Find(api.Table("crm"), id); if (r == null || JsonHelper.S(r, "kind") != "quote") throw new Exception("Select a quote first.");
                // The number is the id zero-padded to five digits, so id 42 gives "QT-00042", the
                // same form LocalApi writes into an invoice's notes when a quote is converted.
                var number = "QT-" + JsonHelper.S(r, "id").PadLeft(5, '0'); var doc = new Doc("Quotation " + number, ""); Business(doc, b, "QUOTATION " + number);
                doc.Field("Quote description", JsonHelper.S(r, "title")); doc.Field("Quote date", JsonHelper.S(r, "date")); doc.Field("Valid until", JsonHelper.S(r, "validUntil"));
                var company = LocalApi.Find(api.Table("companies"), JsonHelper.Get(r, "company_id"));
                // A quote with no linked company, such as an unconverted enquiry, falls back to
                // the contact fields stored on the quote itself.
                if (company != null) Customer(doc, company, LocalApi.Find(api.Table("sites"), JsonHelper.Get(r, "site_id")));
                else { doc.Field("Customer", JsonHelper.S(r, "contactName")); doc.Field("Contact", string.Join("  ·  ", new[] { JsonHelper.S(r, "phone"), JsonHelper.S(r, "email") }.Where(x => x != ""))); doc.Field("Address", JsonHelper.S(r, "address")); doc.Field("Site", JsonHelper.S(r, "siteName")); }
                // No stored total is passed, so the quote total is always computed from its lines
                // and GST.
                doc.Gap(); Lines(doc, JsonHelper.Get(r, "lines"), JsonHelper.Get(r, "gst"), "");
                doc.Field("Scope / exclusions", JsonHelper.S(r, "notes")); doc.Field("Payment / work terms", JsonHelper.S(r, "terms")); doc.Field("Start / finish dates", JsonHelper.S(r, "workDates")); doc.Field("Payment method", JsonHelper.S(r, "paymentMethod"));
                return doc.Bytes();
            }
            // JSAs and certificates share the job lookup and header. Any status other than
            // "approved" renders as a draft, with a DRAFT watermark and a heading suffix.
            case "jsa": case "certificate": {
                var j = LocalApi.Find(api.Table("jobs"), id); if (j == null) throw new Exception("Select a job.");
                var d = JsonHelper.Get(j, "details"); bool draft = JsonHelper.S(j, "status") != "approved";
                var company = LocalApi.Find(api.Table("companies"), JsonHelper.Get(j, "company_id")); var site = LocalApi.Find(api.Table("sites"), JsonHelper.Get(j, "site_id"));
                var doc = new Doc(kind == "jsa" ? "JSA " + JsonHelper.S(j, "number") : "Certificate " + JsonHelper.S(j, "number"), draft ? "DRAFT" : "");
                Business(doc, b, (kind == "jsa" ? "JOB SAFETY ANALYSIS " : "COMPLETION / COMPLIANCE CERTIFICATE ") + JsonHelper.S(j, "number") + (draft ? " — DRAFT" : ""));
                doc.Field("Status", draft ? "DRAFT — not an issued document" : "Approved " + JsonHelper.S(j, "approvedAt")); Customer(doc, company, site);
                // The service period prints both ends as stored, so blank dates leave " to " with
                // empty sides.
                doc.Field("Job document date", JsonHelper.S(j, "date")); doc.Field("Service period", JsonHelper.S(d, "from") + " to " + JsonHelper.S(d, "to")); doc.Field("Exact work scope", JsonHelper.S(d, "scope"));
                if (kind == "jsa") {
                    doc.Field("Workers / supervisor", JsonHelper.S(d, "workers")); doc.Field("PPE / permits / isolations", JsonHelper.S(d, "ppe")); doc.Field("Emergency arrangements", JsonHelper.S(d, "emergency")); doc.Gap();
                    doc.Text("Hazards and controls", 11, true);
                    doc.Table(new[] { "Task", "Hazard", "Initial risk", "Controls", "Residual risk" }, new[] { 20d, 20, 12, 36, 12 }, JsonHelper.Rows(JsonHelper.Get(d, "hazards")).Select(h => new[] { JsonHelper.S(h, "task"), JsonHelper.S(h, "hazard"), JsonHelper.S(h, "initial"), JsonHelper.S(h, "controls"), JsonHelper.S(h, "residual") }));
                } else {
                    doc.Field("Responsible person", JsonHelper.S(d, "approver")); doc.Field("Qualification / licence / authority", JsonHelper.S(d, "qualification")); doc.Field("Applicable requirements / standards", JsonHelper.S(d, "references"));
                    // templateReviewed is stored as a bool, which reads back as the text "True",
                    // so only a reviewed job shows "reviewed for this job".
                    doc.Field("Exclusions / limitations", JsonHelper.S(d, "exclusions")); doc.Field("Declaration", JsonHelper.S(d, "declaration")); doc.Field("Template", JsonHelper.S(d, "templateVersion") + (JsonHelper.S(d, "templateReviewed") == "True" ? " · reviewed for this job" : " · review pending")); doc.Gap();
                    doc.Text("Latest saved result of each asset in the service period", 11, true);
                    // LatestResults gives, per asset of the job's site, the latest record inside
                    // the service period for the job's template kind; Item1 is the asset and Item2
                    // the record.
                    doc.Table(new[] { "Asset", "Description", "Type", "Test date", "Result", "Next due" }, new[] { 14d, 30, 20, 12, 10, 14 }, api.LatestResults(JsonHelper.Get(j, "site_id"), JsonHelper.S(d, "from"), JsonHelper.S(d, "to"), JsonHelper.S(d, "templateKind")).Select(x => new[] { JsonHelper.S(x.Item1, "number"), JsonHelper.S(x.Item1, "description"), JsonHelper.S(x.Item1, "type"), JsonHelper.S(x.Item2, "date"), JsonHelper.S(x.Item2, "result"), JsonHelper.S(x.Item2, "due") }));
                    doc.Text("This document does not replace prescribed statutory forms.", 8);
                }
                return doc.Bytes();
            }
            case "report": {
                // The filters come from the query first; when id names an existing job, the job's
                // company, site, period and template kind replace them.
                string company, site, from, to, service; q.TryGetValue("company", out company); q.TryGetValue("site", out site); q.TryGetValue("from", out from); q.TryGetValue("to", out to); q.TryGetValue("service", out service);
                var job = id == null ? null : LocalApi.Find(api.Table("jobs"), id);
                if (job != null) { var d = JsonHelper.Get(job, "details"); company = JsonHelper.S(job, "company_id"); site = JsonHelper.S(job, "site_id"); from = JsonHelper.S(d, "from"); to = JsonHelper.S(d, "to"); service = JsonHelper.S(d, "templateKind"); }
                // Blank ends become sentinel strings that sort before and after every yyyy-MM-dd
                // date under ordinal comparison, so a blank from or to leaves that side of the
                // period open. They are printed below as "start" and "today".
                from = string.IsNullOrEmpty(from) ? "0000-00-00" : from; to = string.IsNullOrEmpty(to) ? "9999-99-99" : to; service = service ?? "";
                // The site must exist; the customer company is then taken from the site row, not
                // from the company parameter.
                var siteRow = LocalApi.Find(api.Table("sites"), site); if (siteRow == null) throw new Exception("Choose a company and site first.");
                // The heading depends on service: "fire", "electrical", or neither, which leaves
                // only " SERVICE REPORT".
                bool fire = service == "fire"; var doc = new Doc("Service report", ""); Business(doc, b, (fire ? "FIRE SAFETY" : service == "electrical" ? "ELECTRICAL TEST AND TAG" : "") + " SERVICE REPORT");
                Customer(doc, LocalApi.Find(api.Table("companies"), siteRow["company_id"]), siteRow); doc.Field("Period", from.Replace("0000-00-00", "start") + " to " + to.Replace("9999-99-99", "today")); doc.Gap();
                var rows = new List<string[]>();
                // Only active assets of the site are listed. A blank service keeps all of them;
                // "fire" keeps only fire assets; any other value keeps every non-fire asset.
                foreach (var a in api.Table("assets").Where(x => JsonHelper.S(x, "site_id") == JsonHelper.S(siteRow, "id") && (service == "" || (JsonHelper.S(x, "required_test") == "fire") == fire)))
                    foreach (var r in JsonHelper.Rows(JsonHelper.Get(a, "records")).Where(r => string.CompareOrdinal(JsonHelper.S(r, "date"), from) >= 0 && string.CompareOrdinal(JsonHelper.S(r, "date"), to) <= 0).OrderBy(r => JsonHelper.S(r, "date"))) {
                        // Records are kept when their date lies inside the period, both ends
                        // inclusive, and listed oldest first.
                        var v = JsonHelper.Get(r, "values");
                        // Both row shapes have seven cells, matching the seven headings. A fire
                        // row adds equipment and service status on second lines, then the
                        // non-blank service fields, one per line, and checklist items as "Item:
                        // Result" with blank results left out. An electrical row lists polarity
                        // and RCD readings only when recorded.
                        rows.Add(fire ? new[] { JsonHelper.S(a, "number"), JsonHelper.S(a, "description") + " / " + JsonHelper.S(a, "location"), JsonHelper.S(a, "type") + "\n" + string.Join(" ", JsonHelper.S(v, "manufacturer"), JsonHelper.S(v, "model"), JsonHelper.S(v, "serial")).Trim(), JsonHelper.S(r, "date"), JsonHelper.S(r, "result") + "\n" + JsonHelper.S(v, "serviceStatus"), JsonHelper.S(r, "due"), string.Join("\n", new[] { JsonHelper.S(v, "serviceLevel"), JsonHelper.S(v, "procedureReference"), JsonHelper.S(v, "work"), JsonHelper.S(v, "measurements"), JsonHelper.S(v, "failure"), JsonHelper.S(v, "notes") }.Where(x => x != "")) + "\n" + string.Join("; ", JsonHelper.Rows(JsonHelper.Get(r, "checklist")).Select(c => JsonHelper.S(c, "Item") + ": " + JsonHelper.S(c, "Result")).Where(c => !c.EndsWith(": "))) }
                            : new[] { JsonHelper.S(a, "number"), JsonHelper.S(a, "description") + " / " + JsonHelper.S(a, "location"), JsonHelper.S(a, "type") + " / " + JsonHelper.S(a, "profile"), JsonHelper.S(r, "date"), JsonHelper.S(r, "result"), JsonHelper.S(r, "due"), string.Join("\n", new[] { JsonHelper.S(v, "polarity") == "" ? "" : "Polarity " + JsonHelper.S(v, "polarity"), JsonHelper.S(v, "rcd_ms") == "" ? "" : "RCD " + JsonHelper.S(v, "rcd_ms") + " ms " + JsonHelper.S(v, "rcd_ma") + " mA " + JsonHelper.S(v, "rcd_mode"), JsonHelper.S(v, "failure"), JsonHelper.S(v, "notes") }.Where(x => x != "")) });
                    }
                // Fire result cells carry the service status on a second line, so a FAIL is
                // counted by the prefix of the result cell.
                doc.Text(rows.Count + " service records · " + rows.Count(r => r[4].StartsWith("FAIL")) + " FAIL", 10, true);
                // The weights sum to 110 and are scaled to the page width like any other table.
                doc.Table(new[] { "Asset", "Description / location", fire ? "Type / equipment" : "Type / profile", "Date", "Result", "Next due", fire ? "Service, checklist and notes" : "Readings and notes" }, new[] { 11d, 22, 18, 11, 9, 11, 28 }, rows);
                doc.Field("Tester", JsonHelper.S(b, "operator") + (JsonHelper.S(b, "licence") == "" ? "" : " · " + JsonHelper.S(b, "licence")));
                return doc.Bytes();
            }
            default: throw new Exception("Unknown document " + kind);
        }
    }

    /// <summary>The asset list (one row an asset) or the detailed register (one row a service, every detail).</summary>
    internal static byte[] Workbook(List<Dictionary<string,object>> assets, bool list, Func<string, List<Dictionary<string,object>>> history) {
        // Builds a single worksheet. The list layout gives one row per asset from the summary
        // fields the asset views carry. The register layout gives one row per service record:
        // fixed columns, then one column per details key found in any record, then the checklist.
        using (var wb = new XLWorkbook()) {
            var ws = wb.Worksheets.Add(list ? "Asset list" : "Asset register"); var rows = new List<string[]>(); string[] heads;
            if (list) { heads = new[] { "Asset", "Description", "Location", "Type", "Last test", "Next due", "Result" }; rows.AddRange(assets.Select(a => new[] { JsonHelper.S(a, "number"), JsonHelper.S(a, "description"), JsonHelper.S(a, "location"), JsonHelper.S(a, "type"), JsonHelper.S(a, "date"), JsonHelper.S(a, "due"), JsonHelper.S(a, "result") })); }
            else {
                // Pairs each asset with each record the history callback returns for its id,
                // keeping asset order and then the callback's record order.
                var records = assets.SelectMany(a => history(JsonHelper.S(a, "id")).Select(h => Tuple.Create(a, h))).ToList();
                // Collects every details key used by any record, leaving out keys already shown in
                // the fixed columns, so each distinct extra field gets exactly one column.
                var keys = records.SelectMany(r => JsonHelper.Obj(JsonHelper.Get(r.Item2, "details")).Keys).Where(k => !new[] { "description", "location", "type", "profile", "result", "date", "due" }.Contains(k)).Distinct().ToList();
                heads = new[] { "Asset", "Description", "Location", "Site", "Kind", "Type", "Profile", "Test date", "Result", "Next due", "Operator" }.Concat(keys).Concat(new[] { "Checklist" }).ToArray();
                // A record without a given key leaves that cell blank. The checklist cell joins
                // each entry's values with spaces and separates entries with "; ".
                rows.AddRange(records.Select(r => new[] { JsonHelper.S(r.Item1, "number"), JsonHelper.S(r.Item1, "description"), JsonHelper.S(r.Item1, "location"), JsonHelper.S(r.Item1, "site"), JsonHelper.S(r.Item1, "required_test"), JsonHelper.S(r.Item1, "type"), JsonHelper.S(r.Item1, "profile"), JsonHelper.S(r.Item2, "date"), JsonHelper.S(r.Item2, "result"), JsonHelper.S(r.Item2, "due"), JsonHelper.S(r.Item2, "operator") }.Concat(keys.Select(k => JsonHelper.S(JsonHelper.Get(r.Item2, "details"), k))).Concat(new[] { string.Join("; ", JsonHelper.Rows(JsonHelper.Get(r.Item2, "checklist")).Select(c => string.Join(" ", c.Values.Select(JsonHelper.Text)).Trim())) }).ToArray()));
            }
            // Headings go in bold in row 1; ClosedXML cells are 1-based, so data starts at row 2.
            for (int c = 0; c < heads.Length; c++) { ws.Cell(1, c + 1).Value = heads[c]; ws.Cell(1, c + 1).Style.Font.Bold = true; }
            // Every value is written as a string, so dates and numbers land in the sheet as text.
            for (int r = 0; r < rows.Count; r++) for (int c = 0; c < rows[r].Length; c++) ws.Cell(r + 2, c + 1).Value = rows[r][c];
            // Column 2, the description, is wider; every other heading column is 16 wide.
            for (int c = 0; c < heads.Length; c++) ws.Column(c + 1).Width = c == 1 ? 36 : 16;
            using (var ms = new MemoryStream()) { wb.SaveAs(ms); return ms.ToArray(); }
        }
    }
}
}
