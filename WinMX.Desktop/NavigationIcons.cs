using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace WinMX.Desktop;

/// <summary>
/// Draws the icon-font glyphs (Segoe Fluent Icons or Segoe MDL2 Assets code points) that the
/// toolbars, lists and windows use in place of image resources. Where neither font is installed,
/// a plain placeholder of the same size is drawn instead.
/// </summary>
internal static class NavigationIcons
{
    private const int ImageSize = 16;
    private const int WindowIconSize = 32;

    /// <summary>The first installed icon font, or null when none is.</summary>
    private static readonly string? IconFont = FindIconFont();

    private static string? FindIconFont()
    {
        using var installed = new InstalledFontCollection();
        return new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" }.FirstOrDefault(name =>
            installed.Families.Any(family => family.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>A 16-pixel image of the glyph for a button or list; the caller disposes it.</summary>
    internal static Bitmap Create(char glyph) => Draw(glyph, ImageSize, SystemColors.ControlText);

    /// <summary>A window icon of the glyph; the caller disposes it.</summary>
    internal static Icon CreateWindowIcon(char glyph)
    {
        using var image = Draw(glyph, WindowIconSize, Color.FromArgb(32, 32, 32));
        return ToIcon(image);
    }

    private static Bitmap Draw(char glyph, int size, Color colour)
    {
        var image = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        if (IconFont is not null)
        {
            using var font = new Font(IconFont, size * 0.75f, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(colour);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(glyph.ToString(), font, brush, new RectangleF(0, 0, size, size), format);
            return image;
        }
        // Placeholder: a rounded frame with a dot, inset like a glyph.
        float inset = size / 8f, side = size - 2 * inset - 1, radius = size / 4f;
        using var pen = new Pen(colour, Math.Max(1f, size / 12f));
        using var frame = new GraphicsPath();
        frame.AddArc(inset, inset, radius, radius, 180, 90);
        frame.AddArc(inset + side - radius, inset, radius, radius, 270, 90);
        frame.AddArc(inset + side - radius, inset + side - radius, radius, radius, 0, 90);
        frame.AddArc(inset, inset + side - radius, radius, radius, 90, 90);
        frame.CloseFigure();
        graphics.DrawPath(pen, frame);
        using var dot = new SolidBrush(colour);
        graphics.FillEllipse(dot, size / 2f - size / 8f, size / 2f - size / 8f, size / 4f, size / 4f);
        return image;
    }

    /// <summary>
    /// Writes the image as a 32-bit icon file in memory and loads it, so the Icon owns its data
    /// and Dispose frees it on every platform.
    /// </summary>
    private static Icon ToIcon(Bitmap image)
    {
        int size = image.Width, maskStride = (size + 31) / 32 * 4;
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            int dataLength = 40 + size * size * 4 + maskStride * size;
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
            writer.Write((byte)size); writer.Write((byte)size); writer.Write((byte)0); writer.Write((byte)0);
            writer.Write((short)1); writer.Write((short)32); writer.Write(dataLength); writer.Write(22);
            writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((short)1); writer.Write((short)32);
            writer.Write(0); writer.Write(size * size * 4); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
            for (int y = size - 1; y >= 0; y--)
                for (int x = 0; x < size; x++)
                    writer.Write(image.GetPixel(x, y).ToArgb());
            // The alpha channel carries transparency, so the AND mask is left clear.
            writer.Write(new byte[maskStride * size]);
        }
        stream.Position = 0;
        return new Icon(stream);
    }
}
