/*
 * Wraps the PDFium library to open a PDF from a file path or a byte array, render whole pages or
 * page regions to BGRA pixel buffers, extract the text inside a rectangle, and draw a page onto a
 * Windows device context. The constructor reads every page's size once and caches it, so page
 * counts and scale calculations need no native calls. A single static lock serializes all PDFium
 * calls across every instance, and the library is initialized lazily inside that lock. When a
 * document is opened from bytes, the array stays pinned until Dispose closes the document and
 * releases it.
 */
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using PDFiumCore;

namespace VPrinter.Pdf;

/// <summary>
/// PDFium の薄いラッパー。
/// 全操作を <see cref="Gate"/> で排他する（PDFium はスレッド安全でないため）。
/// </summary>
public sealed class PdfRenderer : IDisposable
{
    /// <summary>
    /// Static rather than per instance, so two renderers on different documents still never call
    /// into PDFium at the same time.
    /// </summary>
    private static readonly Lock Gate = new();
    /// <summary>
    /// Read and written only while Gate is held, from Open.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Set to null by Dispose; the page methods then throw ObjectDisposedException.
    /// </summary>
    private FpdfDocumentT? _doc;
    /// <summary>
    /// Left as default (not allocated) for path-opened documents; for memory documents it keeps the
    /// byte array fixed, because PDFium reads from that memory while the document is open.
    /// </summary>
    private GCHandle _pinned;
    /// <summary>
    /// Page sizes in points, indexed by page number.
    /// </summary>
    private readonly (double Width, double Height)[] _sizes;

    /// <summary>
    /// Only called from Open while Gate is held, so loading each page here to measure it needs no
    /// lock of its own.
    /// </summary>
    private PdfRenderer(FpdfDocumentT doc, GCHandle pinned)
    {
        _doc = doc;
        _pinned = pinned;
        var count = fpdfview.FPDF_GetPageCount(doc);
        _sizes = new (double, double)[count];
        for (var i = 0; i < count; i++)
        {
            var page = fpdfview.FPDF_LoadPage(doc, i);
            try
            {
                _sizes[i] = (fpdfview.FPDF_GetPageWidthF(page), fpdfview.FPDF_GetPageHeightF(page));
            }
            finally
            {
                fpdfview.FPDF_ClosePage(page);
            }
        }
    }

    public int PageCount => _sizes.Length;

    /// <summary>
    /// Has no range check of its own: an index outside 0..PageCount-1 surfaces as the array's
    /// IndexOutOfRangeException.
    /// </summary>
    public (double Width, double Height) PageSize(int index) => _sizes[index];

    public static PdfRenderer Open(string path)
    {
        using (Gate.EnterScope())
        {
            EnsureInitialized();
            var doc = fpdfview.FPDF_LoadDocument(path, null);
            // Both a null wrapper and a wrapper around a null native handle mean the load failed.
            if (doc is null || doc.__Instance == IntPtr.Zero)
            {
                throw new InvalidDataException($"PDF を開けませんでした（PDFium エラー {fpdfview.FPDF_GetLastError()}）: {path}");
            }
            // A default GCHandle reports IsAllocated false, so Dispose has nothing to free.
            return new PdfRenderer(doc, default);
        }
    }

    public static PdfRenderer Open(byte[] pdf)
    {
        using (Gate.EnterScope())
        {
            EnsureInitialized();
            // Pinned before loading so the address handed to PDFium stays valid; on failure it is
            // freed here, and otherwise the new instance owns it.
            var pinned = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            var doc = fpdfview.FPDF_LoadMemDocument(pinned.AddrOfPinnedObject(), pdf.Length, null);
            if (doc is null || doc.__Instance == IntPtr.Zero)
            {
                pinned.Free();
                throw new InvalidDataException($"PDF を開けませんでした（PDFium エラー {fpdfview.FPDF_GetLastError()}）。");
            }
            return new PdfRenderer(doc, pinned);
        }
    }

    /// <summary>
    /// 領域を拡大描画するときのページ全体のピクセル数の上限。
    /// </summary>
    private const int MaxPixelCount = 60_000_000;

    /// <summary>単一ページを最大幅・高さに収まる倍率でビットマップ化する。</summary>
    public RenderedPage Render(int index, int maxWidth, int maxHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, PageCount);

        var (pageWidth, pageHeight) = _sizes[index];
        // Fits the page inside the box while keeping its aspect ratio; for a 612×792pt page and a
        // 1000×1000 box, scale = min(1.634, 1.263) = 1.263, giving 773×1000 pixels.
        var scale = Math.Min(maxWidth / pageWidth, maxHeight / pageHeight);
        // The minimum of 1 keeps a zero or tiny box from producing a zero-sized bitmap.
        var width = Math.Max(1, (int)Math.Round(pageWidth * scale));
        var height = Math.Max(1, (int)Math.Round(pageHeight * scale));

        using (Gate.EnterScope())
        {
            var page = fpdfview.FPDF_LoadPage(_doc ?? throw new ObjectDisposedException(nameof(PdfRenderer)), index);
            if (page is null || page.__Instance == IntPtr.Zero)
            {
                throw new InvalidDataException($"ページ {index + 1} を読み込めませんでした。");
            }
            // FPDFBitmap_BGRA
            var bitmap = fpdfview.FPDFBitmapCreateEx(width, height, 4, IntPtr.Zero, 0);
            try
            {
                // Rendering draws over what is already in the bitmap, so it is filled with opaque
                // white first to give the page a background.
                fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                // FPDF_ANNOT
                fpdfview.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, 0x01);
                // Rows can be padded beyond width × 4 bytes, so the copy covers stride × height
                // and the result carries the stride.
                var stride = fpdfview.FPDFBitmapGetStride(bitmap);
                var pixels = new byte[stride * height];
                // Copied into managed memory because the native buffer is gone once the bitmap is
                // destroyed in finally.
                Marshal.Copy(fpdfview.FPDFBitmapGetBuffer(bitmap), pixels, 0, pixels.Length);
                return new RenderedPage(width, height, stride, pixels);
            }
            finally
            {
                fpdfview.FPDFBitmapDestroy(bitmap);
                fpdfview.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>指定矩形内の文字テキストを抽出する。</summary>
    public string GetText(int index, double left, double top, double right, double bottom)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, PageCount);

        var (pageWidth, pageHeight) = _sizes[index];
        using (Gate.EnterScope())
        {
            var doc = _doc ?? throw new ObjectDisposedException(nameof(PdfRenderer));
            var page = fpdfview.FPDF_LoadPage(doc, index);
            if (page is null || page.__Instance == IntPtr.Zero)
            {
                throw new InvalidDataException($"ページ {index + 1} を読み込めませんでした。");
            }
            // The text page depends on the loaded page, so finally closes it before the page.
            var text = fpdf_text.FPDFTextLoadPage(page);
            try
            {
                if (text is null || text.__Instance == IntPtr.Zero)
                {
                    // A page whose text layer cannot be loaded yields an empty string rather than
                    // an error.
                    return "";
                }
                // 左上原点の矩形を PDF のページ座標（左下原点）へ変換して問い合わせる。
                // デバイス空間は 10 倍にして丸めの誤差を吸収する。
                var deviceWidth = (int)Math.Ceiling(pageWidth * DevicePerPoint);
                var deviceHeight = (int)Math.Ceiling(pageHeight * DevicePerPoint);
                // Each corner is mapped separately; because page space has a bottom-left origin,
                // on an unrotated 792pt page a top of 100 and a bottom of 200 come out near 692
                // and 592, so the min/max below reorder them.
                var a = ToDevice(left, top, page, deviceWidth, deviceHeight);
                var b = ToDevice(right, bottom, page, deviceWidth, deviceHeight);
                var devLeft = Math.Min(a.X, b.X);
                var devRight = Math.Max(a.X, b.X);
                var devTop = Math.Max(a.Y, b.Y);
                var devBottom = Math.Min(a.Y, b.Y);

                ushort none = 0;
                var length = fpdf_text.FPDFTextGetBoundedText(text, devLeft, devTop, devRight, devBottom, ref none, 0); // capacity 0 で文字数だけ取る
                if (length <= 0)
                {
                    return "";
                }
                var buffer = new ushort[length + 1]; // 終端 NUL 込み
                // The returned count may include the terminating NUL, which TrimEnd removes below.
                length = fpdf_text.FPDFTextGetBoundedText(text, devLeft, devTop, devRight, devBottom, ref buffer[0], buffer.Length);
                // Math.Max guards against a negative count.
                var characters = new char[Math.Max(0, length)];
                for (var i = 0; i < characters.Length; i++)
                {
                    // UTF-16 code units are copied one to one, so surrogate pairs stay intact.
                    characters[i] = (char)buffer[i];
                }
                // CRLF is replaced before lone CR; the other order would turn each CRLF into two
                // newlines.
                return new string(characters).TrimEnd('\0').Replace("\r\n", "\n").Replace('\r', '\n');
            }
            finally
            {
                if (text is not null && text.__Instance != IntPtr.Zero)
                {
                    fpdf_text.FPDFTextClosePage(text);
                }
                fpdfview.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>矩形領域だけをビットマップ化する。</summary>
    public RenderedPage RenderRegion(int index, double left, double top, double right, double bottom, int maxWidth, int maxHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, PageCount);

        var (pageWidth, pageHeight) = _sizes[index];
        // An inverted rectangle leaves a negative difference below, which Math.Max turns into a
        // 1pt minimum that also prevents division by zero.
        left = Math.Clamp(left, 0, pageWidth);
        right = Math.Clamp(right, 0, pageWidth);
        top = Math.Clamp(top, 0, pageHeight);
        bottom = Math.Clamp(bottom, 0, pageHeight);
        var regionWidth = Math.Max(1, right - left);
        var regionHeight = Math.Max(1, bottom - top);

        // 領域が最大幅・高さに収まる倍率でページ全体を描くが、
        // ページ全体のピクセル数は上限で抑える。
        var scale = Math.Min(maxWidth / regionWidth, maxHeight / regionHeight);
        // For a 612×792pt page the cap is sqrt(60,000,000 / 484,704) ≈ 11.13, so a 50×50pt region
        // in a 1000×1000 box is drawn at 11.13 instead of 20, giving a full page of about
        // 6809×8812 pixels.
        scale = Math.Min(scale, Math.Sqrt(MaxPixelCount / (pageWidth * pageHeight)));
        // Render takes Gate itself; this method holds no lock. Render refits the page to these
        // sizes, so the full page comes out at about this scale.
        var full = Render(index, (int)Math.Round(pageWidth * scale), (int)Math.Round(pageHeight * scale));

        // Horizontal and vertical factors are taken from the actual bitmap separately, since
        // rounding makes them differ slightly.
        var toPixel = full.Width / pageWidth;
        var x0 = Math.Clamp((int)Math.Round(left * toPixel), 0, full.Width - 1);
        var y0 = Math.Clamp((int)Math.Round(top * (full.Height / pageHeight)), 0, full.Height - 1);
        // Width and height are clamped to what remains after x0 and y0, so the row copy never
        // reads past the source bitmap.
        var width = Math.Clamp((int)Math.Round(regionWidth * toPixel), 1, full.Width - x0);
        var height = Math.Clamp((int)Math.Round(regionHeight * (full.Height / pageHeight)), 1, full.Height - y0);

        // The output rows are tightly packed, unlike the source rows, which may be padded.
        var stride = width * 4;
        var pixels = new byte[stride * height];
        for (var y = 0; y < height; y++)
        {
            Buffer.BlockCopy(full.Pixels, (y0 + y) * full.Stride + x0 * 4, pixels, y * stride, stride);
        }
        return new RenderedPage(width, height, stride, pixels);
    }

    /// <summary>指定ページを Win32 デバイスコンテキストへ描画する。</summary>
    [SupportedOSPlatform("windows")]
    public void RenderToDevice(int index, nint hdc, int x, int y, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, PageCount);

        using (Gate.EnterScope())
        {
            var page = fpdfview.FPDF_LoadPage(_doc ?? throw new ObjectDisposedException(nameof(PdfRenderer)), index);
            if (page is null || page.__Instance == IntPtr.Zero)
            {
                throw new InvalidDataException($"ページ {index + 1} を読み込めませんでした。");
            }
            try
            {
                // FPDF_ANNOT | FPDF_PRINTING
                NativeMethods.FPDF_RenderPage(
                    hdc, page.__Instance, x, y, width, height, 0,
                    0x01 | 0x800);
            }
            finally
            {
                fpdfview.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Must be called with Gate held; the flag makes the init call happen once per process.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }
        fpdfview.FPDF_InitLibrary();
        _initialized = true;
    }

    /// <summary>
    /// A second call does nothing: _doc is null and the freed handle reports IsAllocated false. The
    /// document is closed before the memory is released, since PDFium may read it until then.
    /// </summary>
    public void Dispose()
    {
        using (Gate.EnterScope())
        {
            if (_doc is not null)
            {
                fpdfview.FPDF_CloseDocument(_doc);
                _doc = null;
            }
            if (_pinned.IsAllocated)
            {
                _pinned.Free();
            }
        }
    }

    /// <summary>テキスト境界照会に使うデバイス空間の倍率（1pt あたり 10 単位）。</summary>
    private const double DevicePerPoint = 10.0;

    /// <summary>点を 10 倍のデバイス座標として PDF のページ座標へ変換する。</summary>
    private static (double X, double Y) ToDevice(double x, double y, FpdfPageT page, int deviceWidth, int deviceHeight)
    {
        // Takes a point in points with a top-left origin, scales it 10× to a device pixel (12.34pt
        // becomes 123), and asks PDFium to map that pixel back to page coordinates for a device
        // rectangle covering the page at 10×.
        double pageX = 0;
        double pageY = 0;
        fpdfview.FPDF_DeviceToPage(
            page, 0, 0, deviceWidth, deviceHeight, 0,
            (int)Math.Round(x * DevicePerPoint), (int)Math.Round(y * DevicePerPoint), ref pageX, ref pageY);
        return (pageX, pageY);
    }

    /// <summary>
    /// Declares FPDF_RenderPage directly against the native pdfium library with the cdecl
    /// convention.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_RenderPage(
            nint dc, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    }
}
