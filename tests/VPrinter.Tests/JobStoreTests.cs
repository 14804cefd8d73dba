/*
 * Tests JobStore against job folders built under a fresh temporary directory. Each job is a folder
 * named by its id, holding an info JSON and a PDF. The tests check listing order, the split on
 * printed jobs and the fallback name for unreadable JSON. They also check that the printed mark
 * persists and that the watcher raises its arrival event. Dispose deletes the whole tree after
 * each test.
 */
using VPrinter.Core;

namespace VPrinter.Tests;

public sealed class JobStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("vprinter-jobs").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// A null info writes no JSON and pdf false omits the PDF, which lets a test build incomplete
    /// jobs.
    /// </summary>
    private void AddJob(string id, JobInfo? info = null, bool pdf = true)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, id)).FullName;
        if (info is not null) JobJson.WriteAtomic(Path.Combine(dir, JobStore.InfoName), info);
        if (pdf) File.WriteAllText(Path.Combine(dir, JobStore.PdfName), "%PDF-1.4");
    }

    [Fact]
    public void ListsNewestFirstAndSplitsOnPrinted()
    {
        var day = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        AddJob("1", new JobInfo { DisplayName = "old", CreatedAt = day });
        AddJob("2", new JobInfo { DisplayName = "new", CreatedAt = day.AddHours(1) });
        AddJob("3", new JobInfo { DisplayName = "printed", CreatedAt = day.AddHours(2), PrintedAt = day });
        AddJob("4", new JobInfo { DisplayName = "no pdf", CreatedAt = day.AddHours(3) }, pdf: false);

        var jobs = new JobStore(_root).List();
        // Jobs come newest CreatedAt first. Job 4 is absent because it has no PDF, and a root that
        // does not exist lists nothing rather than throwing.
        Assert.Equal(["3", "2", "1"], jobs.Select(j => j.Id));
        Assert.Equal(["3"], jobs.Where(j => j.IsPrinted).Select(j => j.Id));
        Assert.Null(new JobStore(_root).Find("4"));
        Assert.Empty(new JobStore(Path.Combine(_root, "none")).List());
    }

    [Fact]
    public void AJobWithoutReadableJsonIsNamedByItsId()
    {
        AddJob("17");
        AddJob("18");
        // Job 17 has no JSON and job 18 has malformed JSON. Both still load, and both are named by
        // their id.
        File.WriteAllText(Path.Combine(_root, "18", JobStore.InfoName), "{ not json");
        var store = new JobStore(_root);
        Assert.Equal("17", store.Find("17")!.Info.DisplayName);
        Assert.Equal("18", store.Find("18")!.Info.DisplayName);
    }

    [Fact]
    public void APrintedMarkIsSeenByANewStore()
    {
        AddJob("5", new JobInfo { DisplayName = "report", PageCount = 3 });
        // Using two separate stores shows the mark reaches disk. Marking also keeps the other info
        // fields.
        new JobStore(_root).MarkPrinted("5");
        var job = new JobStore(_root).Find("5")!;
        Assert.True(job.IsPrinted);
        Assert.Equal(("report", (int?)3), (job.Info.DisplayName, job.Info.PageCount));
    }

    [Fact]
    public async Task ANewJobIsNoticedWhenItsPdfArrives()
    {
        // The root is given relative to the current directory rather than as a full path.
        using var store = new JobStore(Path.GetRelativePath(Environment.CurrentDirectory, _root));
        // Asynchronous continuations keep the awaiting test from resuming on the watcher's thread
        // inside the event handler.
        var arrived = new TaskCompletionSource<JobFolder>(TaskCreationOptions.RunContinuationsAsynchronously);
        store.JobArrived += (_, job) => arrived.TrySetResult(job);
        store.StartWatching();
        AddJob("9", new JobInfo { DisplayName = "fresh" });
        // Fails when the event has not fired within ten seconds.
        var job = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("9", "fresh"), (job.Id, job.Info.DisplayName));
    }
}
