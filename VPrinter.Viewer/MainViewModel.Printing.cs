using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VPrinter.Pdf;

namespace VPrinter.Viewer;

/// <summary>Windows のプリンターへの印刷と、覚えておく印刷の設定。</summary>
public sealed partial class MainViewModel
{
    /// <summary>片面、または両面のとじ方（DEVMODE の dmDuplex）。</summary>
    private static readonly Choice<string?>[] DuplexOptions =
        [new(null, "片面"), new("LongEdge", "両面（長辺とじ）"), new("ShortEdge", "両面（短辺とじ）")];

    public IReadOnlyList<Choice<string?>> DuplexChoices => DuplexOptions;

    [ObservableProperty] private Choice<string?> _duplex;
    [ObservableProperty] private bool _closeAfterPrint;
    [ObservableProperty] private IReadOnlyList<string> _printers = [];
    [ObservableProperty] private string? _printer;

    private string? _defaultPrinter;

    /// <summary>プリンターの一覧。覚えたプリンターを明示的に選んでいればそれ、でなければ既定のプリンターを選ぶ。</summary>
    public void LoadPrinters()
    {
        try
        {
            Printers = PrinterDevice.Installed();
            _defaultPrinter = PrinterDevice.Default();
        }
        catch (Exception ex) when (ex is System.Printing.PrintSystemException or Win32Exception)
        {
            Status = ex.Message;
        }
        Printer = Settings.LastPrinterChosen && Printers.Contains(Settings.LastPrinter) ? Settings.LastPrinter : _defaultPrinter;
    }

    [RelayCommand]
    private void PrinterPreferences()
    {
        if (Printer is not { } printer) return;
        try
        {
            var owner = new WindowInteropHelper(Application.Current.MainWindow).Handle;
            if (PrinterDevice.EditPreferences(owner, printer, Settings.GetDevMode(printer)) is not { } devMode) return;
            Settings = Settings.WithDevMode(printer, devMode);
            Settings.Save();
        }
        catch (Win32Exception ex)
        {
            MessageBox.Show(Application.Current.MainWindow, ex.Message, "印刷設定", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 編集内容で合成した PDF を各ページ選んだプリンターに印刷し、ジョブを印刷済みにする。
    /// 失敗したら何も印刷済みにしない。
    /// </summary>
    [RelayCommand]
    private void Print()
    {
        if (Job is not { } job || Printer is not { } printer) return;
        try
        {
            using (var pdf = ComposeInMemory(job, Edits(memos: true), job.Info.DisplayName))
            {
                short duplex = Duplex.Value switch { "LongEdge" => 2, "ShortEdge" => 3, _ => 1 };
                PrinterDevice.Print(printer, Settings.GetDevMode(printer), duplex, job.Info.DisplayName, pdf);
            }
            Job = _store.MarkPrinted(job.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Application.Current.MainWindow, ex.Message, "印刷", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        Settings = Settings with
        {
            LastPrinter = printer, LastPrinterChosen = printer != _defaultPrinter,
            Duplex = Duplex.Value, CloseAfterPrint = CloseAfterPrint,
        };
        Settings.Save();
        LoadJobs();
        if (CloseAfterPrint) Application.Current.MainWindow.Close();
    }
}
