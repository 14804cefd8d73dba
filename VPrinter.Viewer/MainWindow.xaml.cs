/*
 * Connects the main window's input to MainViewModel. When the window handle is created it restores
 * the saved placement and loads the printers, and on closing it saves the placement. It opens a
 * job picked from either of the two job lists. Pressing, moving and releasing the mouse on a sheet
 * creates, moves or resizes a memo. The three drag fields carry one gesture from button down to
 * button up, and the memos are stored only at the release. Delete removes the selected memo unless
 * a text box has focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VPrinter.Viewer;

/// <summary>
/// メインウィンドウ。ジョブ一覧の選択、ウィンドウ位置の復元と保存、プレビュー上のメモの
/// マウス・キー操作をビューモデルへ渡す。
/// </summary>
public partial class MainWindow : Window
{
    private enum DragMode { None, Move, Resize }

    /// <summary>
    /// What the current left-button gesture does. Outside a gesture it is None, which makes
    /// MouseMove and MouseLeftButtonUp ignore input.
    /// </summary>
    private DragMode _drag;
    private AnnotationViewModel? _target;
    /// <summary>
    /// Last pointer position in the sheet surface's coordinates. Each move applies only the change
    /// since this point, then replaces it.
    /// </summary>
    private Point _last;

    public MainWindow()
    {
        InitializeComponent();
    }

    private MainViewModel Vm => (MainViewModel)DataContext;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var s = Vm.Settings;
        // The position is applied only when both coordinates were saved, and the size only when
        // both values are positive. A partly saved setting therefore keeps the XAML defaults.
        if (s.WindowLeft is { } left && s.WindowTop is { } top)
        {
            Left = left;
            Top = top;
        }
        if (s.WindowWidth is > 0 and { } width && s.WindowHeight is > 0 and { } height)
        {
            Width = width;
            Height = height;
        }
        // The bounds are set before maximizing, so they remain the size the window returns to when
        // restored.
        if (s.WindowMaximized == true) WindowState = WindowState.Maximized;
        Vm.LoadPrinters();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // RestoreBounds keeps the normal-state placement while the window is maximized.
        Vm.SaveWindow(WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds,
            WindowState == WindowState.Maximized);
    }

    private void JobList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Acts only on a single new item that is not the open job. Clearing the other list below
        // raises this handler again with no added items, and that second call then does nothing.
        if (e.AddedItems.Count == 1 && e.AddedItems[0] is JobItemViewModel item && item.Job != Vm.Job)
        {
            // The other list lets its job go, so that a click on it there opens it again.
            (sender == UnprintedList ? PrintedList : UnprintedList).SelectedItem = null;
            Vm.Open(item.Job);
        }
    }

    // ---- メモ ----

    private static AnnotationViewModel? MemoAt(MouseEventArgs e) =>
        (e.OriginalSource as FrameworkElement)?.DataContext as AnnotationViewModel;

    /// <summary>
    /// Marks exactly one memo across all sheets as selected. Passing null clears every selection.
    /// </summary>
    private void Select(AnnotationViewModel? memo)
    {
        foreach (var s in Vm.Sheets)
            foreach (var a in s.Annotations)
                a.IsSelected = a == memo;
    }

    /// <summary>道具を選んでいればドラッグでメモを作り、メモの上ならそれを選んで動かす（ハンドルなら大きさを変える）。</summary>
    private void Sheet_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var surface = (FrameworkElement)sender;
        var sheet = (SheetViewModel)surface.DataContext;
        var memo = MemoAt(e);
        _last = e.GetPosition(surface);
        // A double click on a memo opens its text for editing and starts no drag.
        if (memo is not null && e.ClickCount == 2)
        {
            memo.BeginEdit();
            return;
        }
        // Vm.Tool below zero means no tool is chosen. Then a memo under the pointer is moved, or
        // resized when the press hit the element tagged Handle.
        if (memo is not null && Vm.Tool < 0)
        {
            _drag = (e.OriginalSource as FrameworkElement)?.Tag as string == "Handle" ? DragMode.Resize : DragMode.Move;
        }
        else if (Vm.Tool >= 0 && sheet.DisplayWidth > 0 && sheet.DisplayHeight > 0)
        {
            // The press point is passed as a fraction of the displayed sheet: x 150 on a 600-wide
            // sheet gives 0.25. The size check above keeps this from dividing by zero. The new
            // memo then grows as a resize while the mouse moves.
            memo = Vm.AddAnnotation(sheet, _last.X / sheet.DisplayWidth, _last.Y / sheet.DisplayHeight);
            _drag = DragMode.Resize;
        }
        else
        {
            // A press on empty sheet with no tool only clears the selection.
            Select(null);
            return;
        }
        _target = memo;
        Select(memo);
        // Capture keeps move and release events coming to this surface even after the pointer
        // leaves it.
        surface.CaptureMouse();
        e.Handled = true;
    }

    private void Sheet_MouseMove(object sender, MouseEventArgs e)
    {
        if (_drag == DragMode.None || _target is null) return;
        var p = e.GetPosition((IInputElement)sender);
        if (_drag == DragMode.Move) _target.MoveBy(p.X - _last.X, p.Y - _last.Y);
        else _target.ResizeBy(p.X - _last.X, p.Y - _last.Y);
        _last = p;
    }

    private void Sheet_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == DragMode.None) return;
        ((UIElement)sender).ReleaseMouseCapture();
        _drag = DragMode.None;
        // Saved once per gesture, after the last move, not on every move.
        Vm.StoreAnnotations();
        // A new note or text memo starts with its text box open.
        if (_target is { HasText: true, Text: null } memo) memo.BeginEdit();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // In a text box, Delete edits the text, so memos are deleted only when focus is elsewhere.
        if (e.Key != Key.Delete || Keyboard.FocusedElement is TextBox) return;
        var selected = Vm.Sheets.SelectMany(s => s.Annotations).FirstOrDefault(a => a.IsSelected);
        if (selected is null) return;
        Vm.DeleteAnnotation(selected);
        e.Handled = true;
    }

    private void EditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true) return;
        var box = (TextBox)sender;
        // Focus and select-all run later through the dispatcher, after the visibility change has
        // been processed.
        box.Dispatcher.BeginInvoke(() =>
        {
            box.Focus();
            box.SelectAll();
        });
    }

    private void EditBox_KeyDown(object sender, KeyEventArgs e)
    {
        var memo = (AnnotationViewModel)((FrameworkElement)sender).DataContext;
        // Enter commits through the view model and Escape only leaves edit mode. Other keys are
        // left for the box itself.
        if (e.Key == Key.Enter) Vm.CommitText(memo);
        else if (e.Key == Key.Escape) memo.IsEditing = false;
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// Losing focus also commits, so clicking elsewhere keeps the typed text.
    /// </summary>
    private void EditBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        Vm.CommitText((AnnotationViewModel)((FrameworkElement)sender).DataContext);
}
