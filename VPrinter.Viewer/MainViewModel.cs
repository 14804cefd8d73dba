using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VPrinter.Core;
using VPrinter.Core.Updates;
using VPrinter.Pdf;

namespace VPrinter.Viewer;

/// <summary>メインウィンドウ：ジョブの一覧、開いたジョブのプレビューと編集、保存・印刷、更新の確認。</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>プレビューの長辺（DIP）と、その描画の長辺（px）。</summary>
    private const double PreviewLongSide = 760;
    private const int RenderLongSide = 1400;

    /// <summary>変わると出力が変わり、プレビューを描き直す設定。</summary>
    private static readonly HashSet<string> LayoutProperties =
    [
        nameof(PagesPerSheet), nameof(Booklet), nameof(DrawBorders), nameof(Paper), nameof(Orientation),
        nameof(MarginMm), nameof(Binding), nameof(BindingMm), nameof(Stationery), nameof(Grayscale),
        nameof(Lighten), nameof(HideImages), nameof(Bypass), nameof(Duplex),
    ];

    /// <summary>設定欄の初期値。</summary>
    private static readonly NupSettings DefaultNup = new();

    private readonly JobStore _store;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private List<Annotation> _annotations = [];
    private PdfRenderer? _preview;
    private int _generation;

    public MainViewModel(JobStore store)
    {
        _store = store;
        Settings = ViewerSettings.Load();
        StationeryChoices = ChoicesOf(Stationeries);
        _stationery = StationeryChoices[0];
        _duplex = DuplexOptions.FirstOrDefault(c => c.Value == Settings.Duplex) ?? DuplexOptions[0];
        _closeAfterPrint = Settings.CloseAfterPrint ?? false;
        _store.JobArrived += (_, _) => _dispatcher.BeginInvoke(() =>
        {
            LoadJobs();
            NewJobArrived?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>新しいジョブが届いた（UI スレッド）。</summary>
    public event EventHandler? NewJobArrived;

    public ViewerSettings Settings { get; private set; }
    public UpdateClient UpdateClient { get; } = new();

    public ObservableCollection<JobItemViewModel> Unprinted { get; } = [];
    public ObservableCollection<JobItemViewModel> Printed { get; } = [];
    public ObservableCollection<SheetViewModel> Sheets { get; } = [];

    [ObservableProperty] private JobFolder? _job;
    [ObservableProperty] private string _status = "";

    // ---- 出力の設定（EditList へ） ----
    [ObservableProperty] private int _pagesPerSheet = DefaultNup.PagesPerSheet;
    [ObservableProperty] private bool _booklet;
    [ObservableProperty] private bool _drawBorders;
    [ObservableProperty] private PaperSize _paper = DefaultNup.Paper;
    [ObservableProperty] private Choice<SheetOrientation> _orientation = OrientationOptions[0];
    [ObservableProperty] private double _marginMm = DefaultNup.MarginMm;
    [ObservableProperty] private Choice<BindingEdge?> _binding = BindingOptions[0];
    [ObservableProperty] private double _bindingMm = DefaultNup.BindingMm;
    [ObservableProperty] private Choice<StationeryDefinition?>? _stationery;
    [ObservableProperty] private IReadOnlyList<Choice<StationeryDefinition?>> _stationeryChoices;
    [ObservableProperty] private bool _grayscale;
    [ObservableProperty] private double _lighten;
    [ObservableProperty] private bool _hideImages;
    [ObservableProperty] private bool _bypass;

    /// <summary>メモの道具。-1 は選択、0 以上は <see cref="AnnotationKind"/>。</summary>
    [ObservableProperty] private int _tool = -1;

    private static readonly Choice<SheetOrientation>[] OrientationOptions =
        [new(SheetOrientation.Auto, "自動"), new(SheetOrientation.Portrait, "縦"), new(SheetOrientation.Landscape, "横")];

    private static readonly Choice<BindingEdge?>[] BindingOptions =
    [
        new(null, "なし"), new(BindingEdge.Left, "左"), new(BindingEdge.Top, "上"),
        new(BindingEdge.Right, "右"), new(BindingEdge.Bottom, "下"),
    ];

    public IReadOnlyList<PaperSize> Papers { get; } = Enum.GetValues<PaperSize>();
    public IReadOnlyList<Choice<SheetOrientation>> OrientationChoices => OrientationOptions;
    public IReadOnlyList<Choice<BindingEdge?>> BindingChoices => BindingOptions;

    private IReadOnlyList<StationeryDefinition> Stationeries => Settings.Stationeries ?? StationeryDefinition.BuiltIns;

    private static IReadOnlyList<Choice<StationeryDefinition?>> ChoicesOf(IEnumerable<StationeryDefinition> list) =>
        [new(null, "なし"), .. list.Select(d => new Choice<StationeryDefinition?>(d, d.Name))];

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is { } name && LayoutProperties.Contains(name))
            RenderPreview();
    }

    /// <summary>いまの設定の編集内容。</summary>
    public EditList Edits(bool memos) => new()
    {
        Nup = new NupSettings
        {
            PagesPerSheet = PagesPerSheet, Booklet = Booklet, DrawBorders = DrawBorders, Paper = Paper,
            Orientation = Orientation.Value, MarginMm = MarginMm, Binding = Binding.Value, BindingMm = BindingMm,
            TwoSided = Duplex.Value is not null, Bypass = Bypass,
        },
        Effects = new OutputEffects
        {
            Grayscale = Grayscale, LightenAmount = Lighten, HideImages = HideImages, Stationery = Stationery?.Value,
        },
        Annotations = memos ? _annotations : null,
    };

    private string? ResolveJobPdf(string id) => _store.Find(id)?.PdfPath;

    /// <summary>ジョブを編集内容でメモリー上に合成し、PDFium で開く。</summary>
    private PdfRenderer ComposeInMemory(JobFolder job, EditList edits, string? title = null)
    {
        using var output = new MemoryStream();
        PdfComposer.Compose(job.PdfPath, edits, output, title, ResolveJobPdf);
        return PdfRenderer.Open(output.ToArray());
    }

    /// <summary>指定のジョブ、なければ最新の未印刷ジョブを開き、新着の監視を始める。</summary>
    public void Initialize(string? jobId)
    {
        LoadJobs();
        var job = (jobId is null ? null : _store.Find(jobId)) ?? Unprinted.FirstOrDefault()?.Job;
        if (job is not null) Open(job);
        _store.StartWatching();
    }

    private void LoadJobs()
    {
        Unprinted.Clear();
        Printed.Clear();
        foreach (var job in _store.List())
            (job.IsPrinted ? Printed : Unprinted).Add(new JobItemViewModel(job));
    }

    public void Open(JobFolder job)
    {
        Job = job;
        _annotations = [];
        RenderPreview();
    }

    /// <summary>
    /// 開いたジョブを今の設定で（メモなしで）合成し、各シートを裏で描く。
    /// 新しい描画が始まると古い結果は捨てる。
    /// </summary>
    private async void RenderPreview()
    {
        if (Job is not { } job) return;
        var generation = ++_generation;
        var edits = Edits(memos: false);
        PdfRenderer renderer;
        try
        {
            renderer = await Task.Run(() => ComposeInMemory(job, edits));
        }
        catch (Exception ex)
        {
            if (generation == _generation) Status = ex.Message;
            return;
        }
        if (generation != _generation)
        {
            renderer.Dispose();
            return;
        }
        _preview?.Dispose();
        _preview = renderer;
        Status = $"{job.Info.DisplayName}  ·  {renderer.PageCount} 枚";
        Sheets.Clear();
        for (var i = 0; i < renderer.PageCount; i++)
        {
            var (w, h) = renderer.PageSize(i);
            var scale = PreviewLongSide / Math.Max(w, h);
            var sheet = new SheetViewModel(i) { WidthPt = w, HeightPt = h, Generation = generation, Label = $"{i + 1} / {renderer.PageCount}" };
            sheet.DisplayWidth = w * scale;
            sheet.DisplayHeight = h * scale;
            sheet.SetBinding(edits.Nup.Bypass ? null : edits.Nup.BindingOn(i), edits.Nup.BindingMm * NupLayout.PointsPerMm);
            for (var a = 0; a < _annotations.Count; a++)
                if (_annotations[a].Sheet == i) sheet.Annotations.Add(new AnnotationViewModel(sheet, a, _annotations[a]));
            Sheets.Add(sheet);
        }
        foreach (var sheet in Sheets.ToArray())
        {
            try
            {
                var page = await Task.Run(() => renderer.Render(sheet.Index, RenderLongSide, RenderLongSide));
                if (sheet.Generation != _generation) return;
                sheet.Image = page.ToBitmapSource();
            }
            catch (ObjectDisposedException)
            {
                return;   // a newer preview took over
            }
        }
    }

    // ---- メモ ----

    /// <summary>シートに新しいメモを置く。</summary>
    public AnnotationViewModel AddAnnotation(SheetViewModel sheet, double x, double y)
    {
        var model = new Annotation { Kind = (AnnotationKind)Tool, Sheet = sheet.Index, X = x, Y = y };
        var memo = new AnnotationViewModel(sheet, _annotations.Count, model);
        sheet.Annotations.Add(memo);
        StoreAnnotations();
        return memo;
    }

    public void DeleteAnnotation(AnnotationViewModel memo)
    {
        memo.Sheet.Annotations.Remove(memo);
        StoreAnnotations();
    }

    /// <summary>編集中の文字を確定する。</summary>
    public void CommitText(AnnotationViewModel memo)
    {
        if (!memo.IsEditing) return;
        memo.Reset(memo.Model with { Text = memo.EditText });
        memo.IsEditing = false;
        StoreAnnotations();
    }

    /// <summary>
    /// プレビューのメモを編集内容へ書き戻す。表示されていないシートのメモは番号のまま残す。
    /// </summary>
    public void StoreAnnotations() => _annotations =
        [.. _annotations.Where(a => a.Sheet >= Sheets.Count), .. Sheets.SelectMany(s => s.Annotations).Select(a => a.Model)];

    // ---- コマンド ----

    [RelayCommand]
    private void OpenStationery()
    {
        new StationeryWindow(Stationeries, Stationery?.Value?.Name, ApplyStationeries) { Owner = Application.Current.MainWindow }
            .ShowDialog();
    }

    /// <summary>ステーショナリ一覧を保存し、選んでいたものを名前で探し直す。</summary>
    private void ApplyStationeries(IReadOnlyList<StationeryDefinition> list)
    {
        Settings = Settings with { Stationeries = list };
        Settings.Save();
        var name = Stationery?.Value?.Name;
        StationeryChoices = ChoicesOf(list);
        Stationery = StationeryChoices.FirstOrDefault(c => c.Value is not null && c.Value.Name == name) ?? StationeryChoices[0];
    }

    [RelayCommand]
    private void SaveAsPdf()
    {
        if (Job is not { } job) return;
        var dialog = new SaveFileDialog
        {
            Filter = "PDF ファイル (*.pdf)|*.pdf",
            FileName = string.Join("_", job.Info.DisplayName.Split(Path.GetInvalidFileNameChars())) + ".pdf",
        };
        if (dialog.ShowDialog(Application.Current.MainWindow) != true) return;
        try
        {
            PdfComposer.ComposeToFile(job.PdfPath, Edits(memos: true), dialog.FileName, job.Info.DisplayName, ResolveJobPdf);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Application.Current.MainWindow, ex.Message, "PDF として保存", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ShowAbout() => new AboutWindow { Owner = Application.Current.MainWindow }.ShowDialog();

    /// <summary>ウィンドウの位置と大きさを保存する。</summary>
    public void SaveWindow(Rect bounds, bool maximized)
    {
        Settings = Settings with
        {
            WindowLeft = bounds.Left, WindowTop = bounds.Top, WindowWidth = bounds.Width, WindowHeight = bounds.Height,
            WindowMaximized = maximized,
        };
        Settings.Save();
    }

    // ---- 更新 ----

    /// <summary>1 日に 1 回まで、裏で更新を確かめる。新しい版があれば更新ウィンドウを開く。</summary>
    public async void StartUpdateCheckOnStartup()
    {
        if (Settings.AutoCheckUpdates == false) return;
        if (Settings.LastUpdateCheck is { } last && DateTimeOffset.Now - last < TimeSpan.FromDays(1)) return;
        if (UpdateInstaller.ManifestUri(Settings) is not { } uri) return;
        Settings = Settings with { LastUpdateCheck = DateTimeOffset.Now };
        Settings.Save();
        UpdateInfo? update;
        try
        {
            update = await UpdateClient.CheckAsync(uri, UpdateInstaller.CurrentVersion);
        }
        catch (UpdateException)
        {
            return;
        }
        if (update is null || Settings.SkippedUpdateVersion == UpdateVersion.Format(update.Version)) return;
        // The installer was started: it waits for this process to end, then installs and restarts the viewer.
        if (new UpdateWindow(this, update) { Owner = Application.Current.MainWindow }.ShowDialog() == true)
            Application.Current.Shutdown();
    }

    /// <summary>この版の案内を今後出さない。</summary>
    public void SkipUpdate(UpdateInfo update)
    {
        Settings = Settings with { SkippedUpdateVersion = UpdateVersion.Format(update.Version) };
        Settings.Save();
    }
}
