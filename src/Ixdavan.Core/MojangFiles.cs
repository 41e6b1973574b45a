/*
 * Downloads and checks the files for one Minecraft version from Mojang's public endpoints. The
 * version manifest gives the URL and SHA-1 of the version description. Once its hash is checked,
 * that description is parsed into client, server, library and asset-index entries. The asset index
 * is fetched and checked the same way, and each object it lists becomes an entry stored under its
 * hash. MakePlan drops files already on disk that match, using the state file under .ixdavan, and
 * Content.RunPlanAsync downloads the rest. EnsureAsync runs these steps in that order and returns
 * the paths from PathsFor.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixdavan.Core;

/// <summary>Файлы Mojang: версия, библиотеки и ассеты извлекаются официальными JSON.</summary>
public static class MojangFiles
{
    /// <summary>
    /// Gives the local layout for a version. For version "1.20.1" the jar is
    /// gameDir/versions/1.20.1/1.20.1.jar and server.jar sits in the same folder, while libraries
    /// and assets are shared folders at the game root.
    /// </summary>
    public static MojangPaths PathsFor(string gameDir, string version)
    {
        // Runs before any Path.Combine. A value that PathUtil.Segments splits into zero or several
        // segments throws, so the version must be exactly one path segment.
        CheckId(version, "версия");
        var dir = Path.Combine(gameDir, "versions", version);
        return new MojangPaths(
            Path.Combine(dir, version + ".json"),
            Path.Combine(dir, version + ".jar"),
            Path.Combine(dir, "server.jar"),
            Path.Combine(gameDir, "libraries"),
            Path.Combine(gameDir, "assets"));
    }

    /// <summary>
    /// Requires exactly 40 ASCII hex characters in either case. Null fails the pattern and returns
    /// false.
    /// </summary>
    internal static bool ValidSha1(string? s) => s is { Length: 40 } && s.All(char.IsAsciiHexDigit);

    private static void CheckId(string value, string label)
    {
        if (PathUtil.Segments(value).Length != 1)
            throw new LauncherException("Некорректная " + label + " Minecraft: " + value, false, null);
    }

    /// <summary>
    /// Any architecture name not listed here returns false, so a rule with that os.arch is skipped
    /// as not applying.
    /// </summary>
    private static bool ArchMatches(string arch, Architecture machine) =>
        arch.ToLowerInvariant() switch
        {
            "x86" => machine == Architecture.X86,
            "x86_64" or "amd64" or "x64" => machine == Architecture.X64,
            "arm64" or "aarch64" => machine == Architecture.Arm64,
            _ => false,
        };

    /// <summary>Применяет правила Mojang: allow/disallow и фильтры систем применяются последовательно.</summary>
    internal static bool Allowed(JsonElement node, string osName, Architecture machine)
    {
        // A node with no rules array is always allowed.
        if (!node.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Array) return true;
        // Starts as denied, and each applicable rule overwrites the result, so the last applicable
        // rule wins. Example: [allow, disallow with os.name "osx"] gives true for "windows", where
        // the second rule is skipped, and false for "osx".
        var allowed = false;
        foreach (var rule in rules.EnumerateArray())
        {
            if (rule.TryGetProperty("features", out _)) continue; // правила с features не относятся к обычному запуску
            if (rule.TryGetProperty("os", out var os))
            {
                // A non-matching os filter skips the rule entirely; it does not invert the rule's
                // action.
                if (os.TryGetProperty("name", out var n) && n.GetString() != osName) continue;
                if (os.TryGetProperty("arch", out var a) && !ArchMatches(a.GetString() ?? "", machine)) continue;
            }
            // Any action other than "allow", including a missing one, counts as disallow.
            allowed = rule.TryGetProperty("action", out var act) && act.GetString() == "allow";
        }
        return allowed;
    }

    /// <summary>
    /// Returns null when the node is not an object or lacks url, sha1 or size, so the caller can
    /// treat the artifact as absent. If those fields are present but malformed, it throws instead.
    /// </summary>
    private static MojangFile? Download(JsonElement artifact, string relativePath)
    {
        if (artifact.ValueKind != JsonValueKind.Object ||
            !artifact.TryGetProperty("url", out var u) || !artifact.TryGetProperty("sha1", out var h) ||
            !artifact.TryGetProperty("size", out var s))
            return null;
        var sha = h.GetString();
        // Accepts only absolute http or https URLs and a non-negative 64-bit size.
        if (!ValidSha1(sha) || !Uri.TryCreate(u.GetString(), UriKind.Absolute, out var url) ||
            url.Scheme is not ("https" or "http") || !s.TryGetInt64(out var size) || size < 0)
            throw new LauncherException("Некорректный файл в описании версии: " + relativePath, false, null);
        // The hash is lowercased so every entry carries one canonical form.
        return new MojangFile(PathUtil.Normalize(relativePath), size, sha!.ToLowerInvariant(), url);
    }

    /// <summary>Берёт из описания версии клиент, сервер, библиотеки текущей системы и ресурсы.</summary>
    internal static (List<MojangFile> Files, MojangFile AssetIndex) ParseVersion(
        byte[] json, string version, string osName, Architecture machine)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var files = new List<MojangFile>();
        var basePath = "versions/" + version + "/";
        // A missing client or server entry throws here. An exception that Download raises for
        // malformed fields propagates unchanged.
        if (!root.TryGetProperty("downloads", out var dl) ||
            !dl.TryGetProperty("client", out var c) || Download(c, basePath + version + ".jar") is not { } client ||
            !dl.TryGetProperty("server", out var srv) || Download(srv, basePath + "server.jar") is not { } server)
            throw new LauncherException("В описании Minecraft " + version + " нет клиента или сервера");
        files.Add(client);
        files.Add(server);

        // Libraries that fail their rules, or that lack downloads.artifact.path, are skipped
        // without error. So are entries with an empty path or an artifact that Download returns
        // null for.
        if (root.TryGetProperty("libraries", out var libs) && libs.ValueKind == JsonValueKind.Array)
            foreach (var lib in libs.EnumerateArray())
                if (Allowed(lib, osName, machine) &&
                    lib.TryGetProperty("downloads", out var dls) && dls.TryGetProperty("artifact", out var art) &&
                    art.TryGetProperty("path", out var p))
                {
                    var path = p.GetString();
                    if (path is { Length: > 0 } && Download(art, "libraries/" + path) is { } lf) files.Add(lf);
                }

        if (!root.TryGetProperty("assetIndex", out var ai) ||
            !ai.TryGetProperty("id", out var idNode) || idNode.GetString() is not { } assetId)
            throw new LauncherException("В описании Minecraft " + version + " нет индекса ресурсов");
        // The asset id becomes a file name under assets/indexes, so it must be a single path
        // segment.
        CheckId(assetId, "версия ресурсов");
        var index = Download(ai, "assets/indexes/" + assetId + ".json") ??
                    throw new LauncherException("В описании Minecraft " + version + " нет индекса ресурсов");
        return (files, index);
    }

    /// <summary>Список ресурсов в индексе: каждый по хэшу в общую папку ассетов.</summary>
    internal static List<MojangFile> ParseAssetIndex(byte[] json, Uri resources)
    {
        using var doc = JsonDocument.Parse(json);
        var files = new List<MojangFile>();
        // A document without an objects map yields an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("objects", out var objects) || objects.ValueKind != JsonValueKind.Object)
            return files;
        foreach (var prop in objects.EnumerateObject())
        {
            // Entries whose hash or size is missing, non-integer or negative are skipped silently.
            // A present but malformed hash throws on the next lines.
            if (!prop.Value.TryGetProperty("hash", out var hNode) ||
                !prop.Value.TryGetProperty("size", out var sNode) || !sNode.TryGetInt64(out var size) || size < 0)
                continue;
            var sha = hNode.GetString();
            if (!ValidSha1(sha)) throw new LauncherException("Некорректный хэш ресурса " + prop.Name);
            sha = sha!.ToLowerInvariant();
            // Objects are stored and fetched by hash prefix. For example, a hash starting "ab12"
            // goes to assets/objects/ab/<hash> and is fetched relative to the resources base as
            // ab/<hash>. The base needs a trailing slash for that relative resolution to append
            // rather than replace its last segment.
            files.Add(new MojangFile("assets/objects/" + sha[..2] + "/" + sha, size, sha,
                new Uri(resources, sha[..2] + "/" + sha)));
        }
        return files;
    }

    /// <summary>Часть манифеста Mojang об одной версии: адрес её описания и контрольная сумма.</summary>
    internal static (Uri Url, string Sha1) FindVersion(byte[] manifestJson, string version)
    {
        using var doc = JsonDocument.Parse(manifestJson);
        // The first entry with a matching id, an absolute URL and a valid hash wins. Same-id
        // entries with a bad URL or hash are passed over, and if none qualifies the method throws.
        if (doc.RootElement.TryGetProperty("versions", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var node in list.EnumerateArray())
                if (node.TryGetProperty("id", out var id) && id.GetString() == version &&
                    node.TryGetProperty("url", out var u) && Uri.TryCreate(u.GetString(), UriKind.Absolute, out var url) &&
                    node.TryGetProperty("sha1", out var h) && ValidSha1(h.GetString()))
                    return (url, h.GetString()!.ToLowerInvariant());
        throw new LauncherException("Mojang не знает версию Minecraft " + version);
    }

    /// <summary>По списку загрузок отбирает то, чего на диске нет или оно изменилось (проверяет тем же способом, что и обычная загрузка).</summary>
    internal static Plan MakePlan(string gameDir, IEnumerable<MojangFile> files, bool deep)
    {
        var plan = new Plan();
        // The cached state is passed to every Content.Matches call and written back after the
        // loop, using the same file that RunPlanAsync is given.
        var cache = Content.LoadState(gameDir, ".ixdavan/mojang-state.json");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in files)
        {
            // Duplicate paths are planned once, and the first occurrence wins.
            if (!seen.Add(f.Path)) continue;
            // Files that match are only counted. The rest add their size to DownloadBytes and join
            // the plan with their URL.
            if (Content.Matches(f.Path, PathUtil.Join(gameDir, f.Path), f.Size, f.Sha1, cache, deep)) { plan.UpToDate++; continue; }
            plan.DownloadBytes += f.Size;
            plan.Files.Add(new PlanFile(f.Path, f.Size, "", f.Sha1, false, f.Url));
        }
        // Sorts largest first.
        plan.Files.Sort((a, b) => b.Size.CompareTo(a.Size));
        // An IOException while saving is ignored, and the plan is still returned.
        try { Content.SaveState(gameDir, cache, ".ixdavan/mojang-state.json"); } catch (IOException) { /* кэш не обязателен */ }
        return plan;
    }

    private static async Task<byte[]> GetBytesAsync(HttpClient http, Uri url, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode) throw new LauncherException($"Mojang ответил {(int)resp.StatusCode}: {url.AbsolutePath}");
        // The 64 MiB cap is checked against the declared length and again while reading. The
        // second check covers responses that declare no length or send more than they declare.
        if (resp.Content.Headers.ContentLength > 64L * 1024 * 1024) throw new LauncherException("Слишком большой ответ Mojang");
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[64 * 1024];
        int n;
        while ((n = await stream.ReadAsync(buf, ct)) > 0)
        {
            ms.Write(buf, 0, n);
            if (ms.Length > 64L * 1024 * 1024) throw new LauncherException("Слишком большой ответ Mojang");
        }
        return ms.ToArray();
    }

    /// <summary>Загружает файл Mojang и проверяет контрольную сумму версии.</summary>
    private static async Task<byte[]> FetchVerifiedAsync(HttpClient http, string root, MojangFile f, CancellationToken ct)
    {
        var local = PathUtil.Join(root, f.Path);
        // An existing file whose SHA-1 matches is returned without any network request.
        if (File.Exists(local))
        {
            var have = await File.ReadAllBytesAsync(local, ct);
            if (Convert.ToHexString(SHA1.HashData(have)).Equals(f.Sha1, StringComparison.OrdinalIgnoreCase)) return have;
        }
        var data = await GetBytesAsync(http, f.Url, ct);
        // A downloaded hash mismatch throws before anything is written to disk.
        if (!Convert.ToHexString(SHA1.HashData(data)).Equals(f.Sha1, StringComparison.OrdinalIgnoreCase))
            throw new LauncherException(f.Path + ": контрольная сумма не совпала");
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        if (!PathUtil.IsInside(root, local)) throw new LauncherException("Путь выходит за пределы папки игры: " + f.Path);
        // Writes to a .tmp file and then moves it over the target, so the final path never holds a
        // partially written file.
        await File.WriteAllBytesAsync(local + ".tmp", data, ct);
        File.Move(local + ".tmp", local, true);
        return data;
    }

    /// <summary>Загружает клиент, сервер, библиотеки и официальные ресурсы версии Minecraft.</summary>
    public static async Task<MojangPaths> EnsureAsync(HttpClient http, string gameDir, string version,
        Action<Progress> onProgress, CancellationToken ct = default, Uri? manifestUrl = null, Uri? resourcesUrl = null)
    {
        var paths = PathsFor(gameDir, version);
        var manifest = await GetBytesAsync(http, manifestUrl ?? new Uri("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json"), ct);
        var (verUrl, verSha) = FindVersion(manifest, version);
        // Size 0 is passed because only the hash matters in FetchVerifiedAsync. The manifest's
        // hash protects the description.
        var verBytes = await FetchVerifiedAsync(http, gameDir,
            new MojangFile("versions/" + version + "/" + version + ".json", 0, verSha, verUrl), ct);

        List<MojangFile> files;
        MojangFile assetIndexFile;
        // Library rules are always evaluated for "windows", whatever the host OS, while the
        // architecture is the real one. JSON errors are wrapped in LauncherException.
        try { (files, assetIndexFile) = ParseVersion(verBytes, version, "windows", RuntimeInformation.OSArchitecture); }
        catch (JsonException e) { throw new LauncherException("Описание версии Minecraft повреждено: " + e.Message); }

        // The asset index is fetched and checked before parsing, unlike the objects it lists,
        // which go through the plan.
        var indexBytes = await FetchVerifiedAsync(http, gameDir, assetIndexFile, ct);
        try { files.AddRange(ParseAssetIndex(indexBytes, resourcesUrl ?? new Uri("https://resources.download.minecraft.net/"))); }
        catch (JsonException e) { throw new LauncherException("Индекс ресурсов Minecraft повреждён: " + e.Message); }

        // The plan is built on the thread pool because Content.Matches may read local files, and
        // the deep flag is false.
        var plan = await Task.Run(() => MakePlan(gameDir, files, false), ct);
        // Downloads only the planned files, using the same state file that MakePlan loaded and
        // saved.
        await Content.RunPlanAsync(http, null, gameDir, plan, onProgress, ct, ".ixdavan/mojang-state.json", 16);
        return paths;
    }
}
