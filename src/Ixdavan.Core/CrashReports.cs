using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixdavan.Core;

public static class CrashReports
{
    public static string Dir(string gameDir) => Path.Combine(gameDir, "crash-reports");

    static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    static readonly char[] NameEnd = { '/', '\\', '"', '\'', '\n', '\r', ')', ']', ',', ';' };

    /// <summary>
    /// On by default; <c>HORIZON_CRASH_UPLOAD=0</c> (also off/none/false) turns it off this session. The
    /// CLI flag arrives as <c>ixdavanCrashReports</c> in the launcher's <c>horizon-extras.txt</c>.
    /// </summary>
    public static bool Enabled(string gameDir) => SwitchAllows(Environment.GetEnvironmentVariable("HORIZON_CRASH_UPLOAD")) && ExtrasAllow(gameDir);

    /// <summary>
    /// A missing variable gives null, which falls through to "not one of the off words", so uploads
    /// stay on unless the variable says otherwise.
    /// </summary>
    internal static bool SwitchAllows(string? value) => value?.Trim().ToLowerInvariant() is not ("0" or "off" or "none" or "false");

    internal static bool ExtrasAllow(string gameDir)
    {
        string text;
        // A missing or unreadable extras file counts as allowed.
        try { text = File.ReadAllText(Path.Combine(gameDir, "horizon-extras.txt")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
        var allow = true;
        // Later lines win, so the last ixdavanCrashReports line decides; values other than exactly
        // "true" or "false" leave the current choice alone. Splitting on '\n' leaves a '\r' that
        // Trim removes.
        foreach (var raw in text.Split('\n'))
        {
            var colon = raw.IndexOf(':');
            if (colon < 0 || raw[..colon].Trim() != "ixdavanCrashReports") continue;
            switch (raw[(colon + 1)..].Trim())
            {
                case "true": allow = true; break;
                case "false": allow = false; break;
            }
        }
        return allow;
    }

    /// <summary>Anything unreadable is 0 (due now), which can only ever re-check a file.</summary>
    internal static long Num(JsonNode? node)
    {
        // TryGetValue on a JSON double like 1.5 gives false, so a fraction reads as 0.
        try { return node is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0; }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return 0; }
    }

    internal static JsonObject Done(JsonObject root)
    {
        var done = root["done"] as JsonObject;
        if (done is not null) return done;
        done = new JsonObject();
        root["done"] = done;
        return done;
    }

    /// <summary>A missing or corrupt file becomes a fresh state. Losing it only causes a re-send, which
    /// the server dedups.</summary>
    public static JsonObject LoadState(string dir)
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllBytes(Path.Combine(dir, ".ixdavan-sent.json")))
                is JsonObject obj) return obj;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // Version 1 with no failures and retryAt 0 means uploads are due at once.
        return new JsonObject { ["v"] = 1, ["done"] = new JsonObject(), ["failures"] = 0, ["retryAt"] = 0 };
    }

    public static void SaveState(string dir, JsonObject state)
    {
        if (Num(state["v"]) < 1) state["v"] = 1;
        var done = Done(state);
        // Forget ones that are no longer on disk.
        foreach (var key in done.Select(kv => kv.Key).ToList()) if (!File.Exists(Path.Combine(dir, key))) done.Remove(key);
        var target = Path.Combine(dir, ".ixdavan-sent.json");
        // The process id keeps two launchers from writing the same temp file, and the move below
        // replaces the state in one step, so a reader never sees a half-written file.
        var tmp = $"{target}.tmp-{Environment.ProcessId}";
        File.WriteAllText(tmp, state.ToJsonString(), new UTF8Encoding(false));
        try { File.Move(tmp, target, overwrite: true); }
        catch { try { File.Delete(tmp); } catch (Exception) { } throw; }
    }

    /// <summary>
    /// The queue's whole write path in one place: load, change, save, give up quietly.
    /// </summary>
    internal static void UpdateState(string dir, Action<JsonObject> change)
    {
        try { var node = LoadState(dir); change(node); SaveState(dir, node); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static bool IsSent(string dir, string fileName) =>
        Done(LoadState(dir))[fileName] is JsonObject entry && entry["result"] is { } result &&
        result.GetValueKind() == JsonValueKind.String && result.GetValue<string>() is "sent" or "duplicate";

    /// <summary>
    /// The shift is clamped to 20 so it cannot overflow, and the cap holds retries at one day:
    /// failures 1 gives 60 s, 2 gives 120 s, 3 gives 240 s, and from 12 on (60 &lt;&lt; 11 =
    /// 122880) the cap of 86400 wins. Zero or negative failures also give 60 s.
    /// </summary>
    internal static long BackoffSecs(long failures) => Math.Min(60L << (int)Math.Clamp(failures - 1, 0, 20), 86400);

    /// <summary>
    /// Looks like a file the game wrote: the report's marker line, then a line end or nothing.
    /// </summary>
    public static bool IsHorizonReport(string path)
    {
        const string Marker = "---- Horizon Crash Report ----";
        // Two bytes past the marker are enough to tell "\n", "\r\n" or end of file from a longer
        // first line.
        var head = new byte[Marker.Length + 2];
        int got = 0;
        try
        {
            using var input = File.OpenRead(path);
            while (got < head.Length) { var n = input.Read(head, got, head.Length - got); if (n <= 0) break; got += n; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        var marker = Encoding.ASCII.GetBytes(Marker);
        if (got < marker.Length || !head.AsSpan(0, marker.Length).SequenceEqual(marker)) return false;
        var rest = head.AsSpan(marker.Length, got - marker.Length);
        // A file that is only the marker also counts; any other byte after it means a different
        // first line.
        return rest.Length == 0 || rest[0] == '\n' || rest.StartsWith("\r\n"u8);
    }

    public static List<string> Pending(string dir, JsonObject state, DateTime nowUtc)
    {
        var done = Done(state);
        var oldest = nowUtc - MaxAge;
        var found = new List<(string Name, string Path)>();
        try
        {
            if (!Directory.Exists(dir)) return new();
            foreach (var file in Directory.EnumerateFiles(dir, "crash-*.txt"))
            {
                var name = Path.GetFileName(file);
                // Only the two logs the game writes.
                if (!name.StartsWith("crash-", StringComparison.OrdinalIgnoreCase)) continue;
                if (!name.EndsWith("-client.txt", StringComparison.OrdinalIgnoreCase) &&
                    !name.EndsWith("-server.txt", StringComparison.OrdinalIgnoreCase)) continue;
                if (done.ContainsKey(name)) continue;
                var info = new FileInfo(file);
                // Reports over 1 MiB or older than 14 days are skipped without being marked done,
                // so they are looked at again on each pass.
                if (info.Length > 1024 * 1024 || info.LastWriteTimeUtc < oldest || !IsHorizonReport(file)) continue;
                found.Add((name, file));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Ordinal descending on the name picks the newest when names carry a sortable stamp; at
        // most five go out per pass.
        return found.OrderByDescending(f => f.Name, StringComparer.Ordinal).Take(5).Select(f => f.Path).ToList();
    }

    /// <summary>The most recent report the game announced it wrote, as a file name without its path.</summary>
    public static string? SavedName(IReadOnlyList<LogLine> log)
    {
        const string Marker = "Horizon: crash report saved to ";
        foreach (var line in log.AsEnumerable().Reverse())
            if (line.Text.StartsWith(Marker, StringComparison.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(line.Text[Marker.Length..].Trim());
                return name is { Length: > 0 } ? name : null;
            }
        return null;
    }

    /// <summary>Name prefix of the notes kept for runs that exited without a crash report.</summary>
    const string ExitMarker = ".ixdavan-exit-";

    public static string? FindReport(IReadOnlyList<LogLine> log, string dir, DateTime startedUtc)
    {
        // The report the game named in its log comes first.
        var saved = SavedName(log);
        // Only a name starting with "crash-" is trusted, since the log text is matched loosely and
        // GetFileName already dropped any folder part.
        if (saved is { } name && name.StartsWith("crash-", StringComparison.OrdinalIgnoreCase))
        {
            var named = Path.Combine(dir, name);
            if (File.Exists(named) && IsHorizonReport(named)) return named;
        }
        try
        {
            if (!Directory.Exists(dir)) return null;
            // Otherwise the newest report written since this run started.
            return Directory.EnumerateFiles(dir, "crash-*.txt")
                .Where(f => File.GetLastWriteTimeUtc(f) >= startedUtc && IsHorizonReport(f))
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Keeps the text of an exit without a crash report as a note, then prunes the notes.</summary>
    public static void SaveExit(string dir, string text, DateTime nowUtc)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var stamp = new DateTimeOffset(nowUtc).ToUnixTimeSeconds();
            var path = Path.Combine(dir, $"{ExitMarker}{stamp}.json");
            var n = 1;
            // Two exits in the same second get -1, -2 suffixes instead of overwriting a note.
            while (File.Exists(path))
            {
                path = Path.Combine(dir, $"{ExitMarker}{stamp}-{n}.json");
                n++;
            }
            File.WriteAllText(path, text, new UTF8Encoding(false));
            // The write time is set to the given time so PendingExits ages and orders notes by
            // that time, not by when the disk write happened.
            File.SetLastWriteTimeUtc(path, nowUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        PendingExits(dir, nowUtc);
    }

    /// <summary>The newest five notes inside the age window, newest first. All others are deleted.</summary>
    public static List<string> PendingExits(string dir, DateTime nowUtc)
    {
        var oldest = nowUtc - MaxAge;
        var kept = new List<string>();
        try
        {
            if (!Directory.Exists(dir)) return kept;
            var notes = Directory.EnumerateFiles(dir, $"{ExitMarker}*.json")
                .Select(p => (Path: p, Saved: File.GetLastWriteTimeUtc(p)))
                .OrderByDescending(f => f.Saved)
                .ThenByDescending(f => Path.GetFileName(f.Path), StringComparer.Ordinal)
                .ToList();
            foreach (var (file, saved) in notes)
            {
                // Notes are sorted newest first, so anything past the fifth or older than the age
                // window is deleted here.
                if (saved >= oldest && kept.Count < 5) kept.Add(file);
                else { try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return kept;
    }

    /// <summary>Counts one more failed upload and pushes the next retry back.</summary>
    internal static void Failed(string dir, long nowUnix) => UpdateState(dir, s =>
    {
        var failures = Num(s["failures"]) + 1;
        s["failures"] = failures;
        s["retryAt"] = nowUnix + BackoffSecs(failures);
    });

    /// <summary>Home paths and one chosen name become placeholders. <paramref name="loginName"/> is the
    /// game login.</summary>
    public static string Scrub(string text, string? loginName)
    {
        text = UserFolders(text);
        var name = loginName?.Trim();
        // Names shorter than three characters are left alone, since they would match too many path
        // segments.
        return name is { Length: >= 3 } ? UserInPaths(text, name) : text;
    }

    /// <summary>The folder right after a Users or home folder becomes <c>&lt;user&gt;</c>.</summary>
    internal static string UserFolders(string text)
    {
        var result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            var head = FolderHead(text, i);
            if (head is null) { result.Append(text[i++]); continue; }
            var nameEnd = i + head.Length;
            // The user folder ends at the next separator, quote, bracket or line end; with none it
            // runs to the end of the text.
            var end = text.IndexOfAny(NameEnd, nameEnd);
            if (end < 0) end = text.Length;
            result.Append(head);
            // An empty folder name, as in "/home//", keeps the head without a placeholder.
            if (end > nameEnd) result.Append("<user>");
            i = end;
        }
        return result.ToString();
    }

    /// <summary>
    /// The Users or home folder with its separators, as written at <paramref name="at"/>, or null.
    /// </summary>
    static string? FolderHead(string text, int at)
    {
        foreach (var folder in new[] { "Users", "home" })
            foreach (var sep in new[] { "/", "\\\\", "\\" })
            {
                // The doubled backslash covers paths written with JSON or string escaping, and it
                // is tried before the single one so the whole pair is matched.
                var head = sep + folder + sep;
                if (text.AsSpan(at).StartsWith(head, StringComparison.OrdinalIgnoreCase)) return head;
            }
        return null;
    }

    /// <summary>Only whole path segments: the name inside a longer word stays.</summary>
    static string UserInPaths(string text, string name)
    {
        bool Sep(string s, int i) => i >= 0 && i < s.Length && s[i] is '/' or '\\';
        var result = new StringBuilder(text.Length);
        int copied = 0, search = 0;
        int at;
        while ((at = text.IndexOf(name, search, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var end = at + name.Length;
            // Both sides must be a slash or backslash, so "bob" is replaced in "/bob/" but not in
            // "/bobby/".
            if (Sep(text, at - 1) && Sep(text, end))
            {
                result.Append(text, copied, at - copied).Append("<user>");
                copied = end;
            }
            // The search moves past every match, replaced or not, so the loop always ends.
            search = end;
        }
        return result.Append(text, copied, text.Length - copied).ToString();
    }

    static int Utf8Len(string s) => Encoding.UTF8.GetByteCount(s);

    /// <summary>
    /// Drops the lines after the first "-- Last " line first, then stack frames from the bottom up,
    /// and cuts the raw text last.
    /// </summary>
    public static string Truncate(string report, int maxBytes = 262_144)
    {
        long size = Utf8Len(report);
        if (size <= maxBytes) return report;
        // Room is kept for the suffix so the final text stays within maxBytes; if the suffix alone
        // is larger, keep is 0.
        var keep = Math.Max(0, maxBytes - Utf8Len("\n[truncated by uploader]"));

        var lines = SplitInclusive(report);
        var body = lines.FindIndex(l => l.StartsWith("-- Last ", StringComparison.Ordinal));
        if (body >= 0)
        {
            var from = body + 1;
            while (size > keep && from < lines.Count) size -= Utf8Len(lines[from++]);
            lines.RemoveRange(body + 1, from - (body + 1));
        }
        while (size > keep)
        {
            // Stack frames are then removed from the last one upward, so the top of each trace
            // stays.
            var frame = lines.FindLastIndex(l => l.StartsWith("\tat ", StringComparison.Ordinal));
            if (frame < 0) break;
            size -= Utf8Len(lines[frame]);
            lines.RemoveAt(frame);
        }
        var output = string.Concat(lines);
        // The raw cut happens only when the line drops were not enough.
        if (Utf8Len(output) > keep) output = CutUtf8(output, keep);
        return output + "\n[truncated by uploader]";
    }

    static List<string> SplitInclusive(string text)
    {
        var result = new List<string>();
        for (int i = 0; i < text.Length;)
        {
            var end = text.IndexOf('\n', i);
            // Each piece keeps its '\n', so joining the pieces gives back the text exactly and
            // byte counts add up.
            end = end < 0 ? text.Length : end + 1;
            result.Add(text[i..end]);
            i = end;
        }
        return result;
    }

    /// <summary>At most <paramref name="maxBytes"/> of UTF-8, without splitting a character.</summary>
    static string CutUtf8(string s, int maxBytes)
    {
        int bytes = 0, i = 0;
        while (i < s.Length)
        {
            // A surrogate pair is two UTF-16 units but one character here and in GetByteCount alike.
            var size = char.IsSurrogatePair(s, i) ? 2 : 1;
            var n = Encoding.UTF8.GetByteCount(s.AsSpan(i, size));
            if (bytes + n > maxBytes) break;
            bytes += n;
            i += size;
        }
        return s[..i];
    }

    /// <summary>
    /// Stands in for a report when the game exited without one: the exit code and the newest 200 log
    /// lines, earlier ones dropped to stay under 256 KB.
    /// </summary>
    public static string ExitText(int code, IReadOnlyList<LogLine> log)
    {
        // The hex form shows negative codes as their 32-bit pattern, for example -1 as 0xFFFFFFFF.
        var head = $"Process exited with code {code} (0x{code:X8}) without a crash report\n\n";
        var lines = log.Skip(Math.Max(0, log.Count - 200)).Select(l => l.Text + "\n").ToList();
        // 64 bytes are left spare for the "[earlier lines dropped by uploader]" line, so the
        // result stays under 256 KiB.
        var roomForBody = 262_144 - Utf8Len(head) - 64;
        var bodyLen = lines.Sum(l => (long)Utf8Len(l));
        var dropped = 0;
        while (bodyLen > roomForBody && dropped < lines.Count) bodyLen -= Utf8Len(lines[dropped++]);
        return head + (dropped > 0 ? "[earlier lines dropped by uploader]\n" : "") + string.Concat(lines.Skip(dropped));
    }

    /// <summary>Up to 96 ASCII letters, digits, '_', '.' or '-'.</summary>
    public static bool ValidFileName(string name) =>
        name.Length is > 0 and <= 96 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '.' or '-');

    public static string Sha256Hex(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static string Body(string kind, string text, string? fileName, string? fileSha256, string? player, int? exitCode)
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            json.WriteStartObject();
            json.WriteNumber("schema", 1);
            json.WriteString("source", "launcher");
            json.WriteString("kind", kind);
            if (fileName is not null) json.WriteString("fileName", fileName);
            if (fileSha256 is not null) json.WriteString("fileSha256", fileSha256);
            // The hash is of the text as sent, after scrubbing and trimming, which is separate
            // from fileSha256.
            json.WriteString("sha256", Sha256Hex(Encoding.UTF8.GetBytes(text)));
            if (player is not null) json.WriteString("player", player);
            if (exitCode is { } code) json.WriteNumber("exitCode", code);
            json.WriteString("launcherVersion", Settings.Version);
            json.WriteString("os", System.Runtime.InteropServices.RuntimeInformation.OSDescription +
                $" ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()})");
            json.WriteString("text", text);
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>2xx with "duplicate" still counts as delivered; 400, 413 and 422 are rejections.</summary>
    public static CrashOutcome Classify(int status, string body)
    {
        JsonObject? node = null;
        bool Flag(string key) => node?[key] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
        try { node = JsonNode.Parse(body) as JsonObject; } catch (Exception ex) when (ex is JsonException or ArgumentException) { }
        // A body flag of "rejected" wins over any status code.
        if (Flag("rejected")) return new(CrashResult.Rejected);
        if (status is >= 200 and < 300)
        {
            // Only a JSON number is taken as the id; a number that does not fit a long becomes 0
            // through Num.
            var id = node?["id"] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? (long?)Num(v) : null;
            return new(CrashResult.Sent, id, Flag("duplicate"));
        }
        if (status is 400 or 413 or 422) return new(CrashResult.Rejected);
        // Anything else, including 5xx and other 4xx, counts as a failure that can be retried.
        return new(CrashResult.Retry, null, false, $"HTTP {status}");
    }
}
