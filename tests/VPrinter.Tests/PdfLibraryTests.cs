/*
 * Integration tests for the PDF layer. Test documents are composed through PdfComposer with an
 * EditList into memory and reopened with PdfRenderer. The tests then read back page counts, sizes,
 * text within regions and pixel colours. They cover n-up, booklet and bypass layouts, page choice
 * across jobs and stationery placement. They also cover effects, memos, region rendering, DIB
 * conversion, layout arithmetic, font lookup and page extraction.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VPrinter.Core;
using VPrinter.Pdf;
using static VPrinter.Tests.TestPdfs;

namespace VPrinter.Tests;

public class PdfLibraryTests
{
    /// <summary>
    /// Paths of test PDFs made once for the class. Other is the document that the job id other
    /// resolves to, and Pictured is the one with an image.
    /// </summary>
    private static readonly string Five = Make("five", 5);
    private static readonly string Other = Make("other", 2);
    private static readonly string Pictured = Make("pictured", 1, image: true);

    /// <summary>
    /// Composes into memory and reopens the bytes, so each test checks the output as a reader sees
    /// it. The caller disposes the renderer.
    /// </summary>
    private static PdfRenderer Compose(string source, EditList edits, Func<string, string?>? jobs = null)
    {
        var output = new MemoryStream();
        PdfComposer.Compose(source, edits, output, "test", jobs);
        return PdfRenderer.Open(output.ToArray());
    }

    [Fact]
    public void OutputPageCountsFollowTheLayout()
    {
        using var nup = Compose(Five, new EditList { Nup = new NupSettings { PagesPerSheet = 2 } });
        // Five pages at two per sheet make three sheets.
        Assert.Equal(3, nup.PageCount);
        Assert.True(nup.PageSize(0).Width > nup.PageSize(0).Height);   // two portrait pages side by side
        Assert.Contains("Page 1", Text(nup, 0));
        Assert.Contains("Page 2", Text(nup, 0));
        using var booklet = Compose(Five, new EditList { Nup = new NupSettings { Booklet = true } });
        // The booklet of five pages gives four output sides.
        Assert.Equal(4, booklet.PageCount);
        Assert.Contains("Page 1", Text(booklet, 0));
        using var bypass = Compose(Five, new EditList
        {
            Nup = new NupSettings { Bypass = true, PagesPerSheet = 4 },
            Pages = [new(null, 0)],
        });
        // Bypass ignores both the 4-up layout and the one-page list, and passes all five pages
        // through.
        Assert.Equal(5, bypass.PageCount);
    }

    [Fact]
    public void ARotatedPageIsDrawnIntoItsCell()
    {
        // A page turned by /Rotate 90 is landscape: 2-up stacks it in the upper half of a portrait sheet.
        using var pdf = Compose(Make("rotated", 1, rotate: 90), new EditList { Nup = new NupSettings { PagesPerSheet = 2 } });
        var (w, h) = pdf.PageSize(0);
        // GetText takes a region in page points measured from the top, here the upper half.
        Assert.Contains("Page 1", pdf.GetText(0, 0, 0, w, h / 2));
    }

    [Fact]
    public void PagesAreChosenAndOrderedAcrossJobs()
    {
        // The missing job gone is skipped while other pages remain, but a list holding only
        // missing pages throws.
        var edits = new EditList { Pages = [new(null, 4), new("other", 1), new("gone", 0), new(null, 0)] };
        using var pdf = Compose(Five, edits, job => job == "other" ? Other : null);
        Assert.Equal(3, pdf.PageCount);
        Assert.Equal(["Page 5", "Page 2", "Page 1"], Enumerable.Range(0, 3).Select(i => Text(pdf, i).Trim()));
        Assert.Throws<InvalidOperationException>(() =>
            Compose(Five, new EditList { Pages = [new("gone", 0)] }, _ => null));
    }

    [Fact]
    public void ComposeToFileRefusesToOverwriteItsSource()
    {
        // The check ignores case, so the upper-cased path still counts as the source.
        Assert.Throws<ArgumentException>(() => PdfComposer.ComposeToFile(Five, new EditList(), Five.ToUpperInvariant()));
        var output = Path.Combine(Dir, "out.pdf");
        Assert.Equal(5, PdfComposer.ComposeToFile(Five, new EditList(), output, "title"));
        Assert.Equal("title", PdfReader.Open(output, PdfDocumentOpenMode.Import).Info.Title);
        // Besides the page count, the call leaves no .tmp file next to the output.
        Assert.False(File.Exists(output + ".tmp"));
    }

    [Theory]
    [InlineData(StationeryPlacement.Header, "<Right>No. <Page>/<TotalPages>", 0, 442, "No. 2/3")]
    [InlineData(StationeryPlacement.Footer, "<Left>No. <Page>/<TotalPages>", 442, 0, "No. 2/3")]
    [InlineData(StationeryPlacement.Watermark, "DRAFT", 220, 700, "DRAFT")]
    public void StationeryIsDrawnWhereItIsPlaced(StationeryPlacement placement, string text, double at, double notAt, string expected)
    {
        // The second of three pages is numbered 2/3. The bands are 400 pt tall from the top, so a
        // header falls in 0..400 and not 442..842, and a footer the other way round.
        var stationery = new StationeryDefinition { Placement = placement, Text = text };
        using var pdf = Compose(Five, new EditList
        {
            Pages = [new(null, 0), new(null, 1), new(null, 2)],
            Effects = new OutputEffects { Stationery = stationery },
        });
        var (w, _) = pdf.PageSize(1);
        Assert.Contains(expected, pdf.GetText(1, 0, at, w, at + 400));
        Assert.DoesNotContain(expected, pdf.GetText(1, 0, notAt, w, notAt + 400));
    }

    [Fact]
    public void EffectsChangeThePixels()
    {
        using var plain = Compose(Pictured, new EditList());
        // Pixel gives (B, G, R). Red at y 400 is drawn content and blue at y 700 is the image,
        // since HideImages below whitens only the blue.
        Assert.Equal((0, 0, 255), Pixel(plain, 0, 200, 400));
        Assert.Equal((255, 0, 0), Pixel(plain, 0, 200, 700));

        using var gray = Compose(Pictured, new EditList { Effects = new OutputEffects { Grayscale = true } });
        var (b, g, r) = Pixel(gray, 0, 200, 400);
        // Grayscale leaves the three channels within 8 of each other, with red below 200.
        Assert.True(Math.Abs(r - g) < 8 && Math.Abs(g - b) < 8 && r < 200, $"{r},{g},{b}");

        using var light = Compose(Pictured, new EditList { Effects = new OutputEffects { LightenAmount = 0.5 } });
        var lit = Pixel(light, 0, 200, 400);
        // Lightening by half lifts blue and green above 100 while red stays near full.
        Assert.True(lit.B > 100 && lit.G > 100 && lit.R > 240, lit.ToString());

        using var hidden = Compose(Pictured, new EditList { Effects = new OutputEffects { HideImages = true } });
        Assert.Equal((255, 255, 255), Pixel(hidden, 0, 200, 700));
        Assert.Equal((0, 0, 255), Pixel(hidden, 0, 200, 400));
    }

    [Fact]
    public void MemosAreDrawnOnTheirSheet()
    {
        Annotation[] memos =
        [
            new() { Kind = AnnotationKind.Redact, Sheet = 1, X = 0.5, Y = 0.1, Width = 0.2, Height = 0.1 },
            new() { Kind = AnnotationKind.Note, Sheet = 1, X = 0.1, Y = 0.7, Width = 0.5, Height = 0.2, Text = "Call back" },
            new() { Kind = AnnotationKind.Text, Sheet = 1, X = 0.6, Y = 0.3, Width = 0.3, Height = 0.05, Text = "Approved" },
        ];
        using var pdf = Compose(Five, new EditList { Annotations = memos });
        var (w, h) = pdf.PageSize(1);
        // The redact box spans x 0.5..0.7 and y 0.1..0.2 of sheet 1. Its centre (0.6, 0.15) is
        // black there, while the same point on sheet 0 stays white.
        Assert.Equal((0, 0, 0), Pixel(pdf, 1, 0.6 * w, 0.15 * h));
        Assert.Equal((255, 255, 255), Pixel(pdf, 0, 0.6 * w, 0.15 * h));
        Assert.Contains("Call back", Text(pdf, 1));
        Assert.Contains("Approved", Text(pdf, 1));
        Assert.DoesNotContain("Approved", Text(pdf, 0));
        // A plain text memo's lines fill its box at 1.25 times the size.
        Assert.Equal(0.05 * h / 1.25, AnnotationPainter.TextFontSize(memos[2], h), 6);
        // Two lines share the box height: a 40-pt box gives 32 pt for one line and 16 pt for two.
        Assert.Equal(0.05 * h / 2.5, AnnotationPainter.TextFontSize(memos[2] with { Text = "a\r\nb" }, h), 6);
    }

    [Fact]
    public void RenderRegionCropsToTheRegion()
    {
        using var pdf = PdfRenderer.Open(Five);
        // The result is 600 pixels wide at 4 bytes each, hence a stride of 2400. Offset +2 is a
        // pixel's red byte and +1 its green.
        var region = pdf.RenderRegion(0, 50, 250, 350, 550, 600, 600);
        Assert.Equal((600, 600, 2400), (region.Width, region.Height, region.Stride));
        // The red square (100..300 pt) lies in the middle of the region, white around it.
        Assert.Equal(255, region.Pixels[300 * region.Stride + 300 * 4 + 2]);
        Assert.Equal(0, region.Pixels[300 * region.Stride + 300 * 4 + 1]);
        Assert.Equal(255, region.Pixels[20 * region.Stride + 20 * 4 + 1]);
        // Page index 5 is past the end of a five-page document.
        Assert.Throws<ArgumentOutOfRangeException>(() => pdf.Render(5, 10, 10));
    }

    [Fact]
    public void ToDib24WritesABottomUpHeaderAndPadsRows()
    {
        // Two rows of five pixels: the top row blue-ish (1, 2, 3), the bottom row (4, 5, 6).
        var pixels = new byte[2 * 24];
        for (var x = 0; x < 5; x++)
        {
            (pixels[x * 4], pixels[x * 4 + 1], pixels[x * 4 + 2]) = ((byte)1, (byte)2, (byte)3);
            (pixels[24 + x * 4], pixels[24 + x * 4 + 1], pixels[24 + x * 4 + 2]) = ((byte)4, (byte)5, (byte)6);
        }
        var dib = new RenderedPage(5, 2, 24, pixels).ToDib24();
        // A 40-byte BITMAPINFOHEADER plus two rows, each 5 × 3 = 15 bytes padded to 16.
        Assert.Equal(40 + 2 * 16, dib.Length);
        Assert.Equal([40, 5, 2], new[] { 0, 4, 8 }.Select(o => BitConverter.ToInt32(dib, o)));
        Assert.Equal((short)24, BitConverter.ToInt16(dib, 14));
        // Offset 14 is the bit count and offset 20 the image size, 2 rows of 16 bytes.
        Assert.Equal(32, BitConverter.ToInt32(dib, 20));
        Assert.Equal([4, 5, 6, 4], dib[40..44]);          // bottom row first
        // Byte 55 is 40 + 15, the padding byte after the bottom row's fifteen colour bytes.
        Assert.Equal([0], dib[55..56]);                   // padding byte
        Assert.Equal([1, 2, 3], dib[56..59]);
    }

    [Fact]
    public void NupLayoutChoosesTheGridWithTheLargestScale()
    {
        // 2-up turns the sheet landscape with two columns, and the sheet width is A4's 841.89 pt
        // rather than the page's 842.
        var two = NupLayout.Compute(new NupSettings { PagesPerSheet = 2 }, 595, 842);
        Assert.Equal((841.89, 2, 1), (two.SheetWidth, two.Columns, two.Rows));
        var four = NupLayout.Compute(new NupSettings { PagesPerSheet = 4, Orientation = SheetOrientation.Portrait }, 595, 842);
        Assert.Equal((2, 2), (four.Columns, four.Rows));
        var bound = NupLayout.Compute(new NupSettings { Binding = BindingEdge.Left, BindingMm = 20, MarginMm = 0, Orientation = SheetOrientation.Portrait }, 595, 842);
        // A 20 mm left binding with no margin starts the first cell about 56.7 pt in.
        Assert.Equal(20 * NupLayout.PointsPerMm, bound.Cells[0].X, 6);
        // Fit centres a 100x100 page in a 200x300 cell. Scale 2 gives 200x200, leaving 50 above
        // and 50 below.
        Assert.Equal(new Cell(0, 50, 200, 200), NupLayout.Fit(new Cell(0, 0, 200, 300), 100, 100));
        // A 400 mm margin leaves no room on the sheet, and the layout throws.
        Assert.Throws<InvalidOperationException>(() => NupLayout.Compute(new NupSettings { MarginMm = 400 }, 595, 842));
    }

    [Fact]
    public void TheBackSidesOfTwoSidedOutputBindOnTheOtherEdge()
    {
        var nup = new NupSettings { PagesPerSheet = 2, Binding = BindingEdge.Left, BindingMm = 30, TwoSided = true, MarginMm = 0 };
        using var pdf = Compose(Five, new EditList { Nup = nup });
        // The first page's text starts further right on the front than on the back.
        var front = pdf.GetText(0, 0, 0, 120, 300);
        // The second sheet holds pages 3 and 4. Its back side binds on the right, so its left
        // cell's text lies inside the 120-pt strip. On the front, the 30 mm binding (about 85 pt)
        // pushes the text past it.
        var back = pdf.GetText(1, 0, 0, 120, 300);
        Assert.Equal(("", "Page 3"), (front.Trim(), back.Trim()));
    }

    [Fact]
    public void AFaceOutOfACollectionServesPdfSharp()
    {
        // Writes the font collection that the family name TTC Face used below must come from.
        WriteCollectionForFallback();

        var output = new MemoryStream();
        using (var doc = new PdfDocument())
        {
            using (var gx = XGraphics.FromPdfPage(doc.AddPage()))
                gx.DrawString("Serif face", new XFont("TTC Face", 20), XBrushes.Black, 50, 50);
            doc.Save(output);
        }
        using var pdf = PdfRenderer.Open(output.ToArray());
        Assert.Contains("Serif face", Text(pdf, 0));
    }

    [Fact]
    public void TheCatalogFindsInstalledFamilies()
    {
        Assert.Contains("DejaVu Sans", FontCatalog.Families);
        // Lookup ignores case.
        Assert.True(FontCatalog.Contains("dejavu sans"));
        Assert.False(FontCatalog.Contains("No Such Family"));
        var bold = new StationeryDefinition { FontFamily = "DejaVu Serif", Bold = true };
        var font = StationeryPainter.FontOf(bold, 10)!;
        Assert.Equal(("DejaVu Serif", true), (font.FontFamily.Name, font.Bold));
    }

    [Fact]
    public void ExtractPagesKeepsTheChosenPages()
    {
        // Indices count from 0 and their order is kept: [3, 0] yields Page 4 and then Page 1.
        var bytes = PdfComposer.ExtractPages(File.ReadAllBytes(Five), [3, 0]);
        using var pdf = PdfRenderer.Open(bytes);
        Assert.Equal(["Page 4", "Page 1"], Enumerable.Range(0, 2).Select(i => Text(pdf, i).Trim()));
    }

    [Fact]
    public void StationeryTagsExpandIntoAlignedSegments()
    {
        var now = new DateTime(2026, 12, 14, 9, 5, 0);
        // Page 7 prints as 007 and total 12 as 12. Each alignment tag starts a new segment, and
        // the unknown tag <Odd> is kept as literal text.
        var segments = StationeryPainter.Expand("<Left>a<Page>b<Center><Date yyyy-MM><Right><TotalPages><Odd>", 7, 12, 3, now);
        Assert.Equal([(StationeryAlign.Left, "a007b"), (StationeryAlign.Center, "2026-12"), (StationeryAlign.Right, "12<Odd>")], segments);
    }
}
