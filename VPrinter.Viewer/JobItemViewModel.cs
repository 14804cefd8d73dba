/*
 * Wraps one JobFolder for the job list, exposing its id and display name plus a subtitle that is
 * rebuilt on every read.
 */
using VPrinter.Core;

namespace VPrinter.Viewer;

/// <summary>
/// 左ペインの「未印刷」「印刷済み」に表示する 1 件分。
/// </summary>
public sealed class JobItemViewModel
{
    public JobItemViewModel(JobFolder job) => Job = job;

    /// <summary>一覧に並ぶ元データ。</summary>
    public JobFolder Job { get; }

    /// <summary>ジョブの識別子。</summary>
    public string Id => Job.Id;

    /// <summary>表示名。見出し行に出す。</summary>
    public string Title => Job.Info.DisplayName;

    /// <summary>副行。作成日時・ページ数・生成アプリのうち、捉えられたものだけを並べる。</summary>
    public string Subtitle
    {
        get
        {
            // Missing parts are skipped rather than left blank; for example, with only a page
            // count of 3 the result is "3 ページ", and with nothing known it is an empty string.
            var parts = new List<string>();
            // The stored creation time is converted to local time before formatting.
            if (Job.Info.CreatedAt is { } at)
                parts.Add(at.ToLocalTime().ToString("yyyy/MM/dd HH:mm"));
            if (Job.Info.PageCount is { } pages)
                parts.Add($"{pages} ページ");
            if (!string.IsNullOrEmpty(Job.Info.SourceApp))
                parts.Add(Job.Info.SourceApp!);
            return string.Join("  ·  ", parts);
        }
    }
}
