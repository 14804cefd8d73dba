/*
 * Wraps a rendered page's BGRA pixel buffer, with its stride, in a frozen 96-DPI BitmapSource.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VPrinter.Pdf;

namespace VPrinter.Viewer;

internal static class BitmapConvert
{
    public static BitmapSource ToBitmapSource(this RenderedPage page)
    {
        // フリーズして UI スレッド外からも共有できるようにする
        var bmp = BitmapSource.Create(page.Width, page.Height, 96, 96,
            PixelFormats.Bgra32, palette: null, page.Pixels, page.Stride);
        bmp.Freeze();
        return bmp;
    }
}
