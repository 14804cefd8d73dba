// Stand-in for the PDFiumCore binding (not served by the package registry here): the handle types and
// the fpdfview.h functions that VPrinter.Pdf's PdfRenderer calls, each a thin P/Invoke into the native
// PDFium library shipped by bblanchon.PDFium.Linux / bblanchon.PDFium.Win32.
using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>FPDF_DOCUMENT handle.</summary>
public sealed class FpdfDocumentT(IntPtr instance)
{
    public IntPtr __Instance { get; } = instance;
}

/// <summary>FPDF_PAGE handle.</summary>
public sealed class FpdfPageT(IntPtr instance)
{
    public IntPtr __Instance { get; } = instance;
}

/// <summary>FPDF_BITMAP handle.</summary>
public sealed class FpdfBitmapT(IntPtr instance)
{
    public IntPtr __Instance { get; } = instance;
}

/// <summary>FPDF_TEXTPAGE handle.</summary>
public sealed class FpdfTextpageT(IntPtr instance)
{
    public IntPtr __Instance { get; } = instance;
}

public static class fpdfview
{
    internal const string Library = "pdfium";

    public static void FPDF_InitLibrary() => Native.FPDF_InitLibrary();

    /// <summary>
    /// Here a failed load, and likewise a zero page or bitmap handle, still yields a wrapper whose
    /// __Instance is zero. The PDFiumCore binding instead returns null for a zero handle.
    /// </summary>
    public static FpdfDocumentT FPDF_LoadDocument(string path, string? password) =>
        new(Native.FPDF_LoadDocument(path, password));

    public static FpdfDocumentT FPDF_LoadMemDocument(IntPtr data, int size, string? password) =>
        new(Native.FPDF_LoadMemDocument(data, size, password));

    public static void FPDF_CloseDocument(FpdfDocumentT document) => Native.FPDF_CloseDocument(document.__Instance);

    public static uint FPDF_GetLastError() => (uint)Native.FPDF_GetLastError().Value;

    public static int FPDF_GetPageCount(FpdfDocumentT document) => Native.FPDF_GetPageCount(document.__Instance);

    public static FpdfPageT FPDF_LoadPage(FpdfDocumentT document, int index) =>
        new(Native.FPDF_LoadPage(document.__Instance, index));

    public static void FPDF_ClosePage(FpdfPageT page) => Native.FPDF_ClosePage(page.__Instance);

    public static float FPDF_GetPageWidthF(FpdfPageT page) => Native.FPDF_GetPageWidthF(page.__Instance);

    public static float FPDF_GetPageHeightF(FpdfPageT page) => Native.FPDF_GetPageHeightF(page.__Instance);

    public static FpdfBitmapT FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride) =>
        new(Native.FPDFBitmap_CreateEx(width, height, format, firstScan, stride));

    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color) =>
        Native.FPDFBitmap_FillRect(bitmap.__Instance, left, top, width, height, new CULong(color));

    public static void FPDF_RenderPageBitmap(
        FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags) =>
        Native.FPDF_RenderPageBitmap(bitmap.__Instance, page.__Instance, startX, startY, sizeX, sizeY, rotate, flags);

    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => Native.FPDFBitmap_GetStride(bitmap.__Instance);

    public static IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => Native.FPDFBitmap_GetBuffer(bitmap.__Instance);

    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => Native.FPDFBitmap_Destroy(bitmap.__Instance);

    public static int FPDF_DeviceToPage(FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate,
        int deviceX, int deviceY, ref double pageX, ref double pageY) =>
        Native.FPDF_DeviceToPage(page.__Instance, startX, startY, sizeX, sizeY, rotate, deviceX, deviceY, ref pageX, ref pageY);

    private static class Native
    {
        [DllImport(Library)] public static extern void FPDF_InitLibrary();
        [DllImport(Library, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path, string? password);
        [DllImport(Library, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string? password);
        [DllImport(Library)] public static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport(Library)] public static extern CULong FPDF_GetLastError();
        [DllImport(Library)] public static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport(Library)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport(Library)] public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Library)] public static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Library)] public static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(Library)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport(Library)] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, CULong color);
        [DllImport(Library)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Library)] public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport(Library)] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport(Library)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Library)]
        public static extern int FPDF_DeviceToPage(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate,
            int deviceX, int deviceY, ref double pageX, ref double pageY);
    }
}
