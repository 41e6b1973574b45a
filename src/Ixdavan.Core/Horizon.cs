/*
 * Locates the Horizon client under an install root and prepares the resources it needs. The layout
 * is horizon/<platform>/ for horizon.exe and PIN.edn, and horizon/resources/<version> for
 * resources. CheckAsync compares the pin with the copy that prepare leaves in its output folder.
 * When they differ, PrepareAsync runs horizon.exe prepare with the paths from PrepareArgs and
 * reads stdout through Event, which turns JSON lines into PrepareEvents. BuildArgs then gives the
 * game's command line, and SessionJson gives the session text that is sent on stdin. ClientEnv is
 * set on the prepare process here and is public so the client start can use it too.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixdavan.Core;

/// <summary>Клиент Horizon: раскладка файлов, проверка ресурсов, prepare и аргументы запуска.</summary>
public static class Horizon
{
    static string PlatformDir(string root) => Path.Combine(root, "horizon", Content.Platform);

    public static string ClientPath(string root) => Path.Combine(PlatformDir(root), "horizon.exe");
    public static string PreparePath(string root) => Path.Combine(PlatformDir(root), "PIN.edn");
    public static bool IsInstalled(string dir) => File.Exists(ClientPath(dir));
    /// <summary>
    /// Resources sit beside the platform folders, not inside one, so they don't change with the
    /// platform.
    /// </summary>
    public static string ResourcesDir(string root, string version) => Path.Combine(root, "horizon", "resources", version);

    /// <summary>The manifest ships the client for this platform.</summary>
    public static bool Available(Manifest m) => m.Files.Any(f =>
        string.Equals(f.ContentRoot.Trim('/'), "horizon", StringComparison.OrdinalIgnoreCase) &&
        f.TargetRelativePath == $"horizon/{Content.Platform}/horizon.exe" &&
        (string.IsNullOrEmpty(f.Os) || f.Os.Equals(Content.Platform, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// RUST_BACKTRACE=1 makes a panicking Rust program print a backtrace to stderr, which reaches
    /// the log here.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ClientEnv { get; } =
        new Dictionary<string, string> { ["RUST_BACKTRACE"] = "1" };

    /// <summary>Prepare leaves a copy of the pin in its output; the same bytes mean it is current.</summary>
    public static async Task<bool> CheckAsync(string pin, string outDir, Action<LogLine> log, CancellationToken ct)
    {
        var copy = Path.Combine(outDir, "PIN.edn");
        var ready = false;
        if (File.Exists(copy))
        {
            // The pin is read only when the copy exists, so a missing pin throws here instead of
            // returning false.
            byte[] want = await File.ReadAllBytesAsync(pin, ct), have = await File.ReadAllBytesAsync(copy, ct);
            // The check is byte for byte, so a pin that differs only in whitespace or line endings
            // still counts as outdated.
            ready = want.AsSpan().SequenceEqual(have);
        }
        log(new LogLine(false, ready ? "Ресурсы Horizon актуальны" : "Ресурсы Horizon устарели — нужна подготовка"));
        return ready;
    }

    /// <summary>The folder that holds bin/ of the java executable.</summary>
    public static string JavaHome(string java) => Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(java)))!;

    public static List<string> PrepareArgs(string outDir, MojangPaths m, string javaHome) =>
    [
        "--out", outDir,
        "--version-json", m.VersionJson,
        "--client-jar", m.ClientJar,
        "--server-jar", m.ServerJar,
        "--libraries", m.LibrariesDir,
        "--assets", m.AssetsDir,
        "--java-home", javaHome,
    ];

    /// <summary>
    /// Runs "horizon.exe prepare --pin PIN args" beside the pin. JSON lines on stdout are progress
    /// events; everything else goes to the log.
    /// </summary>
    public static async Task PrepareAsync(string pin, IEnumerable<string> args, Action<PrepareEvent> onEvent,
        Action<LogLine> log, CancellationToken ct)
    {
        // horizon.exe is taken from the pin's folder rather than from ClientPath, so the two must
        // sit side by side, as PreparePath places them.
        var dir = Path.GetDirectoryName(Path.GetFullPath(pin))!;
        var psi = new ProcessStartInfo(Path.Combine(dir, "horizon.exe"))
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Each element is passed as its own argument, in the order "prepare --pin <pin>" followed
        // by the caller's args, with no shell quoting.
        foreach (var a in (string[])["prepare", "--pin", pin, ..args]) psi.ArgumentList.Add(a);
        foreach (var (k, v) in ClientEnv) psi.Environment[k] = v;
        // Holds the error text from the newest event that had one; after a non-zero exit it
        // replaces the generic exit-code message.
        string? lastError = null;
        using var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            if (Event(e.Data) is { } ev)
            {
                // A later error overwrites an earlier one: events with "A" and then "B", followed
                // by exit code 1, throw with "B".
                if (ev.Error != null) lastError = ev.Error;
                onEvent(ev);
            }
            else log(new LogLine(false, e.Data));
        };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) log(new LogLine(true, e.Data)); };
        try { p.Start(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            throw new LauncherException($"Не удалось запустить Horizon: {e.Message}", false, e);
        }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Cancellation ends the wait, but not the process itself, so the next step kills it.
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            // The whole tree is killed so that no children outlive a cancelled prepare, and the
            // cancellation is then rethrown to the caller.
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        if (p.ExitCode != 0)
            throw new LauncherException(lastError ?? $"Подготовка Horizon завершилась с кодом {p.ExitCode}");
    }

    static PrepareEvent? Event(string line)
    {
        // Only lines whose first non-blank character is '{' are parsed; every other line goes to
        // the log.
        if (!line.TrimStart().StartsWith('{')) return null;
        try
        {
            // A JSON object without any of the three keys counts as plain output;
            // {"level":"info"}, for example, goes to the log.
            if (JsonNode.Parse(line) is not JsonObject o ||
                !(o.ContainsKey("fraction") || o.ContainsKey("message") || o.ContainsKey("error"))) return null;
            // A field is kept only if its value has the expected type; {"fraction":"0.5"} yields a
            // null Fraction because a JSON string is not read as a double.
            return new PrepareEvent(
                o["fraction"] is JsonValue f && f.TryGetValue<double>(out var x) ? x : null,
                o["message"] is JsonValue m && m.TryGetValue<string>(out var msg) ? msg : null,
                o["error"] is JsonValue er && er.TryGetValue<string>(out var err) ? err : null);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The client reads this from stdin, so the token stays off the command line.</summary>
    public static string SessionJson(string nick, string uuid, string token, string authRoot) =>
        new JsonObject { ["username"] = nick, ["uuid"] = uuid, ["accessToken"] = token, ["authServer"] = authRoot }.ToJsonString();

    public static List<string> BuildArgs(string resourcesDir, string root, Settings s, string? server)
    {
        List<string> args = ["--resources", resourcesDir, "--game-dir", root,
                             "--width", s.Width.ToString(), "--height", s.Height.ToString()];
        if (server != null)
        {
            // An invalid address stops the launch with LauncherException; a null server simply
            // leaves --server out.
            if (!Launch.ValidServer(server))
                throw new LauncherException("Некорректный адрес сервера", false);
            args.Add("--server");
            args.Add(server);
        }
        return args;
    }
}
