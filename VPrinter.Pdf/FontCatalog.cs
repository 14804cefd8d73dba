/*
 * Builds a process-wide catalog of installed TrueType and OpenType fonts and picks the face that
 * best fits a family, weight and style. The first access to Families, Contains or Find runs Scan
 * through the Lazy. Scan walks the user and system font folders recursively and parses each .ttf,
 * .ttc and .otf file with ReadFile and ReadFace. Each face is filed under every family name it
 * carries, matched case-insensitively, while only one canonical name per face goes into the sorted
 * Families list. Unreadable folders and files are skipped rather than failing the scan.
 */
using System.Buffers.Binary;
using System.Text;

namespace VPrinter.Pdf;

public static class FontCatalog
{
    public static IReadOnlyList<string> Families => Data.Value.Families;

    public static bool Contains(string family) => Data.Value.Faces.ContainsKey(family);

    /// Best face of the family for the requested weight/style; null for an unknown family.
    internal static FontFace? Find(string family, bool bold, bool italic)
    {
        // A family that maps to an empty list also yields null.
        if (!Data.Value.Faces.TryGetValue(family, out var faces) || faces.Count == 0) return null;
        // Ranking puts a matching italic flag first, then the weight nearest the target, then the
        // lighter face on a tie. For a bold request (700) among 400 upright and 900 upright faces,
        // 900 wins (distance 200 vs 300). For target 400 with 300 and 500, both are 100 away, so
        // 300 wins.
        var weight = bold ? 700 : 400;
        return faces
            .OrderBy(f => f.Italic == italic ? 0 : 1)
            .ThenBy(f => Math.Abs(f.Weight - weight))
            .ThenBy(f => f.Weight > weight ? 1 : 0)
            .First();
    }

    private static IEnumerable<string?> Directories()
    {
        // This can be an empty string on some platforms, and Scan skips it.
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(local))
            yield return Path.Combine(local, "Microsoft", "Windows", "Fonts");
        if (!OperatingSystem.IsWindows())
        {
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
        }
    }

    private static Catalog Scan()
    {
        var faces = new Dictionary<string, List<FontFace>>(StringComparer.OrdinalIgnoreCase);
        // Being a set, it collapses faces that share a canonical name into one entry.
        var families = new SortedSet<string>(StringComparer.CurrentCulture);
        foreach (var dir in Directories())
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            string[] files;
            try
            {
                // ToArray forces the recursive walk inside the try, so an IO or access error drops
                // only this directory.
                files = Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var path in files)
                foreach (var (face, names, canonical) in ReadFile(path))
                {
                    foreach (var name in names)
                    {
                        if (!faces.TryGetValue(name, out var list))
                            faces[name] = list = new List<FontFace>();
                        list.Add(face);
                    }
                    // Only the canonical name is listed, so Contains can accept names that
                    // Families does not show.
                    families.Add(canonical);
                }
        }
        return new Catalog(faces, families.ToArray());
    }

    private static List<(FontFace Face, HashSet<string> Names, string Canonical)> ReadFile(string path)
    {
        var found = new List<(FontFace, HashSet<string>, string)>();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var head = ReadAt(fs, 0, 12);
            if (head.Length < 12) return found;
            var offsets = new List<long>();
            // A collection header holds the tag, then a version, then the face count at byte 8,
            // followed by one 4-byte offset per face.
            if (head.AsSpan(0, 4).SequenceEqual("ttcf"u8))
            {
                var count = (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(8));
                // A count above int.MaxValue becomes negative after the cast, so the size is
                // negative and ReadAt returns an empty array with no faces.
                var offs = ReadAt(fs, 12, 4 * Math.Min(count, 64));    // cap against junk
                for (var i = 0; i + 4 <= offs.Length; i += 4)
                    offsets.Add(BinaryPrimitives.ReadUInt32BigEndian(offs.AsSpan(i)));
            }
            else offsets.Add(0);
            // The index is the face's position in the collection, or 0 for a single font.
            for (var index = 0; index < offsets.Count; index++)
                if (ReadFace(fs, offsets[index], path, index) is { } entry)
                    found.Add(entry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or IndexOutOfRangeException) { }
        return found;
    }

    /// One face's directory plus its `OS/2` and `name` tables — the only parsing the catalog needs.
    private static (FontFace, HashSet<string>, string)? ReadFace(FileStream fs, long offset, string path, int index)
    {
        var head = ReadAt(fs, offset, 12);
        if (head.Length < 12) return null;
        var numTables = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4));
        // Only whole 16-byte records are walked, so a truncated directory yields fewer tables.
        var dir = ReadAt(fs, offset + 12, 16 * numTables);
        var tables = new Dictionary<string, (long, int)>();
        for (var i = 0; i + 16 <= dir.Length; i += 16)
        {
            var tag = Encoding.ASCII.GetString(dir, i, 4);
            // Each record stores the offset at byte 8 and the length at byte 12, both from the
            // start of the file; a repeated tag keeps the last record.
            tables[tag] = (
                BinaryPrimitives.ReadUInt32BigEndian(dir.AsSpan(i + 8)),
                (int)BinaryPrimitives.ReadUInt32BigEndian(dir.AsSpan(i + 12)));
        }
        // Faces without a glyf table are left out of the catalog.
        if (!tables.ContainsKey("glyf") || !tables.TryGetValue("name", out var nameTable)) return null;

        var weight = 400;
        var italic = false;
        // At least 64 bytes guarantees that usWeightClass (byte 4) and fsSelection (byte 62) lie
        // inside the table; otherwise the defaults of 400 and upright stay.
        if (tables.TryGetValue("OS/2", out var os2) && os2.Item2 >= 64)
        {
            var os = ReadAt(fs, os2.Item1, 64);
            weight = BinaryPrimitives.ReadUInt16BigEndian(os.AsSpan(4));
            italic = (BinaryPrimitives.ReadUInt16BigEndian(os.AsSpan(62)) & 1) != 0;   // fsSelection
        }

        // `name`: Japanese names rank ahead of English ones, typographic family (16) ahead of
        // family (1); the subfamily (2, or typographic 17) names the style.
        var nt = ReadAt(fs, nameTable.Item1, Math.Min(nameTable.Item2, 1 << 20));
        if (nt.Length < 6) return null;
        var count = BinaryPrimitives.ReadUInt16BigEndian(nt.AsSpan(2));
        var stringBase = BinaryPrimitives.ReadUInt16BigEndian(nt.AsSpan(4));
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ranked = new string?[4];                 // ja: typographic, family; en: typographic, family/other
        string? style = null;
        for (var r = 0; r < count; r++)
        {
            // Name records are 12 bytes each, after the 6-byte header; each string offset is
            // relative to stringBase.
            var o = 6 + 12 * r;
            if (o + 12 > nt.Length) break;           // a malformed count can't walk off the table
            var platform = BinaryPrimitives.ReadUInt16BigEndian(nt.AsSpan(o));
            var enc = BinaryPrimitives.ReadUInt16BigEndian(nt.AsSpan(o + 2));
            var lang = BinaryPrimitives.ReadUInt16BigEndian(nt.AsSpan(o + 4));
            var id = BinaryPrimitives.ReadUInt16BigEndian(nt.AsSpan(o + 6));
            var len = BinaryPrimitives.ReadUInt16BigEndian(nt.AsSpan(o + 8));
            var str = stringBase + BinaryPrimitives.ReadUInt16BigEndian(nt.AsSpan(o + 10));
            if (id is not (1 or 2 or 16 or 17) || str + len > nt.Length) continue;
            string name;
            if (platform == 0 || platform == 3) name = Encoding.BigEndianUnicode.GetString(nt, str, len);
            else if (platform == 1 && enc == 0) name = Encoding.Latin1.GetString(nt, str, len);
            else continue;
            name = name.Trim('\0', ' ');
            if (name.Length == 0) continue;
            // A typographic subfamily (17) always replaces the style; a plain subfamily (2) only
            // fills an empty one.
            if (id is 2 or 17) { if (id == 17 || style is null) style = name; continue; }
            names.Add(name);
            var japanese = platform == 3 && lang == 0x0411;
            // Windows Japanese id 16 goes to slot 0 and id 1 to slot 1; Windows US English id 16
            // goes to slot 2. Every other family name falls to slot 3, and each slot keeps the
            // first name seen.
            var k = (japanese ? 0 : 2) + (id == 16 ? 0 : 1);
            if (platform == 3 && (japanese || lang == 0x0409)) ranked[k] ??= name;
            else ranked[3] ??= name;
        }
        var canonical = ranked.FirstOrDefault(s => s is not null);
        // A rejected face also drops all of its other names.
        if (canonical is null || canonical.StartsWith('@')) return null;   // no name / vertical face
        return (new FontFace(path, index, weight, italic, style ?? ""), names, canonical);
    }

    private static byte[] ReadAt(FileStream fs, long offset, int count)
    {
        // An empty array stands for nothing readable, and callers check the length before parsing.
        if (count <= 0 || offset < 0 || offset >= fs.Length) return [];
        // The count is clipped to the bytes remaining, so the result may be shorter than
        // requested.
        count = (int)Math.Min(count, fs.Length - offset);
        var buf = new byte[count];
        fs.Position = offset;
        fs.ReadExactly(buf);
        return buf;
    }

    /// <summary>
    /// The default Lazy mode is thread-safe, so the scan runs once even under concurrent first use.
    /// </summary>
    private static readonly Lazy<Catalog> Data = new(Scan);

    private sealed record Catalog(Dictionary<string, List<FontFace>> Faces, IReadOnlyList<string> Families);
}
