using System;
using System.Collections.Generic;

namespace Ixdavan.Core;

// A remote manifest entry, expanded: a whole file, or one chunk of a big file.
public sealed record PlanFile(string Path, long Size, string UrlPath, string Hash,
                              bool Exec = false, Uri? Url = null);

/// <summary>
/// One sync run's work: what to fetch, what to delete, and counts.
/// </summary>
public sealed class Plan
{
    public List<PlanFile> Files { get; } = [];
    public List<string> Remove { get; } = [];
    public List<string> Skipped { get; } = [];
    public long DownloadBytes { get; set; }
    public int UpToDate { get; set; }
    public long BuildNumber { get; init; }
    /// <summary>
    /// Empty when nothing is removed and every remaining file passes Content.IsProtected, so a plan
    /// holding only such files counts as nothing to do.
    /// </summary>
    public bool IsEmpty => Remove.Count == 0 && Files.TrueForAll(f => Content.IsProtected(f.Path));
}

public readonly record struct Progress(
    int DoneFiles, int TotalFiles, long DoneBytes, long TotalBytes,
    string Current, TimeSpan Elapsed, int Removed);

// A file's identity: size, mtime and checksum
public sealed record Known(long Size, long Mtime, string Sha256);

public sealed class HashCache
{
    /// <summary>
    /// Keyed lookup of files already verified; a file matching its Known entry need not be hashed
    /// again.
    /// </summary>
    public Dictionary<string, Known> Files { get; set; } = [];
}
