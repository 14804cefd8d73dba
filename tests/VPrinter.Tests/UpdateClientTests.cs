/*
 * Tests UpdateClient's manifest check, its error handling, its hash-checked download and its
 * directory cleanup, all against an in-memory HttpClient with no network. The handler from Serving
 * returns the manifest text for ManifestUri and the fixed installer bytes for any other address.
 * Each test instance gets its own temporary directory, which Dispose deletes with everything in
 * it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using VPrinter.Core.Updates;

namespace VPrinter.Tests;

public sealed class UpdateClientTests : IDisposable
{
    private static readonly Uri ManifestUri = new("https://updates.example/viewer.json");
    /// <summary>
    /// The payload is large enough that the download test can expect more than two progress
    /// reports.
    /// </summary>
    private static readonly byte[] Msi = Encoding.ASCII.GetBytes(new string('m', 300_000));
    private static readonly string MsiHash = Convert.ToHexString(SHA256.HashData(Msi));
    private readonly string _dir = Directory.CreateTempSubdirectory("vprinter-update").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Answers every request from the given function, with no network.</summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(answer(request));
    }

    /// <summary>
    /// Requests are routed only by exact URI, so every address other than ManifestUri, including
    /// the manifest's url, returns the installer bytes.
    /// </summary>
    private static UpdateClient Serving(string manifest) => new(new HttpClient(new Handler(request =>
        request.RequestUri == ManifestUri
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifest) }
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Msi) })));

    /// <summary>
    /// With sha left null, the manifest carries the true hash in lowercase, so only the version and
    /// url arguments decide whether a check succeeds.
    /// </summary>
    private static string Manifest(string version, string url = "https://updates.example/VPrinter-2.0.0.msi",
        string? sha = null) =>
        $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{sha ?? MsiHash.ToLowerInvariant()}}","releaseDate":"2026-12-01","notes":"fixes","infoUrl":"https://example.com/news"}""";

    [Fact]
    public async Task CheckGivesAnUpdateOnlyWhenNewer()
    {
        var update = await Serving(Manifest("2.0")).CheckAsync(ManifestUri, new Version(1, 9, 9, 9));
        Assert.NotNull(update);
        Assert.Equal(("2.0.0", "VPrinter-2.0.0.msi", new DateOnly(2026, 12, 1)),
            (UpdateVersion.Format(update.Version), update.FileName, update.ReleaseDate));
        Assert.Null(await Serving(Manifest("2.0.0.5")).CheckAsync(ManifestUri, new Version(2, 0)));
    }

    /// <summary>
    /// The cases are a non-numeric version, a plain http url, an empty url and a hash too short to
    /// be SHA-256.
    /// </summary>
    [Theory]
    [InlineData("2.x", "https://updates.example/a.msi", null)]
    [InlineData("2.0", "http://updates.example/a.msi", null)]
    [InlineData("2.0", "", null)]
    [InlineData("2.0", "https://updates.example/a.msi", "abc")]
    public async Task ABadManifestIsAnUpdateException(string version, string url, string? sha)
    {
        await Assert.ThrowsAsync<UpdateException>(() =>
            Serving(Manifest(version, url, sha)).CheckAsync(ManifestUri, new Version(1, 0)));
    }

    [Fact]
    public async Task AnHttpFailureIsAnUpdateException()
    {
        // Every request gets a 404, so the check fails on the manifest request itself.
        var client = new UpdateClient(new HttpClient(new Handler(_ => new HttpResponseMessage(HttpStatusCode.NotFound))));
        await Assert.ThrowsAsync<UpdateException>(() => client.CheckAsync(ManifestUri, new Version(1, 0)));
    }

    [Fact]
    public async Task DownloadChecksTheHashAndReportsProgress()
    {
        var client = Serving(Manifest("2.0"));
        var update = (await client.CheckAsync(ManifestUri, new Version(1, 0)))!;
        var reports = new List<double?>();
        var path = await client.DownloadAsync(update, _dir, new SyncProgress(reports), CancellationToken.None);
        Assert.Equal(Path.Combine(_dir, "VPrinter-2.0.0.msi"), path);
        Assert.Equal(Msi, File.ReadAllBytes(path));
        Assert.Equal(1.0, reports[^1]);
        Assert.True(reports.Count > 2);

        // The with copy changes only the expected hash, and the installer bytes cannot match
        // sixty-four zeros. The next assertion shows that the failed download must also remove the
        // file that the earlier download left at the same path.
        var wrong = update with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<UpdateException>(() => client.DownloadAsync(wrong, _dir, null, CancellationToken.None));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task ACancelledDownloadLeavesNoFile()
    {
        var client = Serving(Manifest("2.0"));
        var update = (await client.CheckAsync(ManifestUri, new Version(1, 0)))!;
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            client.DownloadAsync(update, _dir, new SyncProgress([], cancel), cancel.Token));
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public void CleanDirectoryKeepsOnlyTheNamedFile()
    {
        foreach (var name in new[] { "keep.msi", "old.msi", "install.log" })
            File.WriteAllText(Path.Combine(_dir, name), "x");
        UpdateClient.CleanDirectory(_dir, "keep.msi");
        Assert.Equal(["keep.msi"], Directory.GetFiles(_dir).Select(Path.GetFileName));
        // A directory that does not exist must not throw.
        UpdateClient.CleanDirectory(Path.Combine(_dir, "none"), "keep.msi");
    }

    /// <summary>Records each report at once (Progress&lt;T&gt; would post them later); may cancel on the first.</summary>
    private sealed class SyncProgress(List<double?> reports, CancellationTokenSource? cancel = null) : IProgress<double?>
    {
        /// <summary>
        /// Runs on the reporting thread, so every report is already in the list when DownloadAsync
        /// returns.
        /// </summary>
        public void Report(double? value)
        {
            reports.Add(value);
            cancel?.Cancel();
        }
    }
}
