using System.Drawing;

namespace IxleNex {
/// <summary>
/// Measures text in the page units of the target Graphics. Mono's libgdiplus returns
/// Graphics.MeasureString in 96-dpi pixels whatever the PageUnit or resolution, so the text is
/// measured on a 96-dpi pixel surface (the same on every platform) and converted.
/// </summary>
static class TextMeasure {
    static readonly Bitmap Surface = new Bitmap(1, 1);
    internal static SizeF Measure(Graphics g, string text, Font font, SizeF layout, StringFormat format) {
        SizeF px; lock (Surface) using (var m = Graphics.FromImage(Surface)) { m.PageUnit = GraphicsUnit.Pixel; px = m.MeasureString(text, font, new SizeF(100000, 100000), format); }
        float perPixel;
        switch (g.PageUnit) {
            case GraphicsUnit.Millimeter: perPixel = 25.4f / 96f; break;
            case GraphicsUnit.Point: perPixel = 72f / 96f; break;
            case GraphicsUnit.Inch: perPixel = 1f / 96f; break;
            case GraphicsUnit.Document: perPixel = 300f / 96f; break;
            case GraphicsUnit.Pixel: case GraphicsUnit.World: perPixel = g.DpiX / 96f; break;
            default: perPixel = 1f; break;
        }
        if (g.PageUnit != GraphicsUnit.Pixel && g.PageUnit != GraphicsUnit.World && g.PageUnit != GraphicsUnit.Display) perPixel /= g.PageScale;
        return new SizeF(px.Width * perPixel, px.Height * perPixel);
    }
}
}
