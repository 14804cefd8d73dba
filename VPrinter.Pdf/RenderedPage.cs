using System.Buffers.Binary;

namespace VPrinter.Pdf;

/// <summary>一枚渲染完成的 PDF 页:平坦的 32bpp BGRx 像素 + 尺寸。</summary>
public sealed record RenderedPage(int Width, int Height, int Stride, byte[] Pixels)
{
    /// <summary>
    /// 转成自底向上的 24-bit BI_RGB DIB(<c>BITMAPINFOHEADER</c> + 像素数据);
    /// 每行按 4 字节对齐补齐,每个像素取源数据的前三个字节(BGR)。
    /// </summary>
    public byte[] ToDib24()
    {
        // Rows pad to a multiple of 4 bytes: Width 5 gives 15 bytes, padded to 16. The padding
        // bytes stay zero from allocation.
        int rowBytes = (Width * 3 + 3) & ~3;
        const int headerSize = 40;
        var dib = new byte[headerSize + rowBytes * Height];
        var span = dib.AsSpan();

        // BITMAPINFOHEADER
        BinaryPrimitives.WriteInt32LittleEndian(span, headerSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], Width);
        // A positive height marks the DIB as bottom-up, which matches the reversed row order
        // below.
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], Height);
        BinaryPrimitives.WriteInt16LittleEndian(span[12..], 1);   // biPlanes
        BinaryPrimitives.WriteInt16LittleEndian(span[14..], 24);  // biBitCount
        // biCompression(16..20)= BI_RGB(0),与现有零初始化字节一致
        BinaryPrimitives.WriteInt32LittleEndian(span[20..], rowBytes * Height);
        // Resolution is in pixels per metre, so 300 / 0.0254 ≈ 11811.
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], 11811); // ≈300 DPI
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], 11811);

        for (int y = 0; y < Height; y++)
        {
            int srcRow = y * Stride;
            int dstRow = headerSize + (Height - 1 - y) * rowBytes;  // 自底向上
            for (int x = 0; x < Width; x++)
            {
                dib[dstRow + x * 3 + 0] = Pixels[srcRow + x * 4 + 0];
                dib[dstRow + x * 3 + 1] = Pixels[srcRow + x * 4 + 1];
                dib[dstRow + x * 3 + 2] = Pixels[srcRow + x * 4 + 2];
            }
        }
        return dib;
    }
}
