/*
 * Unit tests for the core model. They cover page-to-sheet imposition for n-up and booklets, and
 * which built-in stationery carries page numbers. They also check which sheets a stationery
 * definition applies to and how it numbers them, and how an edit list's page references are
 * reduced to pages that exist.
 */
using VPrinter.Core;

namespace VPrinter.Tests;

public class CoreModelTests
{
    [Fact]
    public void NupLeavesTheLastSheetShort()
    {
        var sheets = Imposition.Sheets(5, new NupSettings { PagesPerSheet = 2 });
        Assert.Equal([[0, 1], [2, 3], [4]], sheets.Select(s => s.ToArray()));
        // SheetOf gives the index of the sheet holding a page, or -1 when no sheet holds it.
        Assert.Equal(2, Imposition.SheetOf(sheets, 4));
        Assert.Equal(-1, Imposition.SheetOf(sheets, 5));
    }

    [Fact]
    public void BookletOfFivePagesPadsToEightAndFolds()
    {
        // Five pages are padded to eight cells, two per side. A null in a side marks a blank cell.
        var sheets = Imposition.Sheets(5, new NupSettings { Booklet = true, PagesPerSheet = 4 });
        // Two folded sheets, front and back each: blanks only at the back of the booklet.
        Assert.Equal(
            [[null, 0], [1, null], [null, 2], [3, 4]],
            sheets.Select(s => s.ToArray()));
    }

    [Fact]
    public void HasPageNumberOnlyWhenTheTextHasAPageTag()
    {
        var total = StationeryDefinition.BuiltInOf(StationeryKind.PageNumberOfTotal);
        Assert.True(total.HasPageNumber);
        Assert.False(StationeryDefinition.BuiltInOf(StationeryKind.DateTime).HasPageNumber);
    }

    [Theory]
    [InlineData(StationerySheets.First, new[] { 2 })]
    [InlineData(StationerySheets.Odd, new[] { 2, 4 })]
    [InlineData(StationerySheets.Even, new[] { 3, 5 })]
    [InlineData(StationerySheets.All, new[] { 2, 3, 4, 5 })]
    public void AppliesToCountsFromTheStartSheet(StationerySheets which, int[] expected)
    {
        // With StartSheet 3, First picks index 2, so StartSheet counts from 1 and the sheets from
        // 0. Odd and Even count from that start, so Odd gives 2 and 4.
        var def = new StationeryDefinition { Sheets = which, StartSheet = 3 };
        Assert.Equal(expected, Enumerable.Range(0, 6).Where(def.AppliesTo));
    }

    [Fact]
    public void NumberOfCountsFromTheStartSheet()
    {
        var def = new StationeryDefinition { StartSheet = 3, FirstNumber = 1 };
        // Index 4 is the third sheet from the start at index 2, so with FirstNumber 1 it is
        // numbered 3. A sheet before the start gets 0.
        Assert.Equal(3, def.NumberOf(4));
        Assert.Equal(0, def.NumberOf(1));
    }

    [Fact]
    public void ResolvePagesKeepsOnlyPagesThatExist()
    {
        // An empty page list expands to every page of the current job, in order.
        Assert.Equal([new PageRef(null, 0), new PageRef(null, 1)], new EditList().ResolvePages(2, _ => null));
        // The list drops page 2 of a two-page job, job 7's page 3 of three, and a negative index.
        // A null job id stands for the current job.
        var edits = new EditList { Pages = [new(null, 1), new(null, 2), new("7", 3), new(null, -1)] };
        Assert.Equal([new PageRef(null, 1)], edits.ResolvePages(2, job => job == "7" ? 3 : null));
    }
}
