/*
 * Builds a label designer window that keeps a tag layout as rows in a grid, renders it at 300 dpi
 * into a preview, and prints it in millimetre units to a physical Windows printer. The layout
 * starts from the owner's saved design or, if one exists, an unsaved draft, and ReadDesign
 * rebuilds it from the grid and numeric boxes each time it is needed. Edits go through Changed,
 * which re-renders the preview and restarts a 400 ms timer that stores a draft. A simpler
 * left-hand editor built by SetupEasyEditor changes the same grid rows through combo boxes,
 * numeric boxes and dragging on the preview. The Loading and EasySync flags stop its own writes
 * from coming back as new edits. Draw is shared by the preview bitmap and the print pages, so both
 * apply the same rotation, margin and offsets.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxleNex {
public sealed class TagDesigner : Form {
    /// <summary>
    /// Stay null until SetupEasyEditor creates them, so ReadDesign falls back to the values in
    /// Design while they are null.
    /// </summary>
    private TextBox ElectricalStandard, FireStandard;
    /// <summary>
    /// Whole-tag rotation in degrees. Rotation / 90 is used as a combo box index, so the code
    /// expects 0, 90, 180 or 270.
    /// </summary>
    private int Rotation;
    internal static bool IsPhysicalPrinter(string name) {
        // A null name becomes empty, and an empty name is never treated as a physical printer.
        string n = (name ?? "").ToLowerInvariant();
        // Rejects any name containing one of these words after lowercasing, so for example
        // "Microsoft Print to PDF" is filtered out.
        return n != "" && !new[] {"pdf","xps","onenote","fax","document writer","print to file"}.Any(n.Contains);
    }
    /// <summary>
    /// Lists only the installed printers that pass IsPhysicalPrinter. It fills the printer combo
    /// box, so file and PDF printers never appear there.
    /// </summary>
    internal static string[] PhysicalPrinters() { return PrinterSettings.InstalledPrinters.Cast<string>().Where(IsPhysicalPrinter).ToArray(); }
    private MainForm OwnerApp; private Dictionary<string,object> Asset; private DataGridView Items; private PictureBox Preview;
    private NumericUpDown WidthMm, HeightMm, OffsetX, OffsetY, Copies, MarginMm;
    private ComboBox Printer;
    private Label Message;
    /// <summary>
    /// Debounces draft saving: Changed restarts it on every edit, so a draft is written only after
    /// 400 ms with no further change.
    /// </summary>
    private Timer SaveTimer;
    /// <summary>
    /// Loading suppresses Changed while the code itself fills controls. DesignSaved tells
    /// FormClosing whether a closing draft still has to be written.
    /// </summary>
    private bool Loading = false, DesignSaved = false;
    /// <summary>
    /// The design as loaded. After construction it is read only for the two standard strings when
    /// their text boxes do not exist yet.
    /// </summary>
    private Dictionary<string,object> Design;

    public TagDesigner(MainForm owner, Dictionary<string,object> asset, bool savedOnly = false) {
        OwnerApp = owner; Asset = asset; Text = "ObroFen — Tag Designer"; Width = 1250; Height = 860;
        MinimumSize = new Size(1050,720); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5F); Icon = owner.Icon; BackColor = MainForm.BackgroundColor;
        // Set before any control exists so the ValueChanged handlers wired later do not fire
        // Changed during setup. It is cleared just before the first RefreshPreview.
        Loading = true;
        Design = JsonHelper.Obj(JsonHelper.Get(owner.State,"tagDesign"));
        // A stored design without an elements list is replaced entirely by the built-in layout.
        if (!Design.ContainsKey("elements")) Design = Defaults();
        var draft = JsonHelper.Get(JsonHelper.Get(owner.State,"drafts"),"native-tagdesigner");
        // An unsaved draft overrides the saved design unless the caller asked for the saved design
        // only (direct printing).
        if (!savedOnly && JsonHelper.Get(draft,"design") != null) Design = JsonHelper.Obj(JsonHelper.Get(draft,"design"));
        Rotation = (int)JsonHelper.N(Design,"rotation");
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(12), WrapContents = true };
        Controls.Add(top);
        // Each box is seeded from the design with the fallback shown and clamped into its range by
        // Number.
        WidthMm = Number(top, "Width mm", JsonHelper.N(Design,"width",50), 10, 300);
        HeightMm = Number(top, "Height mm", JsonHelper.N(Design,"height",30), 10, 300);
        OffsetX = Number(top, "X offset mm", JsonHelper.N(Design,"x",0), -20, 20);
        OffsetY = Number(top, "Y offset mm", JsonHelper.N(Design,"y",0), -20, 20);
        MarginMm = Number(top, "Margin mm", JsonHelper.N(Design,"margin",1), 0, 20);
        Copies = Number(top, "Copies", JsonHelper.N(Design,"copies",1), 1, 100);
        // Copies is a whole number; the other boxes keep the one decimal place set in Number.
        Copies.DecimalPlaces = 0;
        Printer = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
        Printer.Items.AddRange(PhysicalPrinters().Cast<object>().ToArray());
        string sp = JsonHelper.S(JsonHelper.Get(owner.State, "printSession"), "printer");
        // Preselects the printer remembered in the print session by exact name. If none matches,
        // nothing is selected and Print refuses to run.
        for (int fi = 0; fi < Printer.Items.Count; fi++) if (Convert.ToString(Printer.Items[fi]) == sp) Printer.SelectedIndex = fi;
        top.Controls.Add(new Label { Text = "Windows printer", AutoSize = true, Margin = new Padding(12, 9, 4, 0) });
        top.Controls.Add(Printer);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 84, Padding = new Padding(12) };
        Controls.Add(bottom);
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
        Controls.Add(split);
        // Moving the fill-docked split container to the front of the z-order makes WinForms dock
        // it after the top and bottom panels, so it takes only the remaining space.
        split.BringToFront();
        Preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(216,229,231) };
        split.Panel1.Padding = new Padding(22);
        split.Panel1.Controls.Add(Preview);
        Items = new DataGridView {
            Dock=DockStyle.Fill, AllowUserToAddRows=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor=Color.White, RowHeadersVisible=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect, MultiSelect=false
        };
        split.Panel2.Controls.Add(Items);
        // Column order here fixes the cell indexes used throughout: 0 kind, 1 text, 2–5
        // X/Y/width/height, 6 font, 7 size, 8 bold, 9 colour, 10 align.
        foreach (var h in new[]{"Kind","Text_or_field","X_mm","Y_mm","Width_mm","Height_mm","Font","Size_pt","Bold","Colour","Align"}) Items.Columns.Add(h, h.Replace('_',' '));
        Items.Columns[1].FillWeight=240;
        // Values are loaded as strings; ReadDesign parses and checks them again whenever the
        // design is read.
        foreach (var e in JsonHelper.Rows(JsonHelper.Get(Design,"elements")))
            Items.Rows.Add(JsonHelper.S(e,"kind"),JsonHelper.S(e,"text"),JsonHelper.S(e,"x"),JsonHelper.S(e,"y"),JsonHelper.S(e,"width"),JsonHelper.S(e,"height"),JsonHelper.S(e,"font"),JsonHelper.S(e,"size"),
                     JsonHelper.S(e,"bold"),JsonHelper.S(e,"color"),JsonHelper.S(e,"align"));
        bottom.Controls.Add(owner.Button("Add text", ()=>Add("text")));
        bottom.Controls.Add(owner.Button("Add barcode", ()=>Add("barcode")));
        bottom.Controls.Add(owner.Button("Add logo", ()=>Add("logo")));
        bottom.Controls.Add(owner.Button("Font…", ChooseFont));
        bottom.Controls.Add(owner.Button("Colour…", ChooseColour));
        // Changed runs even when no row was current, which just refreshes the preview.
        bottom.Controls.Add(owner.Button("Delete row", ()=>{ if (Items.CurrentRow != null) Items.Rows.Remove(Items.CurrentRow); Changed(); }));
        // Saving stores the design, stops any pending draft save and clears the stored draft, so
        // reopening the designer loads the saved design and not an older draft.
        bottom.Controls.Add(owner.Button("Save design", ()=>{ Dictionary<string,object> d=ReadDesign(); OwnerApp.Api.Setting("tagDesign",d); SaveTimer.Stop(); OwnerApp.Api.Setting("draft",JsonHelper.D("key","native-tagdesigner","draft",null)); OwnerApp.RefreshState(); DesignSaved=true; Message.Text="Design saved"; MessageBox.Show(this,"Tag design saved for future printing.","ObroFen",MessageBoxButtons.OK,MessageBoxIcon.Information); }));
        bottom.Controls.Add(owner.Button("Print preview", PrintPreview));
        bottom.Controls.Add(owner.Button("Print…", Print));
        Message = new Label {
            Text="Text tokens: {asset} {result} {date} {due} {operator} {business} {phone} {description} {site} {location} {standard}. Kinds: text / barcode / logo. Positions include internal margin.",
            Dock=DockStyle.Bottom, Height=38, Padding=new Padding(12,0,12,0), ForeColor=MainForm.Ink };
        Controls.Add(Message);
        Message.BringToFront();
        // Created after Changed is wired to nothing yet; Changed only uses it once Loading is
        // false.
        SaveTimer = new Timer { Interval = 400 };
        // Debounced draft save. When ReadDesign throws, nothing is saved and the message is shown
        // instead. A saved-only designer (direct printing) and a disposed one save no draft.
        SaveTimer.Tick += delegate { SaveTimer.Stop(); if (savedOnly || IsDisposed) return; try { Dictionary<string,object> d = ReadDesign(); OwnerApp.Api.Setting("draft", JsonHelper.D("key","native-tagdesigner","draft",JsonHelper.D("native", true, "page", "Tag Designer", "design", d))); Message.Text="Design draft saved locally. Use Save design to apply it."; } catch(Exception ex) { Message.Text=ex.Message; } };
        // Grid edits, removed rows and numeric changes all route through Changed; added rows call
        // Changed from Add.
        Items.CellValueChanged += (s,e)=>Changed();
        Items.RowsRemoved += (s,e)=>Changed();
        foreach (var control in new[]{WidthMm,HeightMm,OffsetX,OffsetY,MarginMm,Copies}) control.ValueChanged += (s,e)=>Changed();
        // On close an unsaved designer writes one last draft straight away instead of waiting for
        // the timer. EndEdit commits a cell still being typed, and a design that fails validation
        // is simply not saved.
        FormClosing += (s,e)=>{ if (!savedOnly && !DesignSaved) { Items.EndEdit(); try { OwnerApp.Api.Setting("draft", JsonHelper.D("key","native-tagdesigner","draft",JsonHelper.D("native", true, "page", "Tag Designer", "design", ReadDesign()))); } catch { } } };
        // The preview bitmap belongs to this form, so it is disposed here along with the timer.
        FormClosed += delegate { SaveTimer.Dispose(); if (Preview.Image!=null) Preview.Image.Dispose(); };
        Loading=false;
        // Runs after Loading is cleared, so the easy editor's own control setup can trigger
        // Changed.
        SetupEasyEditor(split, top, bottom);
        RefreshPreview();
    }

    /// <summary>
    /// Adds a caption and a numeric box to the panel. The start value is clamped first because
    /// NumericUpDown rejects a Value outside Minimum..Maximum; for example a stored width of 500
    /// becomes 300.
    /// </summary>
    private NumericUpDown Number(FlowLayoutPanel p, string label, double v, int min, int max) {
        p.Controls.Add(new Label { Text=label, AutoSize=true, Margin=new Padding(4,8,3,0) });
        var n = new NumericUpDown { Width=64, DecimalPlaces=1, Minimum=min, Maximum=max, Value=(decimal)Math.Max(min,Math.Min(max,v)) };
        p.Controls.Add(n);
        return n;
    }
    /// <summary>
    /// Built-in 50 × 30 mm layout. Its items stack from y 0 to 27 mm and are 47 mm wide, so with
    /// the 1 mm margin they end at 28 mm down and 48 mm across, inside the label.
    /// </summary>
    public static Dictionary<string,object> Defaults() { return JsonHelper.D(
            "electricalStandard","AS/NZS 3760:2022","fireStandard","","width",50,"height",30,"x",0,"y",0,"margin",1,"copies",1,
            "elements", new[]{
                Element("text","TESTED · {result}",0,0,47,4,10,true),
                Element("text","{asset}",0,4,47,4,10,true),
                Element("text","{business}",0,8,47,3,7,false),
                Element("barcode","{asset}",0,12,47,5,8,false),
                Element("text","Test: {date}   Due: {due}",0,18,47,3,6,false),
                Element("text","By {operator}",0,21,47,3,6,false),
                Element("text","{standard}",0,24,47,3,6,false)}); }
    /// <summary>
    /// Every element gets the same font, black colour and left alignment; only geometry, size and
    /// bold vary.
    /// </summary>
    private static Dictionary<string,object> Element(string kind,string text,double x,double y,double w,double h,double size,bool bold) { return JsonHelper.D("kind",kind,"text",text,"x",x,"y",y,"width",w,"height",h,"font","Segoe UI","size",size,"bold",bold,"color","#000000","align","Left"); }
    /// <summary>
    /// New rows sit at the top-left, 30 × 5 mm at 9 pt. Logos get empty text because Draw takes the
    /// logo image from the business settings instead.
    /// </summary>
    private void Add(string kind) { Items.Rows.Add(kind, kind=="logo"?"":"{asset}","0","0","30","5","Segoe UI","9","False","#000000","Left"); Changed(); }
    /// <summary>
    /// Writes font name, size and bold into cells 6–8. The size is written with the invariant
    /// culture because ReadDesign parses it that way.
    /// </summary>
    private void ChooseFont() { if (Items.CurrentRow==null) return; using (var f=new FontDialog { ShowColor=false, FontMustExist=true }) { if (f.ShowDialog(this)!=DialogResult.OK) return; Items.CurrentRow.Cells[6].Value=f.Font.Name; Items.CurrentRow.Cells[7].Value=f.Font.SizeInPoints.ToString(System.Globalization.CultureInfo.InvariantCulture); Items.CurrentRow.Cells[8].Value=f.Font.Bold; Changed(); } }
    /// <summary>
    /// Stores the colour as an HTML string such as "#FF0000", the same form Draw reads back with
    /// ColorTranslator.FromHtml.
    /// </summary>
    private void ChooseColour() { if (Items.CurrentRow==null) return; using(var c=new ColorDialog{FullOpen=true}) if(c.ShowDialog(this)==DialogResult.OK) { Items.CurrentRow.Cells[9].Value=ColorTranslator.ToHtml(c.Color); Changed(); } }
    /// <summary>
    /// RefreshPreview calls ReadDesign, so an invalid grid value shows its error in the message
    /// line and the draft timer is not restarted.
    /// </summary>
    private void Changed() { if (Loading) return; DesignSaved=false; try { RefreshPreview(); Message.Text="Preview updated · saving draft…"; SaveTimer.Stop(); SaveTimer.Start(); } catch(Exception e){Message.Text=e.Message;} }
    /// <summary>
    /// Turns the grid and setup boxes into a design dictionary, checking every row and throwing on
    /// the first invalid value.
    /// </summary>
    private Dictionary<string,object> ReadDesign() {
        // Commits an edit still in progress so the cell being typed in is included.
        Items.EndEdit();
        var rows=new List<Dictionary<string,object>>();
        foreach (DataGridViewRow r in Items.Rows) {
            var e=JsonHelper.D("kind","text"); string[] numbers={"x","y","width","height","size"};
            string[] names={"kind","text","x","y","width","height","font","size","bold","color","align"};
            for(int i=0;i<names.Length;i++) e[names[i]]=Convert.ToString(r.Cells[i].Value);
            // Numbers are parsed with the invariant culture, so "2.5" works under any Windows
            // locale. NaN and infinity are rejected as well as text that does not parse.
            foreach(string n in numbers) { double v; if(!double.TryParse(JsonHelper.S(e,n),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out v)||double.IsNaN(v)||double.IsInfinity(v)) throw new Exception("Enter valid numbers in tag positions, dimensions and font size."); e[n]=v; }
            if(!new[]{"text","barcode","logo"}.Contains(JsonHelper.S(e,"kind"))) throw new Exception("Kind must be text, barcode or logo.");
            // Zero or negative sizes are rejected here, so Draw and FitTextSize never receive an
            // empty rectangle or font size from the grid.
            if(JsonHelper.N(e,"width")<=0||JsonHelper.N(e,"height")<=0||JsonHelper.N(e,"size")<=0) throw new Exception("Field sizes must be positive.");
            // Accepts both a typed "true" and a cell holding the boolean True, whose string form
            // is "True".
            e["bold"]=JsonHelper.S(e,"bold").Equals("true",StringComparison.OrdinalIgnoreCase);
            // The result is discarded; the call is there so a colour string FromHtml cannot parse
            // fails here, before drawing.
            System.Drawing.ColorTranslator.FromHtml(JsonHelper.S(e,"color"));
            rows.Add(e);
        }
        // Standards come from the text boxes once the easy editor exists; before that they come
        // from the loaded design, with the electrical default when the key is absent.
        return JsonHelper.D("electricalStandard", ElectricalStandard==null ? (Design.ContainsKey("electricalStandard") ? JsonHelper.S(Design,"electricalStandard") : "AS/NZS 3760:2022") : ElectricalStandard.Text, "fireStandard", FireStandard==null ? JsonHelper.S(Design,"fireStandard") : FireStandard.Text, "width",WidthMm.Value,"height",HeightMm.Value,"x",OffsetX.Value,"y",OffsetY.Value,"margin",MarginMm.Value,"copies",(int)Copies.Value,"rotation",Rotation,"elements",rows);
    }
    /// <summary>
    /// Picks the fire standard when the asset's profile is FIRE or its test details contain a fire
    /// entry, otherwise the electrical one. A missing key falls back to the electrical default or
    /// to empty for fire, and a blank value yields an empty line rather than "Standard: ".
    /// </summary>
    internal static string StandardText(object asset, Dictionary<string,object> design) {
        bool fire = JsonHelper.S(asset, "profile") == "FIRE" || JsonHelper.Get(JsonHelper.Get(asset, "test_details"), "fire") != null;
        string key = fire ? "fireStandard" : "electricalStandard";
        string value = design.ContainsKey(key) ? JsonHelper.S(design, key) : (fire ? "" : "AS/NZS 3760:2022");
        return string.IsNullOrWhiteSpace(value) ? "" : "Standard: " + value.Trim();
    }
    private void AddStandardLine() {
        // Does nothing when some row already uses the {standard} token.
        if (Items.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells[1].Value).Contains("{standard}"))) return;
        var design = ReadDesign();
        // At 90° or 270° the page width and height are swapped, so the design's vertical extent is
        // the page width. direction and across are measured in design coordinates.
        double direction = Rotation % 180 == 90 ? (double)WidthMm.Value : (double)HeightMm.Value;
        double across = Rotation % 180 == 90 ? (double)HeightMm.Value : (double)WidthMm.Value;
        // Example: a 30 mm tall label with a 1 mm margin gives 28 mm of usable height.
        double usable = direction - 2.0 * (double)MarginMm.Value;
        const double lineHeight = 3.0;
        // Reading the design first validates every row, so the numbers scaled below parse.
        double bottom = JsonHelper.Rows(JsonHelper.Get(design, "elements")).Max(e => JsonHelper.N(e, "y") + JsonHelper.N(e, "height"));
        if (usable < 6.0) throw new Exception("Increase label height to fit a standard line.");
        Loading = true;
        try {
            // If the lowest item ends below the room left for a 3 mm line, every Y and height is
            // scaled down. Example: usable 28, lowest item ending at 27 gives factor 25 / 27 ≈
            // 0.93, so an item at y 24, height 3 moves to about 22.2, height 2.8.
            if (bottom > usable - lineHeight) {
                double factor = (usable - lineHeight) / bottom;
                foreach (DataGridViewRow r in Items.Rows) {
                    r.Cells[3].Value = (Convert.ToDouble(r.Cells[3].Value, System.Globalization.CultureInfo.InvariantCulture) * factor).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    r.Cells[5].Value = (Convert.ToDouble(r.Cells[5].Value, System.Globalization.CultureInfo.InvariantCulture) * factor).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            // The new line starts at usable − 3 and spans the usable width, kept at least 1 mm
            // wide.
            Items.Rows.Add("text", "{standard}", "0", (usable - lineHeight).ToString(System.Globalization.CultureInfo.InvariantCulture), Math.Max(1.0, across - 2.0 * (double)MarginMm.Value).ToString(System.Globalization.CultureInfo.InvariantCulture), "3", "Segoe UI", "6", "False", "#000000", "Left");
        } finally { Loading = false; }
        // Loading held back Changed for each cell edit above, so the preview and draft are
        // refreshed once here.
        RefreshEasyItems(); Changed();
    }
    /// <summary>
    /// Without an asset, sample values fill the main tokens so a test tag can be previewed. The
    /// trading name is preferred over the business name when it is not empty.
    /// </summary>
    private Dictionary<string,string> Tokens() { object b=JsonHelper.Get(OwnerApp.State,"business"),td=JsonHelper.Get(Asset,"test_details"); return new Dictionary<string,string>{{"standard",StandardText(Asset,ReadDesign())},{"asset",Asset==null?"TEST-001":JsonHelper.S(Asset,"number")},{"result",Asset==null?"PASS":JsonHelper.S(Asset,"result")},{"date",Asset==null?DateTime.Today.ToString("yyyy-MM-dd"):JsonHelper.S(Asset,"date")},{"due",Asset==null?DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"):JsonHelper.S(Asset,"due")},{"operator",Asset==null?"TEST PRINT":JsonHelper.S(td,"operator")},{"business",JsonHelper.S(b,"trading")==""?JsonHelper.S(b,"business"):JsonHelper.S(b,"trading")},{"phone",JsonHelper.S(b,"phone")},{"description",JsonHelper.S(Asset,"description")},{"site",JsonHelper.S(Asset,"site")},{"location",JsonHelper.S(Asset,"location")}}; }
    /// <summary>
    /// Plain string replacement; a token with no entry, such as a misspelt one, stays in the text
    /// unchanged.
    /// </summary>
    private string Expand(string s) { foreach(var x in Tokens()) s=s.Replace("{"+x.Key+"}",x.Value); return s; }
    /// <summary>
    /// Renders at 300 dpi: pixels = mm / 25.4 × 300, rounded up, so 50 × 30 mm becomes 591 × 355
    /// px. The resolution and millimetre page unit make Draw's millimetre coordinates land on the
    /// right pixels. The caller owns the returned bitmap.
    /// </summary>
    internal Bitmap RenderPreview() { Dictionary<string,object> d=ReadDesign(); int pw=(int)Math.Ceiling(JsonHelper.N(d,"width")/25.4*300),ph=(int)Math.Ceiling(JsonHelper.N(d,"height")/25.4*300); var bmp=new Bitmap(pw,ph); try { bmp.SetResolution(300,300); using(Graphics g=Graphics.FromImage(bmp)) { g.Clear(Color.White); g.PageUnit=GraphicsUnit.Millimeter; Draw(g,d); } } catch { bmp.Dispose(); throw; } return bmp; }
    /// <summary>
    /// The new image is assigned before the old one is disposed, so the PictureBox never holds a
    /// disposed image.
    /// </summary>
    private void RefreshPreview() { Bitmap bmp=RenderPreview(); Image old=Preview.Image; Preview.Image=bmp; if(old!=null)old.Dispose(); }

    /// <summary>
    /// Finds the largest point size, up to the requested one, at which the text fits on one line.
    /// The first pass tries the requested size and returns it if it fits; otherwise 13 halving
    /// steps narrow the range between 0.1 and the requested size.
    /// </summary>
    internal static float FitTextSize(Graphics g, string text, Dictionary<string,object> element, RectangleF rect) {
        float requested=(float)JsonHelper.N(element,"size",9), low=0.1F, high=requested;
        FontStyle style=JsonHelper.S(element,"bold").Equals("true", StringComparison.OrdinalIgnoreCase)?FontStyle.Bold:FontStyle.Regular;
        // Text fits when it is at most 97 % of the box width and 90 % of its height. Empty text is
        // measured as "Ag" so an empty field still sizes to a line height.
        using(var format=new StringFormat{FormatFlags=StringFormatFlags.NoWrap})
            for(int i=0;i<14;i++){ float size=i==0?requested:(low+high)/2; using(Font f=new Font(JsonHelper.S(element,"font"),size,style,GraphicsUnit.Point)){ SizeF s=TextMeasure.Measure(g,text==""?"Ag":text,f,format); bool fits=s.Width<=rect.Width*0.97F && s.Height<=rect.Height*0.90F; if(i==0&&fits)return requested; if(fits)low=size;else high=size; } }
        // low is the largest size tested that fitted, or 0.1 when none did.
        return low;
    }
    /// <summary>
    /// Self-check that throws if standard selection or text fitting misbehaves. For example, 22 pt
    /// bold text in a 35 × 2 mm box must shrink below 22 pt and then measure within the box.
    /// </summary>
    internal static void VerifyTextFit() {
        if(StandardText(null, Defaults())!="Standard: AS/NZS 3760:2022" || StandardText(JsonHelper.D("profile","FIRE"),Defaults())!="" || StandardText(JsonHelper.D("profile","FIRE"),JsonHelper.D("fireStandard","AS 1851"))!="Standard: AS 1851") throw new Exception("Standard label selection failed");
        using(Bitmap preview=new Bitmap(600,300)) { preview.SetResolution(300,300); using(Graphics graphics=Graphics.FromImage(preview)) { graphics.PageUnit=GraphicsUnit.Millimeter; var text=Element("text","DDDD-002",0,0,35,2,22,true); float size=FitTextSize(graphics,"DDDD-002",text,new RectangleF(0,0,35,2)); if(size>=22||size<=0.1F) throw new Exception("Tag text fit failed"); using(Font f=new Font("Segoe UI",size,FontStyle.Bold,GraphicsUnit.Point)) using(StringFormat format=new StringFormat{FormatFlags=StringFormatFlags.NoWrap}) { var measured=TextMeasure.Measure(graphics,"DDDD-002",f,format); if(measured.Height>2|| measured.Width>35) throw new Exception("Tag text still clips"); } } }
    }

    /// <summary>
    /// Draws a design onto any Graphics whose page unit is millimetres; preview and printing both
    /// come here.
    /// </summary>
    private void Draw(Graphics g, Dictionary<string,object> d) {
        int angle = (int)JsonHelper.N(d,"rotation");
        // The translation puts the rotated drawing back onto the page. At 90° a design point (x,
        // y) lands at (width − y, x), at 180° at (width − x, height − y), and at 270° at (y,
        // height − x).
        if(angle==90) g.TranslateTransform((float)JsonHelper.N(d,"width"),0);
        else if(angle==180) g.TranslateTransform((float)JsonHelper.N(d,"width"),(float)JsonHelper.N(d,"height"));
        else if(angle==270) g.TranslateTransform(0,(float)JsonHelper.N(d,"height"));
        g.RotateTransform(angle);
        g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Every item is shifted by the design's offset plus the margin, so item positions are
        // measured from inside the margin.
        float ox=(float)(JsonHelper.N(d,"x")+JsonHelper.N(d,"margin")), oy=(float)(JsonHelper.N(d,"y")+JsonHelper.N(d,"margin"));
        foreach(var e in JsonHelper.Rows(JsonHelper.Get(d,"elements"))) {
            var rect=new RectangleF((float)JsonHelper.N(e,"x")+ox,(float)JsonHelper.N(e,"y")+oy,(float)JsonHelper.N(e,"width"),(float)JsonHelper.N(e,"height"));
            string kind=JsonHelper.S(e,"kind");
            if(kind=="logo") {
                string data=JsonHelper.S(JsonHelper.Get(OwnerApp.State,"business"),"logo");
                // The logo is stored as a data URL, so the part after the first comma is base64
                // image data. It is scaled by one factor to fit the box, keeping its proportions,
                // and drawn from the box's top-left corner. A value with no comma draws nothing.
                if(data.Contains(",")) using(var ms=new MemoryStream(Convert.FromBase64String(data.Split(',')[1])))
                using(Image img=Image.FromStream(ms)){float z=Math.Min(rect.Width/img.Width,rect.Height/img.Height);g.DrawImage(img,rect.X,rect.Y,img.Width*z,img.Height*z);}
            } else if(kind=="barcode") Barcode(g,Expand(JsonHelper.S(e,"text")),rect);
            else using(Font f=new Font(JsonHelper.S(e,"font"),FitTextSize(g,Expand(JsonHelper.S(e,"text")),e,rect),JsonHelper.S(e,"bold").Equals("true",StringComparison.OrdinalIgnoreCase)?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Point))
            using(SolidBrush b=new SolidBrush(ColorTranslator.FromHtml(JsonHelper.S(e,"color"))))
            using(StringFormat fmt=new StringFormat{
                Alignment=JsonHelper.S(e,"align")=="Center"?StringAlignment.Center:JsonHelper.S(e,"align")=="Right"?StringAlignment.Far:StringAlignment.Near,
                FormatFlags=StringFormatFlags.NoWrap,
                Trimming=StringTrimming.None
            }) TextMeasure.Draw(g,Expand(JsonHelper.S(e,"text")),f,b,rect,fmt);
        }
    }
    /// <summary>
    /// Bars[i] is the pattern for Alphabet[i]: nine elements, alternating bar and space, each 'w'
    /// (wide) or 'n' (narrow).
    /// </summary>
    private static readonly string[] Bars = {"nnnwwnwnn","wnnwnnnnw","nnwwnnnnw","wnwwnnnnn","nnnwwnnnw","wnnwwnnnn","nnwwwnnnn","nnnwnnwnw","wnnwnnwnn","nnwwnnwnn","wnnnnwnnw","nnwnnwnnw","wnwnnwnnn","nnnnwwnnw","wnnnwwnnn","nnwnwwnnn","nnnnnwwnw","wnnnnwwnn","nnwnnwwnn","nnnnwwwnn","wnnnnnnww","nnwnnnnww","wnwnnnnwn","nnnnwnnww","wnnnwnnwn","nnwnwnnwn","nnnnnnwww","wnnnnnwwn","nnwnnnwwn","nnnnwnwwn","wwnnnnnnw","nwwnnnnnw","wwwnnnnnn","nwnnwnnnw","wwnnwnnnn","nwwnwnnnn","nwnnnnwnw","wwnnnnwnn","nwnnwnwnn","nwwnnnwnn","nwnwnwnnn","nwnwnnnwn","nwnnnwnwn","nnnwnwnwn"};
    private static readonly string Alphabet="0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-.* $/+%";
    private static void Barcode(Graphics g, string text, RectangleF rect) {
        // Wraps the text in '*' start and stop characters and uppercases it. It counts width
        // units: 10 blank units on each side, 3 per wide and 1 per narrow element, plus a 1-unit
        // gap after every character. A pattern with k wide elements therefore adds 10 + 2k units.
        text="*"+text.ToUpperInvariant()+"*"; float units=20; foreach(char c in text) { int i=Alphabet.IndexOf(c); if(i<0) throw new Exception("Code 39 barcode contains an unsupported character."); units+=Bars[i].Sum(ch=>ch=='w'?3:1)+1; }
        // Scales all the units to the box width, so a longer value gives thinner bars rather than
        // overflowing.
        float unit=rect.Width/units,x=rect.X+10*unit;
        // Even pattern positions are bars and are filled over the full box height; odd positions
        // are spaces and only advance x.
        foreach(char c in text){string pattern=Bars[Alphabet.IndexOf(c)];for(int i=0;i<pattern.Length;i++){float w=pattern[i]=='w'?3*unit:unit;if(i%2==0)g.FillRectangle(Brushes.Black,x,rect.Y,w,rect.Height);x+=w;}x+=unit;}
    }
    /// <summary>
    /// Builds a print job from the design as read now. The PrintPage handler keeps that snapshot,
    /// so later edits do not change an existing job.
    /// </summary>
    private PrintDocument Document() {
        var d=ReadDesign(); var doc=new PrintDocument();
        if (Printer.SelectedItem!=null) doc.PrinterSettings.PrinterName=Printer.SelectedItem.ToString();
        doc.PrinterSettings.PrintToFile=false; doc.DocumentName="ObroFen equipment label";
        // PaperSize takes hundredths of an inch: 50 mm becomes 50 / 25.4 × 100 ≈ 197.
        doc.PrinterSettings.Copies=(short)Copies.Value; doc.DefaultPageSettings.PaperSize=new PaperSize("ObroFen custom",(int)Math.Round(JsonHelper.N(d,"width")/25.4*100),(int)Math.Round(JsonHelper.N(d,"height")/25.4*100));
        doc.DefaultPageSettings.Margins=new Margins(0,0,0,0); doc.OriginAtMargins=false;
        // With OriginAtMargins false the origin sits at the printer's hard margin. Shifting back
        // by the hard margin, converted from hundredths of an inch at 0.254 mm each, puts design
        // coordinates at the physical page edge.
        doc.PrintPage+=(s,e)=>{e.Graphics.PageUnit=GraphicsUnit.Millimeter;e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX*0.254f,-e.PageSettings.HardMarginY*0.254f);Draw(e.Graphics,d);e.HasMorePages=false;};
        return doc;
    }
    /// <summary>
    /// Prints without a dialog to the named printer, which must pass the physical-printer name
    /// check and be installed.
    /// </summary>
    public void PrintDirect(string printer) {
        if(!IsPhysicalPrinter(printer)) throw new Exception("Choose your physical label printer in Session setup. PDF/file printers cannot be used for direct tags.");
        // StandardPrintController prints without showing a progress dialog.
        using(var doc=Document()) { doc.PrinterSettings.PrinterName=printer; if(!doc.PrinterSettings.IsValid) throw new Exception("Selected Windows printer is not available. Open Session setup."); doc.PrintController=new StandardPrintController(); doc.Print(); }
    }
    private void PrintPreview() { using(var doc=Document()) using(var dialog=new PrintPreviewDialog{Document=doc,Width=1050,Height=800}) dialog.ShowDialog(this); }
    private void Print() {
        // Requires a printer from the filtered list before the dialog opens.
        if(Printer.SelectedItem==null) throw new Exception("Connect a physical printer and select it above.");
        // The user can pick another destination in the dialog, so the physical-printer and
        // print-to-file checks are run again on the final choice.
        using(var doc=Document()) using(var dialog=new PrintDialog{Document=doc,UseEXDialog=true,AllowSomePages=false})
            if(dialog.ShowDialog(this)==DialogResult.OK) { if(!IsPhysicalPrinter(doc.PrinterSettings.PrinterName) || doc.PrinterSettings.PrintToFile) throw new Exception("Choose a physical printer, not a file/PDF destination."); doc.Print(); Message.Text="Label job sent to the Windows print spooler."; }
    }


    private ComboBox EasyElements;
    private TextBox EasyText;
    /// <summary>
    /// Set while the easy editor fills its own controls, so their change handlers do not write back
    /// into the grid.
    /// </summary>
    private bool EasySync;
    /// <summary>
    /// Five boxes bound to grid columns 2, 3, 4, 5 and 7: X, Y, width, height and font size of the
    /// selected row.
    /// </summary>
    private NumericUpDown[] Geometry;
    private ComboBox RotationChoice;
    private bool Dragging;
    private Point DragStart;
    /// <summary>
    /// DragStart is the mouse position where the drag began. DragX and DragY hold the item's grid X
    /// and Y at that moment, without margin and offset.
    /// </summary>
    private double DragX, DragY;
    /// <summary>
    /// Hides the top setup row and the grid and builds a left-hand panel that edits the same rows.
    /// Setup boxes, the printer list and some bottom buttons are moved into it rather than copied,
    /// so their handlers keep working.
    /// </summary>
    private void SetupEasyEditor(SplitContainer split, Control top, FlowLayoutPanel bottom) {
        Text="ObroFen — Logo & Tag Designer";
        top.Visible=false; split.Panel2Collapsed=true;
        var left=new FlowLayoutPanel{Dock=DockStyle.Left,Width=300,Padding=new Padding(12),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=Color.White};
        split.Panel1.Controls.Add(left); Preview.BringToFront();
        var presets=new ComboBox{Width=235,DropDownStyle=ComboBoxStyle.DropDownList}; var templateName=new TextBox{Width=235};
        left.Controls.Add(new Label{Text="Saved label designs",AutoSize=true});left.Controls.Add(presets);left.Controls.Add(templateName);
        Action refreshTemplates=()=>{presets.Items.Clear();presets.Items.AddRange(JsonHelper.Obj(JsonHelper.Get(OwnerApp.State,"tagTemplates")).Keys.Cast<object>().ToArray());};
        refreshTemplates();
        // Asks before replacing an existing name. Saving a named design also clears the draft and
        // marks the design saved, like Save design.
        left.Controls.Add(OwnerApp.Button("Save named design",()=>{ if(string.IsNullOrWhiteSpace(templateName.Text))throw new Exception("Enter a name, such as Zebra 50 x 30."); if(JsonHelper.Obj(JsonHelper.Get(OwnerApp.State,"tagTemplates")).ContainsKey(templateName.Text)&&MessageBox.Show(this,"Replace this saved design?","Saved design",MessageBoxButtons.YesNo)!=DialogResult.Yes)return; OwnerApp.Api.Setting("tagTemplate",JsonHelper.D("name",templateName.Text,"design",ReadDesign())); SaveTimer.Stop(); OwnerApp.Api.Setting("draft",JsonHelper.D("key","native-tagdesigner","draft",null)); DesignSaved=true; OwnerApp.RefreshState(); refreshTemplates(); Message.Text="Named design saved and applied";}));
        left.Controls.Add(OwnerApp.Button("Load selected design",()=>{ if(presets.SelectedItem==null)throw new Exception("Choose a saved design."); templateName.Text=presets.SelectedItem.ToString(); LoadNamedDesign(JsonHelper.Obj(JsonHelper.Get(JsonHelper.Get(OwnerApp.State,"tagTemplates"),templateName.Text)));}));
        left.Controls.Add(new Label{Text="Make your tag",Font=new Font(Font,FontStyle.Bold),AutoSize=true});
        left.Controls.Add(new Label{Text="Electrical standard",AutoSize=true});
        // Once these boxes exist, ReadDesign takes the standards from them instead of from Design.
        ElectricalStandard=new TextBox{Width=235,Text=Design.ContainsKey("electricalStandard")?JsonHelper.S(Design,"electricalStandard"):"AS/NZS 3760:2022"};left.Controls.Add(ElectricalStandard);
        left.Controls.Add(new Label{Text="Fire standard (if applicable)",AutoSize=true});FireStandard=new TextBox{Width=235,Text=JsonHelper.S(Design,"fireStandard")};left.Controls.Add(FireStandard);
        ElectricalStandard.TextChanged+=delegate{ Changed(); }; FireStandard.TextChanged+=delegate{ Changed(); };
        left.Controls.Add(OwnerApp.Button("Add standard line",AddStandardLine));
        left.Controls.Add(new Label{Text="Label size / printer setup (mm)",AutoSize=true});
        var setup=new NumericUpDown[]{WidthMm,HeightMm,MarginMm,OffsetX,OffsetY,Copies};
        var setupLabels=new[]{"Width","Height / length","Margin","Left / right offset","Up / down offset","Copies"};
        for(int i=0;i<setup.Length;i++){var row=new FlowLayoutPanel{Width=250,AutoSize=true,WrapContents=false};row.Controls.Add(new Label{Text=setupLabels[i],Width=150,Height=42,Padding=new Padding(0,5,0,0)});row.Controls.Add(setup[i]);left.Controls.Add(row);}
        left.Controls.Add(new Label{Text="Whole-tag rotation",AutoSize=true});
        // The combo index matches the rotation in steps of 90°, so index 1 is 90°.
        var direction=new ComboBox{Width=220,DropDownStyle=ComboBoxStyle.DropDownList}; direction.Items.AddRange(new object[]{"0° — original","90° — clockwise","180° — upside down","270° — anticlockwise"}); RotationChoice=direction; direction.SelectedIndex=Rotation/90; left.Controls.Add(direction);
        var swap=new CheckBox{Text="Swap width / height",Checked=true,Width=240,Height=35}; left.Controls.Add(swap);
        // Skipped while Loading so setting the index in code does not rotate again. Whether width
        // and height swap follows the check box.
        direction.SelectedIndexChanged+=delegate{ if(!Loading) SetRotation(direction.SelectedIndex*90,swap.Checked); };
        left.Controls.Add(new Label{Text="Windows label printer",AutoSize=true});Printer.Width=240;left.Controls.Add(Printer);
        left.Controls.Add(OwnerApp.Button("2. Choose logo",ChooseEasyLogo));
        left.Controls.Add(new Label{Text="3. Select an item to edit",AutoSize=true});
        EasyElements=new ComboBox{Width=220,DropDownStyle=ComboBoxStyle.DropDownList};left.Controls.Add(EasyElements);
        EasyText=new TextBox{Width=220,Multiline=true,Height=65};left.Controls.Add(EasyText);
        // Selecting an item makes its row current and loads its values into the editor; it is
        // ignored while RefreshEasyItems is filling the list.
        EasyElements.SelectedIndexChanged+=delegate{ if(!EasySync&&EasyElements.SelectedIndex>=0){Items.CurrentCell=Items.Rows[EasyElements.SelectedIndex].Cells[1];LoadEasyText();} };
        Geometry=new NumericUpDown[5];
        var geometryLabels=new[]{"Item X (mm)","Item Y (mm)","Item width (mm)","Item height (mm)","Font size (pt)"};
        var columns=new[]{2,3,4,5,7};
        for(int i=0;i<5;i++){
            var row=new FlowLayoutPanel{Width=250,AutoSize=true,WrapContents=false}; row.Controls.Add(new Label{Text=geometryLabels[i],Width=150,Height=42,Padding=new Padding(0,5,0,0)});
            // X and Y may go negative down to −300 mm; width, height and size must be at least
            // 0.1. Font size is capped at 200 pt.
            var n=new NumericUpDown{Width=75,DecimalPlaces=2,Minimum=i<2?-300:0.1M,Maximum=i==4?200:300}; Geometry[i]=n;
            row.Controls.Add(n);left.Controls.Add(row);
            // The loop variable is copied because a for-loop variable is shared by all iterations;
            // without the copy every handler would see i as 5.
            int index=i; n.ValueChanged+=delegate{ if(EasySync||Items.CurrentRow==null)return; Items.CurrentRow.Cells[columns[index]].Value=n.Value.ToString(System.Globalization.CultureInfo.InvariantCulture); Changed(); };
        }
        EasyText.TextChanged+=delegate{ if(!EasySync&&Items.CurrentRow!=null){Items.CurrentRow.Cells[1].Value=EasyText.Text;Changed();} };
        // Loops over a copy because controls are removed or moved while iterating. Add logo is
        // dropped since Choose logo adds the logo row, and Delete row is renamed before moving.
        foreach(Control c in bottom.Controls.Cast<Control>().ToArray()) if(c.Text=="Add logo"){bottom.Controls.Remove(c);c.Dispose();}
        else if(c.Text=="Add text"||c.Text=="Add barcode"||c.Text=="Font…"||c.Text=="Colour…"||c.Text=="Delete row"){ if(c.Text=="Delete row") c.Text="Remove item"; left.Controls.Add(c); }
        var size=new FlowLayoutPanel{Width=225,Height=43}; left.Controls.Add(size); size.Controls.Add(OwnerApp.Button("Smaller",()=>ScaleSelected(0.9))); size.Controls.Add(OwnerApp.Button("Bigger",()=>ScaleSelected(1.1)));
        left.Controls.Add(new Label{Text="Drag an item on the preview to move it.\nLogo proportions are kept automatically.\nUse Save design when finished.",Width=220,Height=86});
        // Toggles the hidden grid for direct row editing; the top setup row stays hidden because
        // its boxes now live on the left panel.
        bottom.Controls.Add(OwnerApp.Button("Advanced",()=>{ bool show=split.Panel2Collapsed; split.Panel2Collapsed=!show; top.Visible=false; }));
        Message.Text="Choose your logo, edit the text, then drag items into place. Changes autosave as a draft.";
        Items.RowsAdded+=delegate{RefreshEasyItems();}; Items.RowsRemoved+=delegate{RefreshEasyItems();};
        Preview.MouseDown+=(s,e)=>OwnerApp.Safe(()=>BeginDrag(e));
        Preview.MouseMove+=(s,e)=>OwnerApp.Safe(()=>MoveDrag(e));
        // Releasing the mouse ends any drag and mouse capture.
        Preview.MouseUp+=(s,e)=>{Dragging=false;Preview.Capture=false;};
        Preview.Cursor=Cursors.SizeAll;
        RefreshEasyItems();
    }
    /// <summary>
    /// Loading stays on while everything is replaced, so setting the rotation index does not rotate
    /// again and clearing rows does not save. One Changed at the end refreshes the preview and
    /// draft.
    /// </summary>
    private void LoadNamedDesign(Dictionary<string,object> d){ Loading=true; try{ ElectricalStandard.Text=d.ContainsKey("electricalStandard")?JsonHelper.S(d,"electricalStandard"):"AS/NZS 3760:2022"; FireStandard.Text=JsonHelper.S(d,"fireStandard"); WidthMm.Value=(decimal)JsonHelper.N(d,"width");HeightMm.Value=(decimal)JsonHelper.N(d,"height");MarginMm.Value=(decimal)JsonHelper.N(d,"margin");OffsetX.Value=(decimal)JsonHelper.N(d,"x");OffsetY.Value=(decimal)JsonHelper.N(d,"y");Copies.Value=(decimal)JsonHelper.N(d,"copies",1);Rotation=(int)JsonHelper.N(d,"rotation");RotationChoice.SelectedIndex=Rotation/90;Items.Rows.Clear();foreach(var e in JsonHelper.Rows(JsonHelper.Get(d,"elements")))Items.Rows.Add(JsonHelper.S(e,"kind"),JsonHelper.S(e,"text"),JsonHelper.S(e,"x"),JsonHelper.S(e,"y"),JsonHelper.S(e,"width"),JsonHelper.S(e,"height"),JsonHelper.S(e,"font"),JsonHelper.S(e,"size"),JsonHelper.S(e,"bold"),JsonHelper.S(e,"color"),JsonHelper.S(e,"align")); }finally{Loading=false;} RefreshEasyItems();Changed();}
    /// <summary>
    /// Rotates by 90° with a width/height swap when the label's portrait or landscape shape does
    /// not match the request; for example a 50 × 30 label asked to be vertical becomes 30 × 50 at
    /// the next angle.
    /// </summary>
    internal void SetVertical(bool vertical) { if((HeightMm.Value>WidthMm.Value)!=vertical) SetRotation((Rotation+90)%360,true); }
    /// <summary>
    /// Width and height swap only when the new angle turns the label a quarter turn from the
    /// current one: 0° to 90° swaps, 0° to 180° does not. Loading suppresses the box and combo
    /// handlers, and Changed runs once afterwards.
    /// </summary>
    internal void SetRotation(int angle, bool swap) {
        Items.EndEdit(); Loading=true;
        try{ if(swap&&angle%180!=Rotation%180){decimal x=WidthMm.Value;WidthMm.Value=HeightMm.Value;HeightMm.Value=x;} Rotation=angle;if(RotationChoice!=null)RotationChoice.SelectedIndex=angle/90; }
        finally{Loading=false;} Changed();
    }
    /// <summary>
    /// Self-check that renders the design at each of the four angles and throws if a render is
    /// empty or the element list changes, then restores the original rotation.
    /// </summary>
    internal void VerifyFlexibleDesign() { string before=JsonHelper.Json.Serialize(JsonHelper.Get(ReadDesign(),"elements")); int original=Rotation; foreach(int angle in new[]{0,90,180,270}){SetRotation(angle,true);using(Bitmap b=RenderPreview()) if(b.Width<1||b.Height<1)throw new Exception("Rotation render failed"); if(before!=JsonHelper.Json.Serialize(JsonHelper.Get(ReadDesign(),"elements"))) throw new Exception("Rotation changed element geometry");}SetRotation(original,true);}
    /// <summary>
    /// Rebuilds the item list as "1. Text", "2. Asset barcode" and so on. It keeps the current
    /// row's index, clamped to the last item after rows are removed.
    /// </summary>
    private void RefreshEasyItems(){ if(EasyElements==null)return;EasySync=true;int sel=Items.CurrentRow==null?0:Items.CurrentRow.Index;EasyElements.Items.Clear();foreach(DataGridViewRow r in Items.Rows){string k=Convert.ToString(r.Cells[0].Value);EasyElements.Items.Add((r.Index+1)+". "+(k=="logo"?"Your logo":k=="barcode"?"Asset barcode":"Text"));}if(EasyElements.Items.Count>0){sel=Math.Min(sel,EasyElements.Items.Count-1);EasyElements.SelectedIndex=sel;Items.CurrentCell=Items.Rows[sel].Cells[1];}EasySync=false;LoadEasyText();}
    /// <summary>
    /// The text box is disabled for a logo row. A cell that does not parse loads as 0 and is then
    /// clamped, so a bad width shows as 0.1.
    /// </summary>
    private void LoadEasyText(){ EasySync=true;var r=Items.CurrentRow;EasyText.Enabled=r!=null&&Convert.ToString(r.Cells[0].Value)!="logo";EasyText.Text=r==null?"":Convert.ToString(r.Cells[1].Value);if(Geometry!=null&&r!=null){int[] columns={2,3,4,5,7};for(int i=0;i<5;i++){ decimal v; decimal.TryParse(Convert.ToString(r.Cells[columns[i]].Value),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out v); Geometry[i].Value=Math.Min(Geometry[i].Maximum,Math.Max(Geometry[i].Minimum,v)); }}EasySync=false; }
    /// <summary>
    /// Any chosen image is re-encoded as PNG, must be at most 2097152 bytes, and is stored in the
    /// business settings as a data URL that Draw reads back. If there is no logo row yet, one is
    /// added at X 32 mm, 12 × 8 mm.
    /// </summary>
    private void ChooseEasyLogo(){ using(OpenFileDialog dialog=new OpenFileDialog{Filter="Logo image|*.png;*.jpg;*.jpeg;*.bmp"}) { if(dialog.ShowDialog(this)!=DialogResult.OK)return; using(Image original=Image.FromFile(dialog.FileName)) using(Bitmap bmp=new Bitmap(original)) using(MemoryStream ms=new MemoryStream()) { bmp.Save(ms,System.Drawing.Imaging.ImageFormat.Png); if(ms.Length>2097152)throw new Exception("Choose a logo smaller than 2 MB."); var business=JsonHelper.Obj(JsonHelper.Get(OwnerApp.State,"business")); if(JsonHelper.S(business,"business")=="") throw new Exception("Enter your business name in Settings first."); business["logo"]="data:image/png;base64,"+Convert.ToBase64String(ms.ToArray()); OwnerApp.Api.Setting("business",business);OwnerApp.RefreshState(); } var existing=Items.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>Convert.ToString(r.Cells[0].Value)=="logo"); if(existing==null){Add("logo");existing=Items.Rows[Items.Rows.Count-1];existing.Cells[2].Value="32";existing.Cells[4].Value="12";existing.Cells[5].Value="8";} Items.CurrentCell=existing.Cells[1];RefreshEasyItems();Changed(); } }
    /// <summary>
    /// Scales width and height, kept at least 1 mm, and for text rows the font size, kept within
    /// 1–200 pt. Example: Bigger turns 10 × 5 mm at 9 pt into 11 × 5.5 mm at 9.9 pt.
    /// </summary>
    private void ScaleSelected(double factor){ if(Items.CurrentRow==null)return;var r=Items.CurrentRow;foreach(int c in new[]{4,5})r.Cells[c].Value=Math.Max(1,(Convert.ToDouble(r.Cells[c].Value,System.Globalization.CultureInfo.InvariantCulture)*factor)).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);if(Convert.ToString(r.Cells[0].Value)=="text")r.Cells[7].Value=Math.Min(200,Math.Max(1,(Convert.ToDouble(r.Cells[7].Value,System.Globalization.CultureInfo.InvariantCulture)*factor))).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);Changed(); }
    /// <summary>
    /// Converts a mouse position to design millimetres. Zoom mode letterboxes the image, so the
    /// scale is the smaller ratio and the image is centred by left and top. The point is then
    /// mapped back through the rotation that Draw applies.
    /// </summary>
    private PointF PreviewPoint(Point p){ if(Preview.Image==null)return PointF.Empty;double scale=Math.Min(Preview.ClientSize.Width/(double)Preview.Image.Width,Preview.ClientSize.Height/(double)Preview.Image.Height),left=(Preview.ClientSize.Width-Preview.Image.Width*scale)/2,top=(Preview.ClientSize.Height-Preview.Image.Height*scale)/2; var q=new PointF((float)((p.X-left)/(Preview.Image.Width*scale)*(double)WidthMm.Value),(float)((p.Y-top)/(Preview.Image.Height*scale)*(double)HeightMm.Value)); if(Rotation==90)return new PointF(q.Y,(float)WidthMm.Value-q.X);if(Rotation==180)return new PointF((float)WidthMm.Value-q.X,(float)HeightMm.Value-q.Y);if(Rotation==270)return new PointF((float)HeightMm.Value-q.Y,q.X);return q; }
    /// <summary>
    /// Hit-tests rows from last to first, so the item drawn on top wins. The test uses the same
    /// margin and offset as Draw. Capture keeps mouse events coming if the pointer leaves the
    /// preview.
    /// </summary>
    private void BeginDrag(MouseEventArgs e){ if(e.Button!=MouseButtons.Left)return;PointF point=PreviewPoint(e.Location);for(int i=Items.Rows.Count-1;i>=0;i--){var r=Items.Rows[i];double x=Convert.ToDouble(r.Cells[2].Value,System.Globalization.CultureInfo.InvariantCulture)+(double)(MarginMm.Value+OffsetX.Value),y=Convert.ToDouble(r.Cells[3].Value,System.Globalization.CultureInfo.InvariantCulture)+(double)(MarginMm.Value+OffsetY.Value),w=Convert.ToDouble(r.Cells[4].Value,System.Globalization.CultureInfo.InvariantCulture),h=Convert.ToDouble(r.Cells[5].Value,System.Globalization.CultureInfo.InvariantCulture);if(point.X<x||point.Y<y||point.X>x+w||point.Y>y+h)continue;Items.CurrentCell=r.Cells[1];RefreshEasyItems();Dragging=true;Preview.Capture=true;DragStart=e.Location;DragX=x-(double)(MarginMm.Value+OffsetX.Value);DragY=y-(double)(MarginMm.Value+OffsetY.Value);break;} }
    /// <summary>
    /// Moves the item by the mouse movement in design millimetres. X and Y are clamped between 0
    /// and 2 mm short of the design's width or height, which at 90° or 270° are the swapped page
    /// sizes. Loading stops each cell write from saving; one Changed follows.
    /// </summary>
    private void MoveDrag(MouseEventArgs e){ if(!Dragging||Items.CurrentRow==null)return;PointF start=PreviewPoint(DragStart),now=PreviewPoint(e.Location);var r=Items.CurrentRow;Loading=true;r.Cells[2].Value=Math.Max(0,Math.Min((double)(Rotation%180==90?HeightMm.Value:WidthMm.Value)-2,DragX+now.X-start.X)).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);r.Cells[3].Value=Math.Max(0,Math.Min((double)(Rotation%180==90?WidthMm.Value:HeightMm.Value)-2,DragY+now.Y-start.Y)).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);Loading=false;Changed(); }
}
}
