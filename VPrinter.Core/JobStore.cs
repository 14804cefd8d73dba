using System.Text.Json;

namespace VPrinter.Core;

/// <summary>job.json に保存するジョブの情報。</summary>
public sealed record JobInfo
{
    public string DisplayName { get; init; } = "";
    public DateTimeOffset? CreatedAt { get; init; }
    public int? PageCount { get; init; }
    public string? SourceApp { get; init; }

    /// <summary>印刷した日時。null は未印刷。</summary>
    public DateTimeOffset? PrintedAt { get; init; }
}

/// <summary>ジョブフォルダー 1 件。Id は IPP の job-id（フォルダー名）。</summary>
public sealed record JobFolder(string Id, string Directory, JobInfo Info)
{
    public string PdfPath => Path.Combine(Directory, JobStore.PdfName);
    public bool IsPrinted => Info.PrintedAt is not null;
}

/// <summary>
/// ジョブフォルダーの置き場。各ジョブは &lt;root&gt;/&lt;id&gt;/job.pdf と job.json からなり、
/// PDF のないフォルダーはジョブではない。
/// </summary>
public sealed class JobStore(string root) : IDisposable
{
    public const string PdfName = "job.pdf";
    public const string InfoName = "job.json";

    /// <summary>ユーザーごとの既定の置き場（viewer.json と同じ VPrinter フォルダー）。</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VPrinter", "jobs");

    private FileSystemWatcher? _watcher;

    /// <summary>監視の通知と比べる、末尾の区切りのない絶対パス。</summary>
    private readonly string _fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);

    public string Root { get; } = root;

    /// <summary>新しいジョブの PDF が置かれた（監視スレッドから呼ばれる）。</summary>
    public event EventHandler<JobFolder>? JobArrived;

    /// <summary>全ジョブ、新しい順。</summary>
    public IReadOnlyList<JobFolder> List()
    {
        if (!System.IO.Directory.Exists(Root)) return [];
        return [.. System.IO.Directory.EnumerateDirectories(Root)
            .Select(d => Find(Path.GetFileName(d)))
            .OfType<JobFolder>()
            .OrderByDescending(j => j.Info.CreatedAt ?? File.GetLastWriteTimeUtc(j.PdfPath))];
    }

    /// <summary>id のジョブ。PDF がなければ null。</summary>
    public JobFolder? Find(string id)
    {
        var dir = Path.Combine(Root, id);
        if (id.Length == 0 || Path.GetFileName(dir) != id || !File.Exists(Path.Combine(dir, PdfName)))
            return null;
        JobInfo? info = null;
        try
        {
            info = JobJson.Read<JobInfo>(Path.Combine(dir, InfoName));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        info ??= new JobInfo();
        if (string.IsNullOrWhiteSpace(info.DisplayName)) info = info with { DisplayName = id };
        return new JobFolder(id, dir, info);
    }

    /// <summary>印刷済みにして job.json を書き直す。</summary>
    public JobFolder MarkPrinted(string id)
    {
        var job = Find(id) ?? throw new FileNotFoundException("ジョブが見つかりません。", id);
        var info = job.Info with { PrintedAt = DateTimeOffset.Now };
        JobJson.WriteAtomic(Path.Combine(job.Directory, InfoName), info);
        return job with { Info = info };
    }

    /// <summary>新しいジョブの到着の監視を始める（<see cref="JobArrived"/>）。</summary>
    public void StartWatching()
    {
        if (_watcher is not null) return;
        System.IO.Directory.CreateDirectory(Root);
        _watcher = new FileSystemWatcher(_fullRoot) { IncludeSubdirectories = true };
        _watcher.Created += OnCreated;
        _watcher.Renamed += OnCreated;
        _watcher.EnableRaisingEvents = true;
    }

    private void OnCreated(object sender, FileSystemEventArgs e)
    {
        // A job is complete once <root>/<id>/job.pdf is in place: either the PDF itself appears, or a
        // job folder appears that already holds it (moved in whole, or written before it was watched).
        var dir = Path.GetFileName(e.FullPath) == PdfName ? Path.GetDirectoryName(e.FullPath) : e.FullPath;
        if (dir is null || Path.GetDirectoryName(dir) != _fullRoot) return;
        if (Find(Path.GetFileName(dir)) is { } job) JobArrived?.Invoke(this, job);
    }

    public void Dispose() => _watcher?.Dispose();
}
