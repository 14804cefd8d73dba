/*
 * Drives the Windows spooler and GDI for printing: it lists local and connected queues, finds the
 * default one, shows the driver's settings dialog and prints a PdfRenderer's pages to a printer
 * device context. Driver settings travel as a raw DEVMODE byte array. Print writes orientation and
 * duplex into that array at fixed offsets before it creates the DC. WithPrinter opens a printer
 * handle around each DocumentProperties call and always closes it. Print pairs StartDoc with
 * EndDoc, and on any failure it aborts the document and deletes the DC.
 */
using System.ComponentModel;
using System.Printing;
using System.Runtime.InteropServices;
using VPrinter.Pdf;

namespace VPrinter.Viewer;

/// <summary>Windows のプリンター（一覧、印刷設定、デバイスコンテキストへの印刷）。</summary>
public static partial class PrinterDevice
{
    private const int DM_OUT_BUFFER = 2, DM_IN_PROMPT = 4, DM_IN_BUFFER = 8, IDOK = 1;
    private const int DM_ORIENTATION = 1, DM_DUPLEX = 0x1000, DMORIENT_PORTRAIT = 1, DMORIENT_LANDSCAPE = 2;
    private const int HORZRES = 8, VERTRES = 10;
    // DEVMODEW: dmFields follows the 64-byte device name and four 16-bit fields; dmOrientation
    // follows it at 76 and dmDuplex sits at 94.
    private const int FieldsOffset = 72, OrientationOffset = 76, DuplexOffset = 94;

    /// <summary>インストール済みのプリンター名。</summary>
    public static IReadOnlyList<string> Installed()
    {
        using var server = new LocalPrintServer();
        // Names are the queues' FullName, the same string later passed to OpenPrinterW and
        // CreateDCW.
        return [.. server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
            .Select(q => q.FullName)];
    }

    /// <summary>既定のプリンター名。なければ null。</summary>
    public static string? Default()
    {
        // A PrintQueueException from the lookup is turned into null.
        try
        {
            return LocalPrintServer.GetDefaultPrintQueue().FullName;
        }
        catch (PrintQueueException)
        {
            return null;
        }
    }

    /// <summary>プリンタードライバーの設定画面を開く。OK なら新しい DEVMODE、キャンセルなら null。</summary>
    public static byte[]? EditPreferences(nint owner, string printer, byte[]? devMode) =>
        WithPrinter(printer, handle =>
        {
            // Without saved settings, the dialog starts from the driver's defaults.
            var input = devMode ?? Defaults(handle, printer);
            // Mode 0 makes DocumentPropertiesW return the size the driver needs. Taking the larger
            // of that and the input length lets the output hold both the driver's full DEVMODE and
            // the whole input.
            var output = new byte[Math.Max(input.Length, DocumentPropertiesW(0, handle, printer, null, null, 0))];
            // IN_BUFFER merges the input, IN_PROMPT shows the dialog and OUT_BUFFER writes the
            // result. Any return other than IDOK, cancel included, gives null.
            return DocumentPropertiesW(owner, handle, printer, output, input, DM_IN_BUFFER | DM_OUT_BUFFER | DM_IN_PROMPT) == IDOK
                ? output : null;
        });

    /// <summary>
    /// 各ページを印刷可能域に収まる倍率で <see cref="PdfRenderer.RenderToDevice"/> により印刷する。
    /// <paramref name="duplex"/> は DEVMODE の dmDuplex（1 片面、2 長辺とじ、3 短辺とじ）。
    /// 用紙の向きは最初のシートの形（横長なら横向き）に合わせる。
    /// </summary>
    public static void Print(string printer, byte[]? devMode, short duplex, string title, PdfRenderer pdf)
    {
        // The array is edited in place, so a devMode passed in by the caller comes back holding
        // the orientation and duplex written below.
        var mode = devMode ?? WithPrinter(printer, handle => Defaults(handle, printer));
        var (sheetWidth, sheetHeight) = pdf.PageSize(0);
        // Setting the two dmFields bits tells the driver to read dmOrientation and dmDuplex. All
        // other bits are kept.
        BitConverter.TryWriteBytes(mode.AsSpan(FieldsOffset), BitConverter.ToInt32(mode, FieldsOffset) | DM_ORIENTATION | DM_DUPLEX);
        // Orientation follows page 0 only: an 842x595 first sheet prints landscape even when later
        // sheets are portrait.
        BitConverter.TryWriteBytes(mode.AsSpan(OrientationOffset),
            (short)(sheetWidth > sheetHeight ? DMORIENT_LANDSCAPE : DMORIENT_PORTRAIT));
        BitConverter.TryWriteBytes(mode.AsSpan(DuplexOffset), duplex);
        // A zero DC raises the last Win32 error, which SetLastError preserves for Win32Exception.
        var dc = CreateDCW("WINSPOOL", printer, null, mode);
        if (dc == 0) throw new Win32Exception();
        try
        {
            var info = new DocInfo { Size = Marshal.SizeOf<DocInfo>(), DocName = title };
            if (StartDocW(dc, ref info) <= 0) throw new Win32Exception();
            try
            {
                // HORZRES and VERTRES give the printable area in device pixels, and every page is
                // fitted into that area.
                int width = GetDeviceCaps(dc, HORZRES), height = GetDeviceCaps(dc, VERTRES);
                for (var i = 0; i < pdf.PageCount; i++)
                {
                    var (pw, ph) = pdf.PageSize(i);
                    // Each page gets the largest uniform scale that fits. For example, 595x842 pt
                    // on 4800x6800 px gives min(8.067, 8.076). The page then prints at about
                    // 4800x6792 px, centred 4 px down.
                    var scale = Math.Min(width / pw, height / ph);
                    int w = (int)(pw * scale), h = (int)(ph * scale);
                    if (StartPage(dc) <= 0) throw new Win32Exception();
                    pdf.RenderToDevice(i, dc, (width - w) / 2, (height - h) / 2, w, h);
                    if (EndPage(dc) <= 0) throw new Win32Exception();
                }
                if (EndDoc(dc) <= 0) throw new Win32Exception();
            }
            catch
            {
                // Any failure after StartDoc cancels the spooled document before the error is
                // rethrown. The finally block still deletes the DC.
                AbortDoc(dc);
                throw;
            }
        }
        finally
        {
            DeleteDC(dc);
        }
    }

    private static byte[] Defaults(nint handle, string printer)
    {
        // A first call with no buffers returns the DEVMODE size. A zero size or a failed second
        // call throws.
        var buffer = new byte[DocumentPropertiesW(0, handle, printer, null, null, 0)];
        if (buffer.Length == 0 || DocumentPropertiesW(0, handle, printer, buffer, null, DM_OUT_BUFFER) != IDOK)
            throw new Win32Exception();
        return buffer;
    }

    private static T WithPrinter<T>(string printer, Func<nint, T> use)
    {
        // The handle is closed even when use throws, so no caller ever owns it.
        if (!OpenPrinterW(printer, out var handle, 0)) throw new Win32Exception();
        try
        {
            return use(handle);
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Unicode sequential layout matching DOCINFOW. Size is filled with its marshalled size before
    /// StartDocW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int Size;
        public string DocName;
        public string? Output;
        public string? DataType;
        public int Type;
    }

    [LibraryImport("winspool.drv", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenPrinterW(string name, out nint handle, nint defaults);

    [LibraryImport("winspool.drv")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ClosePrinter(nint handle);

    [LibraryImport("winspool.drv", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int DocumentPropertiesW(nint owner, nint printer, string name,
        [Out] byte[]? output, byte[]? input, int mode);

    [LibraryImport("gdi32.dll", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    private static partial nint CreateDCW(string driver, string device, string? port, byte[] devMode);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteDC(nint dc);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocW(nint dc, ref DocInfo info);

    [LibraryImport("gdi32.dll", SetLastError = true)] private static partial int StartPage(nint dc);
    [LibraryImport("gdi32.dll", SetLastError = true)] private static partial int EndPage(nint dc);
    [LibraryImport("gdi32.dll", SetLastError = true)] private static partial int EndDoc(nint dc);
    [LibraryImport("gdi32.dll")] private static partial int AbortDoc(nint dc);
    [LibraryImport("gdi32.dll")] private static partial int GetDeviceCaps(nint dc, int index);
}
