using Ixdavan.Core;

namespace Ixdavan.Tests;

public class HorizonTests
{
    [Fact]
    public async Task CheckComparesThePinWithPreparedCopy()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var pin = Path.Combine(dir, "PIN.edn");
        var outDir = Path.Combine(dir, "out");
        File.WriteAllText(pin, "{:pin 1}");
        var log = new List<LogLine>();

        // Before the out folder exists there is no prepared copy, so the check fails. Each of the
        // three calls adds exactly one log line.
        Assert.False(await Horizon.CheckAsync(pin, outDir, log.Add, default));
        Directory.CreateDirectory(outDir);
        File.WriteAllText(Path.Combine(outDir, "PIN.edn"), "{:pin 1}");
        Assert.True(await Horizon.CheckAsync(pin, outDir, log.Add, default));
        // Changing the pin after preparing makes the prepared copy stale, so the same check must
        // fail again.
        File.WriteAllText(pin, "{:pin 2}");
        Assert.False(await Horizon.CheckAsync(pin, outDir, log.Add, default));
        Assert.Equal(3, log.Count);
    }

    [Fact]
    public async Task PrepareReportsEventsAndFailsWithItsError()
    {
        using var t = new Stand();
        await t.Installed(Engine.Horizon);
        var pin = Horizon.PreparePath(t.GameDir);
        var outDir = Path.Combine(t.Dir, "out");
        var events = new List<PrepareEvent>();
        var log = new List<LogLine>();

        await Horizon.PrepareAsync(pin, ["--out", outDir], events.Add, log.Add, default);
        // Progress arrives as these three fractions, in this order, ending at 1.0.
        Assert.Equal([0.1, 0.6, 1.0], events.Select(e => e.Fraction));
        Assert.Contains(log, l => l.Text.StartsWith("prepare: pin"));
        Assert.True(await Horizon.CheckAsync(pin, outDir, _ => { }, default));

        // With the pin gone, prepare must fail with its own message, not a generic one.
        File.Delete(pin);
        var e = await Assert.ThrowsAsync<LauncherException>(() => Horizon.PrepareAsync(pin, ["--out", outDir], _ => { }, _ => { }, default));
        Assert.Equal("PIN.edn не найден", e.Message);
    }

    [Fact]
    public void ArgumentsAndEngineFallback()
    {
        var s = new Settings { Width = 800, Height = 600 };
        Assert.Equal(["--resources", "r", "--game-dir", "g", "--width", "800", "--height", "600", "--server", "mc.example:25565"],
                     Horizon.BuildArgs("r", "g", s, "mc.example:25565"));
        // A server value with spaces or shell characters is refused rather than passed on as an
        // argument.
        Assert.Throws<LauncherException>(() => Horizon.BuildArgs("r", "g", s, "a b; rm -rf /"));

        var client = new RemoteFile("horizon", "horizon.exe", $"horizon/{Content.Platform}/horizon.exe", 1, new string('a', 64), Content.Platform, true);
        var manifest = new Manifest("1.21.1", "NeoForge", "21", 1, [client]);
        Assert.Equal(Engine.Horizon, LauncherService.EffectiveEngine(manifest, Engine.Horizon));
        // Horizon is kept only while a client file for this platform is listed. Another platform's
        // file or no files falls back to Java.
        Assert.Equal(Engine.Java, LauncherService.EffectiveEngine(manifest with { Files = [client with { Os = "windows-other" }] }, Engine.Horizon));
        Assert.Equal(Engine.Java, LauncherService.EffectiveEngine(manifest with { Files = [] }, Engine.Horizon));
    }
}
