/*
 * Holds one rendered page's pixel buffer and packs it into a 24-bit DIB, a 40-byte header directly
 * followed by padded rows, with no file header or colour table.
 */
using System.Buffers.Binary;

namespace VPrinter.Pdf;

/// <summary>描画した PDF ページ 1 枚。平坦な 32bpp BGRx の画素と大きさ。</summary>
public sealed record RenderedPage(int Width, int Height, int Stride, byte[] Pixels)
{
    /// <summary>
    /// 下から上へ並べた 24 ビット BI_RGB の DIB（<c>BITMAPINFOHEADER</c> と画素データ）に変換する。
    /// 各行は 4 バイト境界まで埋め、各画素は元データの先頭 3 バイト（BGR）を取る。
    /// </summary>
    public byte[] ToDib24()
    {
        // Pads each row up to a multiple of 4 bytes: a width of 5 gives 15 bytes, rounded up to
        // 16.
        int rowBytes = (Width * 3 + 3) & ~3;
        const int headerSize = 40;
        var dib = new byte[headerSize + rowBytes * Height];
        var span = dib.AsSpan();

        // BITMAPINFOHEADER
        BinaryPrimitives.WriteInt32LittleEndian(span, headerSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], Width);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], Height);
        BinaryPrimitives.WriteInt16LittleEndian(span[12..], 1);   // biPlanes
        BinaryPrimitives.WriteInt16LittleEndian(span[14..], 24);  // biBitCount
        // biCompression (16..20) is BI_RGB (0), which the zero-initialised bytes already hold.
        BinaryPrimitives.WriteInt32LittleEndian(span[20..], rowBytes * Height);
        // Horizontal and vertical resolution are written as the same pixels-per-metre value.
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], 11811); // ≈300 DPI
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], 11811);

        for (int y = 0; y < Height; y++)
        {
            // Source rows advance by Stride, not Width*4, so any padding at the end of a source
            // row is skipped.
            int srcRow = y * Stride;
            int dstRow = headerSize + (Height - 1 - y) * rowBytes;  // bottom-up
            for (int x = 0; x < Width; x++)
            {
                // Only bytes 0 to 2 of each source pixel are copied; the fourth byte is dropped.
                dib[dstRow + x * 3 + 0] = Pixels[srcRow + x * 4 + 0];
                dib[dstRow + x * 3 + 1] = Pixels[srcRow + x * 4 + 1];
                dib[dstRow + x * 3 + 2] = Pixels[srcRow + x * 4 + 2];
            }
        }
        return dib;
    }
}
