namespace VPrinter.Core;

// The placement math for N-up and booklet printing, kept pure so it can be tested without
// any PDF library. A "sheet" is a list of cells laid out in reading order (left to right,
// top to bottom); a null cell is a blank. N-up leaves the last sheet short, without padding.
// Booklet pads to a multiple of four and folds, giving a front and a back side per sheet:
// (n-1, 0), then (1, n-2), then (n-3, 2), (3, n-4), ...
public static class Imposition
{
    // pageCount is the number of content pages (before any blank padding).
    public static IReadOnlyList<int?[]> Sheets(int pageCount, NupSettings nup)
    {
        int? At(int i) => i < pageCount ? i : null;
        var sheets = new List<int?[]>();
        if (pageCount <= 0) return sheets;

        if (nup.Booklet)
        {
            // Round up to a multiple of four, since each folded sheet carries four pages. For
            // example, 5 pages give n = 8 and two sheets, with pages 5 to 7 left blank.
            int n = (pageCount + 3) / 4 * 4; // total pages incl. trailing blanks
            int sheetCount = n / 4;
            for (int i = 0; i < sheetCount; i++)
            {
                // Positions at or past pageCount come back null from At, so blanks land only at
                // the back of the booklet.
                sheets.Add([At(n - 1 - 2 * i), At(2 * i)]);         // front: last page | first page
                // Each sheet adds two entries, front then back, so a booklet's list holds twice
                // sheetCount items.
                sheets.Add([At(2 * i + 1), At(n - 2 - 2 * i)]);     // back:  second   | second to last
            }
            return sheets;
        }

        int per = nup.CellsPerSheet;
        for (int i = 0; i < pageCount; i += per)
            sheets.Add([.. Enumerable.Range(i, Math.Min(per, pageCount - i)).Select(k => (int?)k)]);
        return sheets;
    }

    // Which sheet a page position is placed on; -1 if absent.
    public static int SheetOf(IReadOnlyList<int?[]> sheets, int position)
    {
        for (int i = 0; i < sheets.Count; i++)
            if (Array.IndexOf(sheets[i], position) >= 0) return i;
        return -1;
    }
}
