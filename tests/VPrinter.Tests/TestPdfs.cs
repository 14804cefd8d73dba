using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using VPrinter.Pdf;

namespace VPrinter.Tests;

/// <summary>PDFs that the tests make with PDFsharp, and what they look at in them.</summary>
internal static class TestPdfs
{
    public static readonly string Dir = Directory.CreateTempSubdirectory("vprinter-pdf").FullName;

    /// <summary>
    /// A4 pages with "Page N" at the top, a red square at (100, 300)–(300, 500) pt and, where asked,
    /// a blue image at (100, 600)–(300, 800) pt; each page turned by <paramref name="rotate"/> (/Rotate).
    /// </summary>
    public static string Make(string name, int pages, bool image = false, int rotate = 0)
    {
        var path = Path.Combine(Dir, name + ".pdf");
        using var doc = new PdfDocument();
        var font = StationeryPainter.FontOf(new(), 24)!;
        for (var i = 0; i < pages; i++)
        {
            var page = doc.AddPage();
            page.Width = XUnitPt.FromPoint(595);
            page.Height = XUnitPt.FromPoint(842);
            using var gx = XGraphics.FromPdfPage(page);
            gx.DrawString($"Page {i + 1}", font, XBrushes.Black, 100, 100);
            gx.DrawRectangle(XBrushes.Red, 100, 300, 200, 200);
            if (image)
                using (var img = XImage.FromStream(new MemoryStream(Bmp(8, 8, 0xFF, 0, 0))))
                    gx.DrawImage(img, 100, 600, 200, 200);
            page.Rotate = rotate;
        }
        doc.Save(path);
        return path;
    }

    /// <summary>A solid 24-bit .bmp file (B, G, R).</summary>
    public static byte[] Bmp(int width, int height, byte b, byte g, byte r)
    {
        var pixels = new byte[width * height * 4];
        for (var i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 1], pixels[i + 2]) = (b, g, r);
        var dib = new RenderedPage(width, height, width * 4, pixels).ToDib24();
        var bmp = new byte[14 + dib.Length];
        "BM"u8.CopyTo(bmp);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 54);
        dib.CopyTo(bmp, 14);
        return bmp;
    }

    /// <summary>The B, G, R of the pixel at (x, y) pt of a page rendered at 1 px per pt.</summary>
    public static (int B, int G, int R) Pixel(PdfRenderer pdf, int index, double x, double y)
    {
        var (w, h) = pdf.PageSize(index);
        var page = pdf.Render(index, (int)w, (int)h);
        var at = (int)y * page.Stride + (int)x * 4;
        return (page.Pixels[at], page.Pixels[at + 1], page.Pixels[at + 2]);
    }

    public static string Text(PdfRenderer pdf, int index)
    {
        var (w, h) = pdf.PageSize(index);
        return pdf.GetText(index, 0, 0, w, h);
    }

    /// <summary>
    /// Serves the family "TTC Face" from face 1 of a collection made of two DejaVu faces, through
    /// MemoFont's catalog path, so a test can see PDFsharp use a face taken out of a .ttc file.
    /// PDFsharp takes a fallback resolver only before its first font.
    /// </summary>
    [ModuleInitializer]
    internal static void InstallCollectionFace() => GlobalFontSettings.FallbackFontResolver = new CollectionFace();

    private sealed class CollectionFace : IFontResolver
    {
        public static readonly string Path = System.IO.Path.Combine(Dir, "pair.ttc");

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            familyName == "TTC Face" ? new FontResolverInfo("catalog:1|" + Path) : null;

        public byte[]? GetFont(string faceName) => new MemoFont().GetFont(faceName);
    }

    /// <summary>Writes a collection of the given fonts: header, offsets, then each font with its table offsets moved.</summary>
    public static void WriteCollection(string path, params string[] fonts)
    {
        var output = new MemoryStream();
        var header = new byte[12 + 4 * fonts.Length];
        "ttcf"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), 0x00010000);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), (uint)fonts.Length);
        output.Write(header);
        for (var f = 0; f < fonts.Length; f++)
        {
            var font = File.ReadAllBytes(fonts[f]);
            var at = (uint)output.Length;
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12 + 4 * f), at);
            int tables = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(4));
            for (var t = 0; t < tables; t++)
            {
                var offset = font.AsSpan(12 + 16 * t + 8);
                BinaryPrimitives.WriteUInt32BigEndian(offset, BinaryPrimitives.ReadUInt32BigEndian(offset) + at);
            }
            output.Write(font);
            while (output.Length % 4 != 0) output.WriteByte(0);
        }
        output.Position = 0;
        output.Write(header);
        File.WriteAllBytes(path, output.ToArray());
    }

    public static void WriteCollectionForFallback() => WriteCollection(CollectionFace.Path,
        "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf");
}
