using Ixdavan.Core;

namespace Ixdavan.Tests;

public class CrashTests
{
    static string Report(Stand t, string id)
    {
        var dir = CrashReports.Dir(t.GameDir);
        Directory.CreateDirectory(dir);
        var name = $"crash-2026-12-13_10.00.{Random.Shared.Next(10, 60)}-client.txt";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        File.WriteAllText(Path.Combine(dir, name), $"---- Horizon Crash Report ----\nid {id}\nat {home}/game/mods/x.jar\n");
        return name;
    }

    [Fact]
    public async Task PendingReportsAreSentScrubbedAndOnce()
    {
        using var t = new Stand();
        await t.Installed(Engine.Java);
        var id = Guid.NewGuid().ToString("N");
        var name = Report(t, id);

        Assert.Equal(1, await t.Svc.SendCrashReportsAsync());
        var got = Stand.StubLog;
        Assert.Contains($"file={name}", got);
        Assert.Contains($"id {id}\nat /", got);
        Assert.DoesNotContain(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/game", got);
        Assert.True(CrashReports.IsSent(CrashReports.Dir(t.GameDir), name));
        Assert.Equal(0, await t.Svc.SendCrashReportsAsync());
    }

    [Fact]
    public async Task ExitReportsGoOutAndWaitOutAServerError()
    {
        using var t = new Stand();
        await t.Installed(Engine.Java);
        var id = Guid.NewGuid().ToString("N");
        var name = Report(t, id);
        var started = DateTime.UtcNow.AddMinutes(-1);
        List<LogLine> output = [new(true, "panicked " + id), new(false, "Horizon: crash report saved to crash-reports/" + name)];

        Assert.True(await t.Svc.ReportExitAsync(t.GameDir, started, 101, output));
        Assert.Contains($"kind=crash file={name}", Stand.StubLog);

        var noReport = Guid.NewGuid().ToString("N");
        Assert.True(await t.Svc.ReportExitAsync(t.GameDir, DateTime.UtcNow, 3, [new(true, "exit " + noReport)]));
        Assert.Contains($"Process exited with code 3 (0x00000003) without a crash report\n\nexit {noReport}", Stand.StubLog);

        using var broken = new LauncherService(Path.Combine(t.Dir, "broken.json"), null, "https://api.example/missing/");
        var lost = Guid.NewGuid().ToString("N");
        Assert.False(await broken.ReportExitAsync(t.GameDir, DateTime.UtcNow, 4, [new(true, "lost " + lost)]));
        var dir = CrashReports.Dir(t.GameDir);
        Assert.Single(CrashReports.PendingExits(dir, DateTime.UtcNow));
        Assert.True(CrashReports.Num(CrashReports.LoadState(dir)["retryAt"]) > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        Assert.Equal(0, await t.Svc.SendCrashReportsAsync());
        Assert.DoesNotContain(lost, Stand.StubLog);
        Assert.Single(CrashReports.PendingExits(dir, DateTime.UtcNow));
    }

    [Fact]
    public async Task UploadsCanBeSwitchedOff()
    {
        using var t = new Stand();
        await t.Installed(Engine.Java);
        Report(t, "off");
        Environment.SetEnvironmentVariable("HORIZON_CRASH_UPLOAD", "0");
        try { Assert.Equal(0, await t.Svc.SendCrashReportsAsync()); }
        finally { Environment.SetEnvironmentVariable("HORIZON_CRASH_UPLOAD", null); }

        File.WriteAllText(Path.Combine(t.GameDir, "horizon-extras.txt"), "ixdavanCrashReports: false\r\n");
        Assert.Equal(0, await t.Svc.SendCrashReportsAsync());
        Assert.False(await t.Svc.ReportExitAsync(t.GameDir, DateTime.UtcNow, 1, []));
    }
}
