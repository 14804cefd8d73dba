using System.Buffers.Binary;
using System.Globalization;
using PdfSharp.Fonts;

namespace VPrinter.Pdf;

/// <summary>
/// PdfSharp font resolver. The memo family is served from the first Japanese-capable system
/// font found; when that font is a TrueType collection, its first face is rewritten as a
/// standalone font. Any other family is looked up in <see cref="FontCatalog"/>, and a face
/// out of a collection is rewritten the same way.
/// </summary>
internal sealed class MemoFont : IFontResolver, IFontResolverMarker
{
    public const string FamilyName = "VPrinter Memo";

    private const string FaceName = "VPrinterMemo";

    /// <summary>
    /// Set after the first registration attempt, even when another resolver was already installed,
    /// so the check runs only once.
    /// </summary>
    private static bool _registered;

    /// <summary>Face names that carry a catalog face: <c>catalog:{index}|{path}</c>.</summary>
    private const string CatalogPrefix = "catalog:";

    /// <summary>True when this resolver can serve the memo family — i.e. a usable font was
    /// found on this machine.</summary>
    public static bool IsAvailable => Bytes.Value is not null;

    /// <summary>
    /// Installs this resolver as PdfSharp's global one, unless another resolver is already
    /// set. Returns whether this resolver is the one in use.
    /// </summary>
    public static bool EnsureRegistered()
    {
        if (!IsAvailable) return false;
        lock (Gate)
        {
            if (!_registered)
            {
                if (GlobalFontSettings.FontResolver is null)
                    GlobalFontSettings.FontResolver = new MemoFont();
                _registered = true;
            }
        }
        // Checked again each call, so this reports false when a different resolver holds the
        // global setting.
        return GlobalFontSettings.FontResolver is MemoFont;
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // The memo family is an exact, case-sensitive match; any other name goes to the catalog,
        // which is case-insensitive.
        if (familyName == FamilyName) return new FontResolverInfo(FaceName, bold, italic);
        var face = FontCatalog.Find(familyName, bold, italic);
        if (face is null) return null;
        // Bold and italic are simulated only where the chosen face lacks them.
        return new FontResolverInfo($"{CatalogPrefix}{face.Index}|{face.Path}", bold && !face.Bold, italic && !face.Italic);
    }

    public byte[]? GetFont(string faceName)
    {
        if (faceName == FaceName) return Bytes.Value;
        // Names without the catalog prefix are not served by this resolver.
        if (!faceName.StartsWith(CatalogPrefix, StringComparison.Ordinal)) return null;
        // Each face is loaded once and served from memory after that.
        lock (Loaded)
        {
            if (Loaded.TryGetValue(faceName, out var cached)) return cached;
            var payload = faceName[CatalogPrefix.Length..];
            // The index comes before the first '|'; the path is everything after it, so a '|'
            // inside the path survives.
            var bar = payload.IndexOf('|');
            byte[]? bytes = null;
            try
            {
                var index = int.Parse(payload[..bar], CultureInfo.InvariantCulture);
                var file = File.ReadAllBytes(payload[(bar + 1)..]);
                bytes = IsCollection(file) ? ExtractFont(file, index) : file;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or IndexOutOfRangeException) { }
            // Failures are cached as null, so a broken face is not reread on every request.
            Loaded[faceName] = bytes;   // null remembered too, so a broken face fails once
            return bytes;
        }
    }

    /// <summary>
    /// Candidate faces, best first: Yu Gothic Medium, Meiryo, MS Gothic, Yu Mincho, Segoe UI
    /// and Arial from the Windows fonts folder, then DejaVu Sans and Arial elsewhere.
    /// </summary>
    private static IEnumerable<string> Candidates()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (!string.IsNullOrEmpty(windows))
            foreach (var file in new[] { "YuGothM.ttc", "meiryo.ttc", "msgothic.ttc", "yumin.ttf", "segoeui.ttf", "arial.ttf" })
                yield return Path.Combine(windows, file);
        yield return "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        yield return "/System/Library/Fonts/Supplemental/Arial.ttf";
    }

    private static byte[]? Load()
    {
        foreach (var path in Candidates())
        {
            try
            {
                // Existence is checked first so a missing candidate costs no read and no
                // exception.
                if (!File.Exists(path)) continue;          // nothing big is read for a miss
                var bytes = File.ReadAllBytes(path);
                // Returns the first candidate that loads; a read failure moves on to the next one.
                return IsCollection(bytes) ? ExtractFirstFont(bytes) : bytes;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or IndexOutOfRangeException) { }
        }
        return null;
    }

    /// <summary>
    /// A collection needs more than the 16-byte minimum header beyond the tag, so shorter data is
    /// returned as a plain font.
    /// </summary>
    private static bool IsCollection(ReadOnlySpan<byte> data)
        => data.Length > 16 && data[..4].SequenceEqual("ttcf"u8);

    /// Just the first face of a collection.
    internal static byte[] ExtractFirstFont(byte[] ttc) => ExtractFont(ttc, 0);

    /// <summary>
    /// Rewrites one face of a TrueType collection as a standalone font: the face's header and
    /// table directory, followed by each of its tables in directory order, 4-byte aligned, with
    /// the offsets rewritten and the checksums taken as given.
    /// </summary>
    internal static byte[] ExtractFont(byte[] ttc, int index)
    {
        var span = ttc.AsSpan();
        // Face offsets follow the 12-byte collection header, one 4-byte entry per face.
        var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(span[(12 + 4 * index)..]);
        var numTables = BinaryPrimitives.ReadUInt16BigEndian(span[(offset + 4)..]);
        // The standalone header keeps its 12 bytes, then the 16-byte records; table data starts
        // right after, for example at 12 + 16 * 20 = 332 bytes for 20 tables.
        var dirOffset = 12 + 16 * numTables;
        var tables = new List<(uint Tag, uint Checksum, int Offset, int Length)>();
        var size = dirOffset;
        for (var i = 0; i < numTables; i++)
        {
            var rec = span[(offset + 12 + 16 * i)..];
            var tag = BinaryPrimitives.ReadUInt32BigEndian(rec);
            var checksum = BinaryPrimitives.ReadUInt32BigEndian(rec[4..]);
            var tableOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(rec[8..]);
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(rec[12..]);
            tables.Add((tag, checksum, tableOffset, length));
            // Each table is padded to a multiple of 4, for example a 13-byte table takes 16.
            size += (length + 3) & ~3;
        }
        var output = new byte[size];
        var outSpan = output.AsSpan();
        // The 12-byte face header is copied unchanged, so numTables and the search fields stay
        // valid for the same table count.
        span.Slice(offset, 12).CopyTo(outSpan);
        var pos = dirOffset;
        for (var i = 0; i < tables.Count; i++)
        {
            var (tag, checksum, tableOffset, length) = tables[i];
            var rec = outSpan[(12 + 16 * i)..];
            BinaryPrimitives.WriteUInt32BigEndian(rec, tag);
            BinaryPrimitives.WriteUInt32BigEndian(rec[4..], checksum);
            // Offsets are now relative to the new file, and table data is laid out in directory
            // order.
            BinaryPrimitives.WriteUInt32BigEndian(rec[8..], (uint)pos);
            BinaryPrimitives.WriteUInt32BigEndian(rec[12..], (uint)length);
            span.Slice(tableOffset, length).CopyTo(outSpan[pos..]);
            pos += (length + 3) & ~3;
        }
        return output;
    }

    private static readonly Lazy<byte[]?> Bytes = new(Load);

    private static readonly object Gate = new();

    private static readonly Dictionary<string, byte[]?> Loaded = new();
}
