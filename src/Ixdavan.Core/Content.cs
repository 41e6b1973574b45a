/*
 * Keeps a local game folder in step with a remote manifest. FetchManifestAsync reads the manifest,
 * and MakePlan turns it into a plan: it filters entries by platform and engine, rejects bad paths
 * and hashes, and checks each local file by size, a cached mtime/hash record or a fresh hash.
 * RunPlanAsync then downloads the planned files in parallel through DownloadFileAsync, deletes
 * stray mod jars and rewrites the state cache. The cache file under ".ixdavan" is shared by both
 * stages: MakePlan saves the hashes it computed, and RunPlanAsync records downloaded files so the
 * next plan can skip rehashing them.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixdavan.Core;

public static partial class Content
{
    /// <summary>
    /// These files belong to the user: once present locally, MakePlan never replaces them. The
    /// match is exact and case-sensitive on the normalized relative path.
    /// </summary>
    static readonly string[] ProtectedFiles = ["options.txt", "servers.dat", "launcher-config.properties", "launcher_accounts.json", "launcher_profiles.json"];
    /// <summary>
    /// Any path under these folders counts as protected, e.g. "saves/world1/level.dat".
    /// </summary>
    static readonly string[] ProtectedPrefixes = ["saves/", "screenshots/", "logs/", "crash-reports/"];

    public static bool IsProtected(string path) => ProtectedFiles.Contains(path) || ProtectedPrefixes.Any(path.StartsWith);
    /// <summary>
    /// This file is recorded in MakePlan's onDisk set but is never planned for download, even if it
    /// is missing.
    /// </summary>
    public static bool IsLocalOnly(string path) => path == "launcher_accounts.json";

    /// <summary>
    /// The value always starts with "windows-" and only the architecture part varies, e.g. Arm64
    /// gives "windows-arm64". MakePlan compares it with RemoteFile.Os.
    /// </summary>
    public static string Platform { get; } = "windows-" + RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        var other => other.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Files whose content root is "horizon" (any case, outer slashes trimmed) are only for
    /// Horizon. Otherwise the two named jars and anything under mods/ are Java-only, and everything
    /// else suits every engine; e.g. "mods/x.jar" with Horizon returns false.
    /// </summary>
    public static bool ForEngine(RemoteFile file, string relativePath, Engine engine)
    {
        if (string.Equals(file.ContentRoot.Trim('/'), "horizon", StringComparison.OrdinalIgnoreCase)) return engine == Engine.Horizon;
        return !(relativePath is "IxdavanNeoLauncher.jar" or "authlib-injector.jar" || relativePath.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)) || engine == Engine.Java;
    }

    internal static void MakeExecutable(string path)
    {
        // Windows has no Unix mode bits. Elsewhere the existing bits are kept and execute is added
        // for user, group and other.
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    /// <summary>
    /// 64 hex digits is the length of a SHA-256 digest. Either letter case passes, and MakePlan
    /// lowercases the hash before storing it in the plan.
    /// </summary>
    internal static bool ValidSha(string s) => s.Length == 64 && s.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Percent-encodes one path segment byte by byte over its UTF-8 form, keeping ASCII letters,
    /// digits and - _ . ~ + as they are. For example "a b" becomes "a%20b" and "é" becomes
    /// "%C3%A9"; a '/' would be encoded too.
    /// </summary>
    static string EncodeSegment(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (byte b in Encoding.UTF8.GetBytes(s)) if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b is (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~' or (byte)'+') sb.Append((char) b); else sb.Append('%').Append(b.ToString("X2"));
        return sb.ToString();
    }

    /// <summary>
    /// MakePlan treats a LauncherException thrown here as a bad source and skips the entry.
    /// </summary>
    public static string UrlPath(RemoteFile file)
    {
        string root = EncodeSegment(PathUtil.Normalize(file.ContentRoot));
        var parts = new List<string> { root };
        parts.AddRange(PathUtil.Segments(file.SourceRelativePath).Select(EncodeSegment));
        return string.Join('/', parts);
    }

    /// <summary>
    /// Unix milliseconds, stored in the cache and compared for exact equality.
    /// </summary>
    static long MtimeOf(FileInfo info) => new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
    /// <summary>
    /// Any read or parse failure, including a missing file, yields an empty cache, so at worst
    /// every file is hashed again.
    /// </summary>
    internal static HashCache LoadState(string root, string relativePath = ".ixdavan/state.json")
    {
        try { return JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(root, relativePath)), JsonCtx.Default.HashCache) ?? new(); }
        catch (Exception) { return new(); }
    }
    /// <summary>
    /// Writing to a ".tmp" sibling and then moving it over the target means an interrupted write
    /// leaves the old state file intact.
    /// </summary>
    internal static void SaveState(string root, HashCache cache, string relativePath = ".ixdavan/state.json")
    {
        string path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(cache, JsonCtx.Default.HashCache));
        File.Move(path + ".tmp", path, true);
    }
    public static string Sha256File(string path) { using var s = new FileStream(path, new FileStreamOptions { Mode = FileMode.Open, Access = FileAccess.Read, Share = FileShare.Read, BufferSize = 65536, Options = FileOptions.SequentialScan }); return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(); }
    public static string Sha1File(string path) { using var s = new FileStream(path, new FileStreamOptions { Mode = FileMode.Open, Access = FileAccess.Read, Share = FileShare.Read, BufferSize = 65536, Options = FileOptions.SequentialScan }); return Convert.ToHexString(SHA1.HashData(s)).ToLowerInvariant(); }
    /// <summary>
    /// The expected hash's length picks the algorithm: 40 characters means SHA-1, anything else
    /// SHA-256. Entries from MakePlan always carry 64-character hashes.
    /// </summary>
    internal static string HashFile(string path, string expected) => expected.Length == 40 ? Sha1File(path) : Sha256File(path);
    /// <summary>
    /// A missing file or wrong size fails without hashing. A cache entry with the same size and
    /// mtime is trusted unless forceHash is set. Otherwise the file is hashed and the cache updated
    /// even on a mismatch, so an unchanged file is not hashed again. An IOException counts as a
    /// mismatch.
    /// </summary>
    internal static bool Matches(string rel, string path, long size, string hash, HashCache cache, bool forceHash)
    {
        var f = new FileInfo(path);
        if (!f.Exists || f.Length != size) return false;
        long mt = MtimeOf(f);
        if (!forceHash && cache.Files.TryGetValue(rel, out var k) && k.Size == size && k.Mtime == mt) return k.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase);
        string h;
        try { h = HashFile(path, hash); }
        catch (IOException) { return false; }
        cache.Files[rel] = new(size, mt, h);
        return h.Equals(hash, StringComparison.OrdinalIgnoreCase);
    }

    public static Plan MakePlan(string root, Manifest m, bool forceHash, Engine engine, string platform = null)
    {
        // The cache is loaded once, updated by Matches during the loop, and saved at the end.
        platform ??= Platform;
        var plan = new Plan { BuildNumber = m.BuildNumber };
        HashCache cache = LoadState(root, ".ixdavan/state.json");
        // Holds every manifest path kept for this engine, including local-only and protected ones,
        // so the mods sweep below does not remove them. Comparison is case-insensitive.
        var onDisk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RemoteFile f in m.Files)
        {
            // A null or empty Os means the entry applies to every platform.
            if (f.Os is { Length: > 0 } os && !os.Equals(platform, StringComparison.OrdinalIgnoreCase)) continue;
            string rel;
            try { rel = PathUtil.Normalize(f.TargetRelativePath); }
            catch (LauncherException) { plan.Skipped.Add(f.TargetRelativePath + ": некорректный путь"); continue; }
            if (!ValidSha(f.Sha256 ?? "") || f.Size < 0) { plan.Skipped.Add(rel + ": нет SHA-256"); continue; }
            string url;
            try { url = UrlPath(f); }
            catch (LauncherException) { plan.Skipped.Add(rel + ": некорректный источник"); continue; }
            // Entries for another engine are dropped silently and are not added to onDisk.
            if (!ForEngine(f, rel, engine)) continue;
            onDisk.Add(rel);
            if (IsLocalOnly(rel)) continue;
            string dst = PathUtil.Join(root, rel);
            // A protected file that already exists counts as up to date with no size or hash
            // check, so local edits survive.
            if (IsProtected(rel) && File.Exists(dst)) { plan.UpToDate++; continue; }
            if (Matches(rel, dst, f.Size, f.Sha256, cache, forceHash))
            {
                plan.UpToDate++;
                // Execute bits are reapplied to files that already match; permission errors are
                // ignored because the content is correct.
                if (f.Exec) try { MakeExecutable(dst); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            else
            {
                plan.DownloadBytes += f.Size;
                // The hash is lowercased to match the lowercase output of HashFile, which
                // DownloadFileAsync compares exactly.
                plan.Files.Add(new(rel, f.Size, url, f.Sha256.ToLowerInvariant(), f.Exec, null));
            }
        }
        string mods = Path.Combine(root, "mods");
        // For Java only, top-level .jar files in mods that are not symlinks and not in the
        // manifest are scheduled for deletion; e.g. a user-added "mods/extra.jar". Subfolders are
        // not scanned.
        if (engine == Engine.Java && Directory.Exists(mods)) foreach (FileInfo fi in new DirectoryInfo(mods).EnumerateFiles()) { string rel = "mods/" + fi.Name; if (fi.Name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && fi.LinkTarget == null && !onDisk.Contains(rel)) plan.Remove.Add(rel); }
        // Largest files come first, so the long downloads start early in the parallel run.
        plan.Files.Sort((a, b) => b.Size.CompareTo(a.Size));
        plan.Remove.Sort(StringComparer.Ordinal);
        // Saving the cache is best effort; a write failure only loses cached hashes.
        try { SaveState(root, cache, ".ixdavan/state.json"); } catch (IOException) { }
        return plan;
    }

    /// <summary>
    /// RunPlanAsync checks the 404 and 401/403 message texts to decide whether to skip a file or
    /// stop, so rewording these changes retry behaviour.
    /// </summary>
    static LauncherException HttpError(HttpStatusCode s) => (int) s switch
    {
        401 or 403 => new("Нет доступа к файлам сборки"),
        404 => new("Файл не найден на сервере — сборка обновляется, попробуйте позже"),
        var x => new($"Сервер ответил {x}"),
    };

    /// <summary>
    /// 64 &lt;&lt; 20 = 67,108,864 bytes (64 MiB).
    /// </summary>
    const long MaxManifestBytes = 64L << 20;
    public static async Task<Manifest> FetchManifestAsync(HttpClient http, Uri url, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode) throw HttpError(resp.StatusCode);
        // Rejects an oversized manifest early. The read loop checks again because Content-Length
        // may be absent.
        if (resp.Content.Headers.ContentLength is > MaxManifestBytes) throw new LauncherException("Манифест слишком большой");
        using var buf = new MemoryStream();
        using (Stream s = await resp.Content.ReadAsStreamAsync(ct))
        {
            byte[] chunk = new byte[65536];
            int n;
            while ((n = await s.ReadAsync(chunk, ct)) > 0) { buf.Write(chunk, 0, n); if (buf.Length > MaxManifestBytes) throw new LauncherException("Манифест слишком большой"); }
        }
        buf.Position = 0;
        try
        {
            Manifest m = JsonSerializer.Deserialize<Manifest>(buf, JsonCtx.Default.Manifest) ?? throw new LauncherException("Пустой манифест");
            // A null file list becomes empty so MakePlan can iterate it.
            return m with { Files = m.Files ?? [] };
        }
        catch (JsonException e) { throw new LauncherException("Манифест повреждён: " + e.Message); }
    }

    internal static async Task DownloadFileAsync(HttpClient http, Uri filesBase, string root, PlanFile f, Action<long> onBytes, CancellationToken ct)
    {
        string dst = PathUtil.Join(root, f.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        if (!PathUtil.IsInside(root, dst)) throw new LauncherException("Путь выходит за пределы папки игры: " + f.Path);
        string part = dst + ".part";
        // The length of an existing ".part" file is the resume offset. If it is longer than
        // expected, it is stale and discarded.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have > f.Size) { File.Delete(part); have = 0; }
        // When the part already holds exactly Size bytes, the network is skipped and the file goes
        // straight to the hash check. A zero-size file is always requested.
        if (have < f.Size || f.Size == 0)
        {
            // An absolute Url on the plan file wins. Otherwise UrlPath is resolved against
            // filesBase, which must then be non-null.
            using var req = new HttpRequestMessage(HttpMethod.Get, f.Url ?? new Uri(filesBase ?? throw new ArgumentNullException(nameof(filesBase)), f.UrlPath));
            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
            using HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // A 416 status means the resume offset was rejected, so the partial file is
                // dropped and the next attempt starts from zero.
                if ((int) resp.StatusCode == 416) File.Delete(part);
                throw new LauncherException(f.Path + ": " + HttpError(resp.StatusCode).Message);
            }
            // Only a 206 continues the partial file. A 200 carries the whole body, so writing
            // restarts at offset 0 with FileMode.Create.
            if ((int) resp.StatusCode != 206 || have == 0) have = 0;
            // Reports the bytes already held once so progress includes them. The caller rolls back
            // everything reported if the attempt fails.
            onBytes(have);
            await using var outS = new FileStream(part, have == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 65536, true);
            await using Stream inS = await resp.Content.ReadAsStreamAsync(ct);
            byte[] buf = new byte[65536];
            long got = have; int n;
            while ((n = await inS.ReadAsync(buf, ct)) > 0)
            {
                got += n;
                if (got > f.Size) { outS.Close(); File.Delete(part); throw new LauncherException(f.Path + ": сервер прислал больше данных, чем ожидалось"); }
                await outS.WriteAsync(buf.AsMemory(0, n), ct);
                onBytes(n);
            }
            await outS.FlushAsync(ct);
            // A short body leaves the ".part" file in place, so the next attempt resumes with a
            // Range request.
            if (got != f.Size) throw new LauncherException(f.Path + ": файл получен не полностью");
        }
        else onBytes(have);
        // On a hash mismatch the part is deleted, so a retry downloads the file from scratch.
        if (await Task.Run(() => HashFile(part, f.Hash), ct) != f.Hash) { File.Delete(part); throw new LauncherException(f.Path + ": контрольная сумма не совпала, файл будет скачан заново"); }
        if (Directory.Exists(dst)) throw new LauncherException(f.Path + ": на месте файла лежит папка");
        File.Move(part, dst, true);
        if (f.Exec) MakeExecutable(dst);
    }

    /// <summary>После успешной закачки: обновить кэш свежими хешами, удалить лишние jar-файлы. Ошибка — исключение.</summary>
    public static async Task<Progress> RunPlanAsync(HttpClient http, Uri filesBase, string root, Plan plan, Action<Progress> onProgress, CancellationToken ct, string stateFile = ".ixdavan/state.json", int streams = 8)
    {
        Directory.CreateDirectory(root);
        // The root is resolved through a symlink to its final target, and every later path is
        // joined to localRoot.
        var localRoot = Path.GetFullPath((new DirectoryInfo(root).ResolveLinkTarget(true)?.FullName) ?? root);
        var sw = Stopwatch.StartNew();
        long doneBytes = 0;
        int doneFiles = 0;
        string current = "";
        long lastEmit = -1000;
        long total = plan.DownloadBytes;

        // Workers share one throttle, allowing at most one report per 150 ms; force bypasses it.
        void Emit(bool force)
        {
            long now = sw.ElapsedMilliseconds;
            if (!force && now - Interlocked.Read(ref lastEmit) < 150) return;
            Interlocked.Exchange(ref lastEmit, now);
            // Bytes are clamped to total so the reported progress never goes past it.
            onProgress(new(Volatile.Read(ref doneFiles), plan.Files.Count, Math.Min(Interlocked.Read(ref doneBytes), total), total, Volatile.Read(ref current), sw.Elapsed, 0));
        }

        Emit(true);

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        LauncherException failed = null;

        // Each file gets up to three attempts, with delays of 500 ms and then 1000 ms between
        // them.
        async ValueTask Work(PlanFile f, CancellationToken token)
        {
            Volatile.Write(ref current, f.Path);
            for (int attempt = 0; ; attempt++)
            {
                // Bytes this attempt added to doneBytes, so a failure can subtract them again.
                long counted = 0;
                // The filter lets a cancellation escape only when the token itself was cancelled.
                // Any other OperationCanceledException, such as an HttpClient timeout, counts as a
                // failed attempt.
                try
                {
                    await DownloadFileAsync(http, filesBase, localRoot, f, n =>
                    {
                        counted += n;
                        Interlocked.Add(ref doneBytes, n);
                        Emit(false);
                    }, token);
                    Interlocked.Increment(ref doneFiles);
                    Emit(false);
                    return;
                }
                catch (Exception e) when (e is not OperationCanceledException || !token.IsCancellationRequested)
                {
                    Interlocked.Add(ref doneBytes, -counted);
                    var le = LauncherException.From(e);
                    // A protected file missing on the server is treated as done, and its size is
                    // added so progress still reaches the total.
                    if (IsProtected(f.Path) && le.Message.Contains("не найден"))
                    {
                        Interlocked.Add(ref doneBytes, f.Size);
                        Interlocked.Increment(ref doneFiles);
                        Emit(false);
                        return;
                    }
                    // The third failure or an access-denied error is fatal. Only the first such
                    // error is kept, and stop cancels the other workers.
                    if (attempt + 1 >= 3 || le.Message.Contains("Нет доступа"))
                    {
                        Interlocked.CompareExchange(ref failed, le, null);
                        stop.Cancel();
                        return;
                    }
                    await Task.Delay(500 * (attempt + 1), token);
                }
            }
        }

        try
        {
            // Up to streams files (default 8) download at once. stop.Token fires on a user cancel
            // or a fatal failure.
            await Parallel.ForEachAsync(plan.Files, new ParallelOptions { MaxDegreeOfParallelism = streams, CancellationToken = stop.Token }, Work);
        }
        catch (OperationCanceledException) when (failed is not null) { }
        catch (OperationCanceledException) { throw new LauncherException("Загрузка отменена"); }
        // A user cancel is reported even if ForEachAsync finished without throwing.
        if (ct.IsCancellationRequested) throw new LauncherException("Загрузка отменена");
        if (failed is not null) throw failed;

        int removed = 0;
        // Only existing files inside localRoot are deleted; missing ones are ignored.
        foreach (string rel in plan.Remove) { string p = PathUtil.Join(localRoot, rel); if (PathUtil.IsInside(localRoot, p) && File.Exists(p)) { File.Delete(p); removed++; } }

        // The state is reloaded from disk, and each downloaded file is recorded with the plan hash
        // and its new mtime, so the next MakePlan accepts it without hashing.
        var cache = LoadState(localRoot, stateFile);
        foreach (PlanFile f in plan.Files)
        {
            var fi = new FileInfo(PathUtil.Join(localRoot, f.Path));
            if (fi.Exists) cache.Files[f.Path] = new(f.Size, MtimeOf(fi), f.Hash);
        }
        foreach (string rel in plan.Remove) cache.Files.Remove(rel);
        SaveState(localRoot, cache, stateFile);

        // The final report gives total for both byte fields.
        var done = new Progress(doneFiles, plan.Files.Count, total, total, "", sw.Elapsed, removed);
        onProgress(done);
        return done;
    }
}
