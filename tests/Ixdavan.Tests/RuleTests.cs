using Ixdavan.Core;

namespace Ixdavan.Tests;

/// <summary>Rules the jobs rest on: paths, crash answers, settings, the game process.</summary>
public class RuleTests
{
    [Fact]
    public void PathsAreNormalizedAndEscapesRefused()
    {
        Assert.Equal("mods/a.jar", PathUtil.Normalize(@"./mods//a.jar"));
        Assert.Equal(Path.Combine("/g", "mods", "a.jar"), PathUtil.Join("/g", @"mods\.\a.jar"));
        // Parent escapes, absolute and drive paths, a rooted backslash, empty input, input that
        // normalizes to empty and a pipe character are all refused.
        foreach (var bad in new[] { "../x", "mods/../../x", "/etc/passwd", @"\x", "C:/x", "", "./", "a|b" })
            Assert.Throws<LauncherException>(() => PathUtil.Normalize(bad));
        // The double slash collapses, and the space and the non-ASCII letter become percent
        // escapes of their UTF-8 bytes. The first field becomes the leading segment.
        Assert.Equal("client/mods/my%20mod%D1%8F.jar",
            Content.UrlPath(new RemoteFile("client", "mods//my modя.jar", "mods/x.jar", 1, new string('a', 64))));
        Assert.Throws<LauncherException>(() => Content.UrlPath(new RemoteFile("client", "../x", "x", 1, "")));
    }

    [Fact]
    public void CrashAnswersAreClassified()
    {
        // 201 with an id and duplicate flag counts as sent.
        Assert.Equal(new CrashOutcome(CrashResult.Sent, 7, true), CrashReports.Classify(201, """{"id":7,"duplicate":true}"""));
        // A 200 whose body says rejected is still rejected.
        Assert.Equal(CrashResult.Rejected, CrashReports.Classify(200, """{"rejected":true}""").Result);
        // These client errors are final, with or without a body, and are not retried.
        foreach (var status in new[] { 400, 413, 422 })
            Assert.Equal(CrashResult.Rejected, CrashReports.Classify(status, "").Result);
        // A server error is retried, with "HTTP 500" as the reason.
        Assert.Equal(new CrashOutcome(CrashResult.Retry, null, false, "HTTP 500"), CrashReports.Classify(500, "oops"));
    }

    [Fact]
    public void SettingsRoundTripAndUnreadableFileGivesDefaults()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "launcher.json");
        var s = new Settings { Engine = Engine.Java, MinMemoryMb = 2048, JavaPath = "/usr/bin/java", ConnectToServer = false };
        s.Save(path);
        // The engine is written by name under a lower-case key.
        Assert.Contains("\"engine\":\"Java\"", File.ReadAllText(path));
        var back = Settings.Load(path);
        Assert.Equal((Engine.Java, 2048, "/usr/bin/java", false, s.ClientToken),
                     (back.Engine, back.MinMemoryMb, back.JavaPath, back.ConnectToServer, back.ClientToken));

        File.WriteAllText(path, "{ not json");
        var fresh = Settings.Load(path);
        // An unreadable file gives defaults instead of an exception: Horizon, 1024 MB, connect on.
        Assert.Equal((Engine.Horizon, 1024, true), (fresh.Engine, fresh.MinMemoryMb, fresh.ConnectToServer));
    }

    static async Task<(List<LogLine> Seen, int Code)> Run(GameRunner runner, string script, Action? whileRunning = null)
    {
        var seen = new List<LogLine>();
        var exited = new TaskCompletionSource<int>();
        // Lines from stdout and stderr may be raised on different threads, so additions are
        // locked.
        runner.Output += l => { lock (seen) seen.Add(l); };
        runner.Exited += c => exited.TrySetResult(c);
        // Runs through /bin/sh, so these tests need a Unix shell.
        runner.Start(Path.GetTempPath(), "/bin/sh", ["-c", script], false);
        Assert.True(runner.IsRunning);
        whileRunning?.Invoke();
        // The 20-second bound turns a hung process into a failure instead of a stuck run.
        return (seen, await exited.Task.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task GameOutputAndExitCodeArrive()
    {
        var runner = new GameRunner();
        var (seen, code) = await Run(runner, "echo 'to out'; echo 'to err' >&2; exit 3");
        Assert.Equal(3, code);
        Assert.False(runner.IsRunning);
        Assert.Contains(new LogLine(false, "to out"), seen);
        Assert.Contains(new LogLine(true, "to err"), seen);
        // The two streams interleave unpredictably, so both sides are compared sorted by text.
        Assert.Equal(seen.OrderBy(l => l.Text), runner.Snapshot().OrderBy(l => l.Text));
    }

    [Fact]
    public async Task StopEndsALongGameAndExitedStillFires()
    {
        var runner = new GameRunner();
        var (_, code) = await Run(runner, "sleep 60", runner.Stop);
        // A killed process does not report exit code 0.
        Assert.NotEqual(0, code);
        Assert.True(runner.StopRequested);
        Assert.False(runner.IsRunning);
    }

    [Fact]
    public void AMissingExecutableIsRefused()
    {
        var e = Assert.Throws<LauncherException>(() =>
            new GameRunner().Start(Path.GetTempPath(), "/nonexistent/horizon.exe", [], false));
        Assert.StartsWith("Не удалось запустить игру", e.Message);
    }
}
