/*
 * Edits a list of stationery definitions through a dialog view model and hands the result back
 * through a caller-supplied callback. The constructor binds the view model and wires two handlers
 * that set and clear the format-focus flag. The new, delete, tag-insert and font commands all act
 * on the view model's selected item. Apply and OK both go through Commit, and OK also closes the
 * dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VPrinter.Pdf;

namespace VPrinter.Viewer;

/// <summary>
/// ステーショナリ編集ダイアログ。
///
/// 既定の挿入位置は「直前に押されていたのがフォーマット欄なら、いまの選択位置」
/// 「そうでなければ末尾」。区別は <see cref="_formatTouched"/> だけで持つ。
/// </summary>
public partial class StationeryWindow : Window
{
    private readonly StationeryDialogViewModel _vm;
    private readonly Action<IReadOnlyList<Core.StationeryDefinition>> _apply;
    /// <summary>
    /// Set when the format box gains keyboard focus or after a tag insertion, and cleared on every
    /// change of Selected.
    /// </summary>
    private bool _formatTouched;

    public StationeryWindow(
        IEnumerable<Core.StationeryDefinition> list,
        string? selectedName,
        Action<IReadOnlyList<Core.StationeryDefinition>> apply)
    {
        InitializeComponent();
        _vm = new StationeryDialogViewModel(list, selectedName);
        _apply = apply;
        DataContext = _vm;

        FormatBox.GotKeyboardFocus += (_, _) => _formatTouched = true;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(StationeryDialogViewModel.Selected)) _formatTouched = false;
        };
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        var name = PromptWindow.Ask(this, "新しいステーショナリ", "名前(_N):", "新しいステーショナリ")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // The comparison uses the trimmed name and is case-sensitive, so names that differ only in
        // case count as distinct.
        if (_vm.Items.Any(i => i.Name == name))
        {
            MessageBox.Show(this, $"「{name}」はもうあります。別の名前にしてください。",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var item = new StationeryItem(new Core.StationeryDefinition
        {
            Name = name,
            Placement = Core.StationeryPlacement.Footer,
            Text = "<Center>"
        });
        _vm.Items.Add(item);
        _vm.Selected = item;
        // Focusing raises GotKeyboardFocus, which sets the flag again after the Selected
        // assignment cleared it. Later tag inserts therefore go to the caret, which is placed at
        // the end here.
        FormatBox.Focus();
        FormatBox.CaretIndex = FormatBox.Text.Length;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var item = _vm.Selected;
        // Items whose CanDelete is false stay in the list.
        if (item is null || !item.CanDelete) return;

        var index = _vm.Items.IndexOf(item);
        _vm.Items.Remove(item);
        // The item that moved into the removed slot is selected, or the new last item if none did.
        // For example, removing index 2 of 3 leaves 2 items and selects index 1.
        _vm.Selected = _vm.Items.Count == 0 ? null : _vm.Items[Math.Min(index, _vm.Items.Count - 1)];
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = InsertButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (label, tag) in StationeryPainter.Tags)
        {
            var mi = new MenuItem { Header = $"{label}  {tag}" };
            // Each lambda captures its own tag, because C# creates a new foreach variable on every
            // iteration.
            mi.Click += (_, _) => InsertTag(tag);
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    private void InsertTag(string tag)
    {
        if (_vm.Selected is null) return;
        if (!_formatTouched)
        {
            // 末尾に足す。
            FormatBox.Select(FormatBox.Text.Length, 0);
        }
        // Any selected range is overwritten. The inserted text ends up selected, so the next step
        // collapses the selection to its end: a 6-character tag inserted at caret 4 leaves the
        // caret at 10.
        FormatBox.SelectedText = tag;
        FormatBox.Select(FormatBox.SelectionStart + FormatBox.SelectionLength, 0);
        FormatBox.Focus();
        // Keeps consecutive inserts following one another instead of jumping back to the end.
        _formatTouched = true;
    }

    private void Font_Click(object sender, RoutedEventArgs e)
    {
        var item = _vm.Selected;
        if (item is null) return;

        // IsWatermark is passed in, but only family, size, bold and italic are read back.
        var dlg = new FontPickerWindow(item.FontFamily, item.FontSize, item.Bold, item.Italic, item.IsWatermark) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        item.FontFamily = dlg.SelectedFamily;
        item.FontSize = dlg.SelectedSize;
        item.Bold = dlg.Bold;
        item.Italic = dlg.Italic;
    }

    private void Apply_Click(object sender, RoutedEventArgs e) => Commit();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Commit();
        DialogResult = true;
    }

    private void Commit()
    {
        // 数値欄はフォーカスを失うまで束縛に反映されないので、ここで確定する。
        if (Keyboard.FocusedElement is TextBox tb) tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // The callback receives the converted items on every Apply as well as on OK.
        _apply(_vm.ToDefinitions());
    }
}
