/*
 * Builds the output PDF with PDFsharp from an edit list. Compose opens each source job once
 * through SourceSet, resolves the ordered page references, then imports pages as they are, redraws
 * them as forms under memos and stationery, or tiles them onto sheets in ComposeNup. Once every
 * output page exists, OutputEffectsPainter wraps each page's content and appends grayscale and
 * lightening layers, so these effects reach imported and redrawn pages alike. Image hiding happens
 * earlier, on an in-memory copy of each source, because both the imported pages and the drawing
 * forms are read from that copy.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using VPrinter.Core;

namespace VPrinter.Pdf;

/// <summary>
/// 出力画質処理 (グレースケール・明るさ調整・画像を隠す)。
/// </summary>
internal static class OutputEffectsPainter
{
    /// <summary>
    /// ページの最前面にグレースケール用の彩度ブレンドと白の半透明 (明るさ調整) を重ねる。
    /// 半透明の白を置いた領域はページの背後にある文字・ イメージを白寄りに明るくする。
    /// </summary>
    public static void Apply(PdfPage page, bool grayscale, double lighten)
    {
        // Nothing is done when both effects are off, so the page content streams stay untouched; a
        // zero or negative lighten counts as off.
        if (!grayscale && lighten <= 0)
            return;
        var doc = page.Owner;
        var after = new StringBuilder();
        // The original content is wrapped in q ... Q: the prepended q saves the graphics state and
        // the Q that starts the appended stream restores it, so transforms or colours left by the
        // page cannot leak into the overlays drawn after it.
        var bg = page.Contents.PrependContent();
        bg.CreateStream("q\n"u8.ToArray());
        after.Append("Q\n");
        var b = page.MediaBox;
        // The rectangle covers the media box plus 1 pt on every side and uses the invariant
        // culture so decimals use a dot as PDF syntax requires; e.g. a 0 0 595 842 box gives "-1
        // -1 597 844 re f".
        var rect = string.Create(CultureInfo.InvariantCulture,
            $"{b.X1 - 1} {b.Y1 - 1} {b.Width + 2} {b.Height + 2} re f\n");
        if (grayscale)
        {
            // 彩度 0 の灰色を Saturation ブレンドで重ねる。カラー成分が消え明度だけが残る
            var gs = AddExtGState(page, doc, "/Saturation", 1d);
            // 0.5 g sets a neutral gray fill; under the Saturation blend the result keeps the
            // backdrop's luminosity but takes the gray's zero saturation.
            after.Append($"q {gs} gs 0.5 g ").Append(rect).Append("Q\n");
        }
        if (lighten > 0)
        {
            // Opacity is capped at 0.95 so some content always shows through; e.g. lighten 0.3
            // paints white at 30% opacity and lighten 2 paints it at 95%. This layer comes after
            // the grayscale layer, so it lightens the already desaturated result.
            var gs = AddExtGState(page, doc, null, Math.Min(0.95, lighten));
            after.Append($"q {gs} gs 1 g ").Append(rect).Append("Q\n");
        }
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(after.ToString()));
    }

    /// <summary>
    /// 透過設定 (ExtGState) をページの /Resources に追加し、
    /// 描画演算子から参照する名前を返す。
    /// </summary>
    private static string AddExtGState(PdfPage page, PdfDocument doc, string? blendMode, double alpha)
    {
        // The state is registered as an indirect object so the page's resources can refer to it by
        // reference.
        var gs = new PdfDictionary(doc);
        gs.Elements.SetName("/Type", "/ExtGState");
        if (blendMode is not null)
            gs.Elements.SetName("/BM", blendMode);
        gs.Elements.SetReal("/ca", alpha); // 図形 (塗り) の不透明度
        gs.Elements.SetReal("/CA", alpha); // 線・文字の不透明度
        doc.Internals.AddObject(gs);
        // Missing /Resources or /ExtGState dictionaries are created on the page so the name search
        // and insertion below always have a target.
        var resources = page.Elements.GetDictionary("/Resources");
        if (resources is null)
        {
            resources = new PdfDictionary(doc);
            page.Elements["/Resources"] = resources;
        }
        var gsDict = resources.Elements.GetDictionary("/ExtGState");
        if (gsDict is null)
        {
            gsDict = new PdfDictionary(doc);
            resources.Elements["/ExtGState"] = gsDict;
        }
        var n = 0;
        string name;
        // Tries /VPfx0, /VPfx1, ... until a name unused in this page's ExtGState dictionary is
        // found, so existing entries are kept; e.g. with grayscale and lighten both on, the first
        // call gets /VPfx0 and the second /VPfx1.
        do { name = $"/VPfx{n++}"; } while (gsDict.Elements.ContainsKey(name));
        gsDict.Elements[name] = gs.Reference;
        return name;
    }

    /// <summary>
    /// 画像を 1×1 の透明なマスクに置き換える (「画像を隠す」)。
    /// XObject は対象ページ以外から参照されることがあり共有単位で差し替えられないため、
    /// ソースから画像だけを潰したコピーをメモリ上に作りそちらを表示に供する。
    /// </summary>
    public static byte[] HideImages(string path)
    {
        // Modify mode is used because the image dictionaries are edited in place before the
        // document is saved to memory; the file on disk is not written.
        using var src = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        foreach (var obj in src.Internals.GetAllObjects())
        {
            // Only stream dictionaries whose /Subtype is /Image are changed; form XObjects and all
            // other objects pass through as they are.
            if (obj is not PdfDictionary d || d.Stream is null || d.Elements.GetName("/Subtype") != "/Image")
                continue;
            // Every key describing the old encoding, masks or colour space is removed, since the
            // new stream is one raw byte and an image mask carries no colour space.
            foreach (var key in new[] { "/Filter", "/DecodeParms", "/SMask", "/Mask", "/ColorSpace",
                "/Decode", "/Intent", "/Interpolate", "/Alternates", "/SMaskInData" })
                d.Elements.Remove(key);
            d.Elements.SetInteger("/Width", 1);
            d.Elements.SetInteger("/Height", 1);
            d.Elements.SetInteger("/BitsPerComponent", 1);
            d.Elements.SetBoolean("/ImageMask", true); // マスクは描かない = 透明
            // The byte holds the single 1-bit sample; that bit is 1, which with the default decode
            // array leaves the pixel unpainted. /Length is then set to match the one-byte stream.
            d.Stream.Value = [0xFF];
            d.Elements.SetInteger("/Length", 1);
        }
        using var mem = new MemoryStream();
        src.Save(mem, false);
        return mem.ToArray();
    }
}

/// <summary>
/// 確定した編集内容から結果 PDF を生成する。
/// ページの選択・並び替え・N-up 配置は元ページをそのまま取り込むかフォームとして埋め込んで実現するため、
/// 画質は保たれる。
/// </summary>
public static class PdfComposer
{
    /// <param name="resolveJobPdf">
    /// 複数ジョブを合成する時、<paramref name="sourcePdfPath"/> 以外の元 PDF のパスを IPP の
    /// job-id (<see cref="PageRef.Job"/>) から解決する。null を返したジョブは解決できないものとして扱う。
    /// </param>
    /// <exception cref="InvalidOperationException"/>
    public static int Compose(
        string sourcePdfPath, EditList edits, Stream output, string? title = null,
        Func<string, string?>? resolveJobPdf = null)
    {
        // Bypass outputs the first job's pages unchanged and ignores page selection, memos,
        // stationery and every output effect.
        if (edits.Nup.Bypass)
            return ComposeBypass(sourcePdfPath, output, title);
        var fx = edits.Effects ?? OutputEffects.None;
        var now = DateTime.Now;
        using var sources = new SourceSet(sourcePdfPath, resolveJobPdf, fx.HideImages);
        // The null key maps to the own source path, which always yields a Source, so src is not
        // null.
        var src = sources.Get(null);
        // References into other jobs are checked against those jobs' page counts; a job whose PDF
        // cannot be resolved reports null.
        var pages = edits.ResolvePages(src.Document.PageCount, job => sources.Get(job)?.Document.PageCount);
        if (pages.Count == 0)
            throw new InvalidOperationException("出力するページがありません。");
        using var result = new PdfDocument();
        result.Info.Title = title ?? src.Document.Info.Title;
        result.Info.Creator = "WelderixPrinter";
        if (!edits.Nup.IsEnabled)
        {
            // メモ・便箋がなければ元ページをそのまま取り込み、あれば元ページをフォームとして描いた上に重ねる。
            for (var i = 0; i < pages.Count; i++)
            {
                var p = pages[i];
                var s = sources.Get(p.Job);
                var memos = MemosOn(edits, i);
                // Plain import keeps the original page objects; the form path is taken only when
                // something must be drawn on top.
                if (memos.Length == 0 && fx.Stationery is null)
                {
                    result.AddPage(s.Document.Pages[p.Page]);
                    continue;
                }
                // The new page takes the displayed size, so a 595 x 842 page with /Rotate 90
                // becomes an upright 842 x 595 page with the form drawn turned into it.
                var (pw, ph) = PageSize(s.Document.Pages[p.Page]);
                var copy = result.AddPage();
                copy.Width = XUnitPt.FromPoint(pw);
                copy.Height = XUnitPt.FromPoint(ph);
                using var gx = XGraphics.FromPdfPage(copy);
                DrawUpright(gx, s, p.Page, 0, 0, pw, ph);
                // Stationery receives the output page index, the total page count and the one
                // shared timestamp, so every page shows the same time.
                if (fx.Stationery is { } st)
                    StationeryPainter.Draw(gx, pw, ph, st, i, pages.Count, now);
                AnnotationPainter.Draw(gx, pw, ph, memos);
            }
        }
        else
            ComposeNup(sources, pages, edits, result, now);
        // Effects run after every page exists, so they cover both imported pages and pages redrawn
        // from forms.
        foreach (PdfPage p in result.Pages)
            OutputEffectsPainter.Apply(p, fx.Grayscale, fx.LightenAmount);
        var count = result.PageCount;
        result.Save(output);
        return count;
    }

    /// <summary>
    /// 指定されたページのみを元 PDF から新しい PDF として抽出する。
    /// 指定された indices はソース文書中の個別ページ番号 (0始まり)。
    /// </summary>
    public static byte[] ExtractPages(byte[] pdf, IReadOnlyList<int> indices)
    {
        using var src = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        using var result = new PdfDocument();
        result.Info.Title = src.Info.Title;
        result.Info.Creator = "WelderixPrinter";
        // Output order follows indices, so the list both selects and reorders pages.
        foreach (var i in indices)
            result.AddPage(src.Pages[i]);
        using var outStream = new MemoryStream();
        result.Save(outStream);
        return outStream.ToArray();
    }

    /// <param name="resolveJobPdf">
    /// 複数ジョブを合成する時、<paramref name="sourcePdfPath"/> 以外の元 PDF のパスを IPP の
    /// job-id (<see cref="PageRef.Job"/>) から解決する。null を返したジョブは解決できないものとして扱う。
    /// </param>
    /// <exception cref="ArgumentException"/>
    public static int ComposeToFile(
        string sourcePdfPath, EditList edits, string outputPath, string? title = null,
        Func<string, string?>? resolveJobPdf = null)
    {
        // Both paths are normalised with GetFullPath and compared ignoring case, so relative or
        // differently cased spellings of the source are also rejected.
        if (Path.GetFullPath(sourcePdfPath).Equals(Path.GetFullPath(outputPath),
            StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("元の PDF には上書きできません。", nameof(outputPath));
        // The result is written to a sibling .tmp file and moved over the target only after
        // Compose returns and the stream is closed, so an existing output is replaced only by a
        // complete file.
        var tmp = outputPath + ".tmp";
        int count;
        using (var fs = File.Create(tmp))
            count = Compose(sourcePdfPath, edits, fs, title, resolveJobPdf);
        File.Move(tmp, outputPath, overwrite: true);
        return count;
    }

    /// <summary>
    /// 指定した出力ページ (用紙) に付けられたメモを返す。なければ空配列。
    /// </summary>
    private static Annotation[] MemosOn(EditList edits, int sheet) =>
        edits.Annotations?.Where(a => a.Sheet == sheet).ToArray() ?? [];

    /// <summary>
    /// 綴じ込みなし (バイパス) 指定の時、元 PDF の全ページを編集せずそのまま出力する。
    /// </summary>
    private static int ComposeBypass(string sourcePdfPath, Stream output, string? title)
    {
        // Every source page is copied in order; an empty source raises the same error as Compose.
        using var src = PdfReader.Open(sourcePdfPath, PdfDocumentOpenMode.Import);
        if (src.PageCount == 0)
            throw new InvalidOperationException("出力するページがありません。");
        using var result = new PdfDocument();
        result.Info.Title = title ?? src.Info.Title;
        result.Info.Creator = "WelderixPrinter";
        foreach (PdfPage p in src.Pages)
            result.AddPage(p);
        var count = result.PageCount;
        result.Save(output);
        return count;
    }

    /// <summary>
    /// 複数ページを 1 枚の用紙に割り付けて出力する。
    /// 裏面の綴じ辺が表面と異なる場合は裏面用の配置を別に求め、用紙ごとに交互に使う。
    /// </summary>
    private static void ComposeNup(
        SourceSet sources, IReadOnlyList<PageRef> pages, EditList edits, PdfDocument result, DateTime now)
    {
        var nup = edits.Nup;
        // The sheet layout comes from the first output page's displayed size and is reused for all
        // sheets whatever the size of later pages.
        var (w, h) = PageSize(sources.Get(pages[0].Job).Document.Pages[pages[0].Page]);
        // The layout is computed for CellsPerSheet slots instead of the requested page count, so
        // every cell of the sheet gets a rectangle.
        var front = NupLayout.Compute(nup with { PagesPerSheet = nup.CellsPerSheet }, w, h);
        // A separate back layout is computed only when the second side's binding edge differs;
        // otherwise front and back are the same layout.
        var back = nup.BindingOn(1) == nup.Binding
            ? front
            : NupLayout.Compute(nup with { PagesPerSheet = nup.CellsPerSheet, Binding = nup.BindingOn(1) }, w, h);
        var border = new XPen(XColor.FromArgb(160, 160, 160), 0.5);
        var stationery = edits.Effects?.Stationery;
        // Each sheet is an array of cell slots holding an index into pages, or null for an empty
        // cell.
        var sheets = Imposition.Sheets(pages.Count, nup);
        foreach (var sheet in sheets)
        {
            // Alternates by how many sheets already exist: with 0 the first sheet uses front, with
            // 1 the second uses back, then front again.
            var layout = result.PageCount % 2 == 0 ? front : back;
            var page = result.AddPage();
            page.Width = XUnitPt.FromPoint(layout.SheetWidth);
            page.Height = XUnitPt.FromPoint(layout.SheetHeight);
            using var gx = XGraphics.FromPdfPage(page);
            for (var c = 0; c < sheet.Length; c++)
            {
                if (sheet[c] is not { } index)
                    continue;
                var p = pages[index];
                var s = sources.Get(p.Job);
                var (pw, ph) = PageSize(s.Document.Pages[p.Page]);
                // Each page is fitted into its cell with its own displayed size, so mixed page
                // sizes on one sheet are placed one by one.
                var cell = NupLayout.Fit(layout.Cells[c], pw, ph);
                DrawUpright(gx, s, p.Page, cell.X, cell.Y, cell.Width, cell.Height);
                if (nup.DrawBorders)
                    gx.DrawRectangle(border, cell.X, cell.Y, cell.Width, cell.Height);
            }
            // result.PageCount - 1 is the index of the sheet just added, the same number memos are
            // keyed on; stationery and then memos are drawn after the cells, so they lie on top of
            // them.
            if (stationery is not null)
                StationeryPainter.Draw(gx, layout.SheetWidth, layout.SheetHeight, stationery,
                    result.PageCount - 1, sheets.Count, now);
            AnnotationPainter.Draw(gx, layout.SheetWidth, layout.SheetHeight, MemosOn(edits, result.PageCount - 1));
        }
    }

    /// <summary>
    /// 回転を考慮した表示上のページサイズ (pt) を返す。
    /// </summary>
    private static (double Width, double Height) PageSize(PdfPage page)
    {
        var w = page.Width.Point;
        var h = page.Height.Point;
        // Any rotation that is not a multiple of 180 swaps width and height; e.g. 595 x 842 with
        // /Rotate 270 gives (842, 595).
        return page.Rotate % 180 == 0 ? (w, h) : (h, w);
    }

    /// <summary>
    /// 元ページをフォームとして、表示上の向きで枠 (x, y, w, h) に描く。
    /// </summary>
    private static void DrawUpright(XGraphics gx, Source s, int page, double x, double y, double w, double h)
    {
        // One form serves every page of a source, so the page index must be set before each draw.
        // E.g. a 90-degree page shown as 842 x 595 in a box at y = 0 is drawn as a 595 x 842 box
        // starting at y = 595 - 842 = -247.
        s.Form.PageIndex = page;
        // The form has the page's unrotated size and applies its /Rotate itself, so a page turned by
        // 90 or 270 is drawn into the unrotated box, placed so that the turn lands it on (x, y, w, h).
        if (s.Document.Pages[page].Rotate % 180 == 0)
            gx.DrawImage(s.Form, x, y, w, h);
        else
            gx.DrawImage(s.Form, x, y + h - w, h, w);
    }

    /// <summary>
    /// 出力の各ページが参照する元 PDF 文書を、ジョブごとに 1 回だけ開いて共有する。
    /// </summary>
    private sealed class SourceSet(string ownPath, Func<string, string?>? resolveJobPdf, bool hideImages) : IDisposable
    {
        /// <summary>
        /// Keyed by job id, with the empty string standing for the own source; a job that could not
        /// be resolved is cached as null.
        /// </summary>
        private readonly Dictionary<string, Source?> _opened = [];

        public Source? Get(string? job)
        {
            var key = job ?? "";
            if (_opened.TryGetValue(key, out var s))
                return s;
            // A null job maps to the own path; other jobs go through the resolver, and with no
            // resolver they resolve to null.
            var path = job is null ? ownPath : resolveJobPdf?.Invoke(job);
            s = path is null ? null : new Source(path, hideImages);
            _opened[key] = s; // 解決できなければ null で覚える (ジョブごとに再試行しない)
            return s;
        }

        public void Dispose()
        {
            // Only sources that were opened are disposed; null entries are skipped.
            foreach (var s in _opened.Values)
                s?.Dispose();
        }
    }

    /// <summary>
    /// Holds one opened source PDF: Document serves page counts, sizes and plain import, while Form
    /// is the drawing view used when pages are redrawn.
    /// </summary>
    private sealed class Source : IDisposable
    {
        private readonly string _path;
        private readonly byte[]? _bytes; // 「画像を隠す」の差し替え後の内容。なければ null
        private XPdfForm? _form;

        public Source(string path, bool hideImages)
        {
            _path = path;
            // With images hidden, the file is read once into altered bytes, and both Document and
            // Form are built from those bytes so imported and redrawn pages show the same content.
            _bytes = hideImages ? OutputEffectsPainter.HideImages(path) : null;
            Document = _bytes is null
                ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
                : PdfReader.Open(new MemoryStream(_bytes), PdfDocumentOpenMode.Import);
        }

        public PdfDocument Document { get; }
        /// <summary>
        /// The form is created lazily on first use, so a source whose pages are only imported never
        /// opens it.
        /// </summary>
        public XPdfForm Form => _form ??= _bytes is null ? XPdfForm.FromFile(_path) : XPdfForm.FromStream(new MemoryStream(_bytes));

        public void Dispose()
        {
            // The form is disposed if it was created, then the document.
            _form?.Dispose();
            Document.Dispose();
        }
    }
}
