/*
 * Wraps a list of stationery definitions as editable items for a dialog and tracks the selected
 * item. It also supplies the sheet-choice labels and turns the edited items back into definitions
 * on request.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VPrinter.Core;

namespace VPrinter.Viewer;

/// <summary>ダイアログ内だけで編集する。開いた時点の一覧を <see cref="StationeryItem"/> に展開し、
/// <see cref="ToDefinitions"/> で <see cref="StationeryDefinition"/> へ戻す。</summary>
public sealed partial class StationeryDialogViewModel : ObservableObject
{
    public ObservableCollection<StationeryItem> Items { get; }

    [ObservableProperty]
    private StationeryItem? selected;

    public IReadOnlyList<Choice<StationerySheets>> SheetOptions { get; } =
    [
        new(StationerySheets.All, "各シート"),
        new(StationerySheets.First, "最初のシート"),
        new(StationerySheets.Odd, "奇数シート"),
        new(StationerySheets.Even, "偶数シート"),
    ];

    public StationeryDialogViewModel(IEnumerable<StationeryDefinition> list, string? selectedName)
    {
        Items = new(list.Select(d => new StationeryItem(d)));
        // If no item's name matches, the first item is selected instead; Selected stays null only
        // when the list is empty.
        Selected = Items.FirstOrDefault(i => i.Name == selectedName) ?? Items.FirstOrDefault();
    }

    /// <summary>
    /// Builds new definitions from the items' current state, so edits made in the dialog are
    /// returned.
    /// </summary>
    public IReadOnlyList<StationeryDefinition> ToDefinitions() => [.. Items.Select(i => i.ToDefinition())];
}
