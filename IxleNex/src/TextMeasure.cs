using System.Drawing;

namespace IxleNex {
/// <summary>
/// Measures and draws text in the page units of the target Graphics. Mono's libgdiplus measures
/// and draws strings in 96-dpi pixels whatever the PageUnit or resolution, so text is measured on a
/// 96-dpi pixel surface (the same on every platform) and converted, and drawn as a filled outline,
/// which every platform maps through the page units.
/// </summary>
static class TextMeasure {
    static readonly Bitmap Surface = new Bitmap(1, 1);
    /// <summary>Page units per point of the target Graphics.</summary>
    static float PerPoint(Graphics g) {
        float perPoint;
        switch (g.PageUnit) {
            case GraphicsUnit.Millimeter: perPoint = 25.4f / 72f; break;
            case GraphicsUnit.Point: perPoint = 1f; break;
            case GraphicsUnit.Inch: perPoint = 1f / 72f; break;
            case GraphicsUnit.Document: perPoint = 300f / 72f; break;
            default: perPoint = g.DpiY / 72f; break;
        }
        return g.PageUnit != GraphicsUnit.Pixel && g.PageUnit != GraphicsUnit.World && g.PageUnit != GraphicsUnit.Display ? perPoint / g.PageScale : perPoint;
    }
    internal static SizeF Measure(Graphics g, string text, Font font, StringFormat format) {
        SizeF px; lock (Surface) using (var m = Graphics.FromImage(Surface)) { m.PageUnit = GraphicsUnit.Pixel; px = m.MeasureString(text, font, new SizeF(100000, 100000), format); }
        float perPixel = PerPoint(g) * 72f / 96f;
        return new SizeF(px.Width * perPixel, px.Height * perPixel);
    }
    /// <summary>Draws text inside rect (clipped to it) like DrawString, at the font's point size.</summary>
    internal static void Draw(Graphics g, string text, Font font, Brush brush, RectangleF rect, StringFormat format) {
        float perPoint = PerPoint(g);
        var clip = g.Clip;
        using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
            path.AddString(text ?? "", font.FontFamily, (int)font.Style, font.SizeInPoints * perPoint, rect, format);
            g.SetClip(rect, System.Drawing.Drawing2D.CombineMode.Intersect); g.FillPath(brush, path); g.Clip = clip;
        }
    }
}
}
