using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace VPrinter.Core.Updates;

/// <summary>更新版を取りに行くアドレスの制限。</summary>
public static class UpdateUrls
{
    /// <summary>絶対 https アドレスだけを取りに行く。</summary>
    public static bool IsAllowed(Uri uri) => uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps;
}

/// <summary>更新情報（manifest）の確認と更新ファイルのダウンロード。</summary>
public sealed class UpdateClient(HttpClient http)
{
    public UpdateClient() : this(new HttpClient { Timeout = TimeSpan.FromMinutes(10) }) { }

    /// <summary>manifest の版が <paramref name="current"/> より新しければその更新情報、でなければ null。</summary>
    /// <exception cref="UpdateException"/>
    public async Task<UpdateInfo?> CheckAsync(Uri manifestUri, Version current, CancellationToken cancel = default)
    {
        if (!UpdateUrls.IsAllowed(manifestUri))
            throw new UpdateException("更新情報のアドレスが許可されていません: " + manifestUri);
        UpdateManifest? manifest;
        try
        {
            manifest = await http.GetFromJsonAsync<UpdateManifest>(manifestUri, cancel);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
            || ex is TaskCanceledException && !cancel.IsCancellationRequested)
        {
            throw new UpdateException("更新情報を取得できません: " + ex.Message, ex);
        }
        if (manifest is null || !Version.TryParse(manifest.Version?.Trim(), out var parsed))
            throw new UpdateException("更新情報のバージョンが不正です。");
        if (!Uri.TryCreate(manifest.Url?.Trim(), UriKind.Absolute, out var msi) || !UpdateUrls.IsAllowed(msi))
            throw new UpdateException("更新ファイルのアドレスが不正です。");
        var sha = manifest.Sha256?.Trim() ?? "";
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new UpdateException("更新ファイルの SHA-256 が不正です。");
        var version = UpdateVersion.Normalize(parsed);
        if (version <= UpdateVersion.Normalize(current))
            return null;
        var info = Uri.TryCreate(manifest.InfoUrl?.Trim(), UriKind.Absolute, out var i) && UpdateUrls.IsAllowed(i) ? i : null;
        DateOnly? date = DateOnly.TryParse(manifest.ReleaseDate, CultureInfo.InvariantCulture, out var d) ? d : null;
        return new UpdateInfo(version, msi, sha, manifest.Notes, date, info);
    }

    /// <summary>
    /// <paramref name="directory"/>/<see cref="UpdateInfo.FileName"/> にダウンロードしてそのパスを返す。
    /// 進み具合は割合（大きさが分からない間は null）。SHA-256 が合わなければファイルを消して
    /// <see cref="UpdateException"/>、取り消しでは途中のファイルを残さない。
    /// </summary>
    public async Task<string> DownloadAsync(
        UpdateInfo update, string directory, IProgress<double?>? progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, update.FileName);
        try
        {
            using var response = await http.GetAsync(update.MsiUri, HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync(cancel))
            await using (var output = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                progress?.Report(total > 0 ? 0 : null);
                int read;
                while ((read = await input.ReadAsync(buffer, cancel)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    progress?.Report(total > 0 ? Math.Min(1, (double)done / total.Value) : null);
                }
            }
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("ダウンロードしたファイルの SHA-256 が一致しません。");
            return path;
        }
        catch (Exception ex)
        {
            File.Delete(path);
            if (ex is HttpRequestException or IOException || ex is TaskCanceledException && !cancel.IsCancellationRequested)
                throw new UpdateException("ダウンロードできません: " + ex.Message, ex);
            throw;
        }
    }

    /// <summary>ダウンロード先の <paramref name="keepFileName"/> 以外のファイルを消す（フォルダーがなくてもよい）。</summary>
    public static void CleanDirectory(string directory, string keepFileName)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            if (Path.GetFileName(file) == keepFileName) continue;
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
