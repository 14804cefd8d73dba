// Example of VPrinter.Pdf: composes an input PDF with a few options, renders page 1 of the result
// into a .bmp file and prints the page count and the text of page 1.
//   dotnet run --project examples/ComposeExample -- IN.pdf OUT.pdf [PAGES-PER-SHEET] [booklet] [gray]
using System.Buffers.Binary;
using VPrinter.Core;
using VPrinter.Pdf;

if (args.Length < 2)
{
    Console.Error.WriteLine("使い方: ComposeExample IN.pdf OUT.pdf [1|2|4|6|8|9|16] [booklet] [gray]");
    return 1;
}
var edits = new EditList
{
    Nup = new NupSettings
    {
        PagesPerSheet = args.Length > 2 && int.TryParse(args[2], out var n) ? n : 2,
        Booklet = args.Contains("booklet"),
        DrawBorders = true,
    },
    Effects = new OutputEffects
    {
        Grayscale = args.Contains("gray"),
        Stationery = StationeryDefinition.BuiltInOf(StationeryKind.PageNumberOfTotal),
    },
};
var count = PdfComposer.ComposeToFile(args[0], edits, args[1], "ComposeExample");

using var renderer = PdfRenderer.Open(args[1]);
var dib = renderer.Render(0, 1000, 1000).ToDib24();
// A .bmp file is the DIB behind a 14-byte file header: "BM", the file size, and the pixel offset.
var bmp = new byte[14 + dib.Length];
bmp[0] = (byte)'B';
bmp[1] = (byte)'M';
BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 14 + 40);
dib.CopyTo(bmp, 14);
var bmpPath = Path.ChangeExtension(args[1], ".bmp");
File.WriteAllBytes(bmpPath, bmp);

var (width, height) = renderer.PageSize(0);
Console.WriteLine($"{args[1]}: {count} ページ、1 ページ目の画像: {bmpPath}");
Console.WriteLine(renderer.GetText(0, 0, 0, width, height));
return 0;
