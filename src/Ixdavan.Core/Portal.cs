/*
 * Reads launcher news and build data from a web API and compares version strings. NewsAsync drops
 * untitled items and orders pinned items first, then the newest. BuildInfoAsync returns the parsed
 * version document. IsNewer uses Ver to compare up to three numeric parts. Stats totals a
 * manifest's file sizes and counts its mod jars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdavan.Core;

public sealed record NewsItem(string Id, string Title, string Summary, string Body,
    DateTimeOffset? PublishedAtUtc, bool IsPinned);

public sealed record LauncherRelease(string Version, string Severity, string Message, string DownloadUrl);
public sealed record BuildInfo(long Version, DateTimeOffset? GeneratedAtUtc, int FilesCount, int ModsCount,
    LauncherRelease? LauncherRelease);

public static class Portal
{
    public static async Task<List<NewsItem>> NewsAsync(HttpClient http, Uri api, CancellationToken ct = default)
    {
        // A null JSON body becomes an empty list.
        var news = await http.GetFromJsonAsync(new Uri(api, "api/launcher/news"), JsonCtx.Default.ListNewsItem, ct) ?? [];
        news.RemoveAll(n => string.IsNullOrWhiteSpace(n.Title));
        // Within each pinned group, items with no publish time sort after the dated ones.
        return [.. news.OrderByDescending(n => n.IsPinned).ThenByDescending(n => n.PublishedAtUtc)];
    }

    public static Task<BuildInfo> BuildInfoAsync(HttpClient http, Uri api, CancellationToken ct = default) =>
        http.GetFromJsonAsync(new Uri(api, "api/launcher/version"), JsonCtx.Default.BuildInfo, ct)!;

    /// <summary>
    /// Returns true only when a is strictly greater than b. For example, "1.10" beats "1.9"
    /// numerically, while "1.2" and "1.2.0" are equal and give false.
    /// </summary>
    public static bool IsNewer(string a, string b)
    {
        var (x, y) = (Ver(a), Ver(b));
        for (var i = 0; i < 3; i++)
        {
            var xi = i < x.Length ? x[i] : 0;
            var yi = i < y.Length ? y[i] : 0;
            if (xi != yi)
            {
                return xi > yi;
            }
        }
        return false;
    }

    /// <summary>
    /// Negative sizes count as zero. Mods are ".jar" files of any case anywhere under the
    /// case-sensitive "mods/" prefix.
    /// </summary>
    public static (long Bytes, int Files, int Mods) Stats(Manifest m) =>
        (m.Files.Sum(f => Math.Max(0L, f.Size)), m.Files.Count,
         m.Files.Count(f => f.TargetRelativePath.StartsWith("mods/", StringComparison.Ordinal)
                            && f.TargetRelativePath.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Parts that are not numbers count as 0, so "1.2-beta" gives [1,2,0]. A null string gives an
    /// empty array.
    /// </summary>
    internal static int[] Ver(string v) => (v ?? "").Split('.', '-', '+').Take(3)
        .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
}
