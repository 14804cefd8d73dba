// Stand-in for the PDFiumCore binding (not served by the package registry here): the fpdf_text.h
// functions that VPrinter.Pdf's PdfRenderer calls, each a thin P/Invoke into the native PDFium library.
using System.Runtime.InteropServices;

namespace PDFiumCore;

public static class fpdf_text
{
    public static FpdfTextpageT FPDFTextLoadPage(FpdfPageT page) => new(Native.FPDFText_LoadPage(page.__Instance));

    public static void FPDFTextClosePage(FpdfTextpageT textPage) => Native.FPDFText_ClosePage(textPage.__Instance);

    public static int FPDFTextGetBoundedText(FpdfTextpageT textPage, double left, double top, double right, double bottom,
        ref ushort buffer, int bufferLength) =>
        Native.FPDFText_GetBoundedText(textPage.__Instance, left, top, right, bottom, ref buffer, bufferLength);

    private static class Native
    {
        [DllImport(fpdfview.Library)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(fpdfview.Library)] public static extern void FPDFText_ClosePage(IntPtr textPage);
        [DllImport(fpdfview.Library)]
        public static extern int FPDFText_GetBoundedText(IntPtr textPage, double left, double top, double right, double bottom,
            ref ushort buffer, int bufferLength);
    }
}
