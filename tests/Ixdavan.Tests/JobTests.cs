using Ixdavan.Core;

namespace Ixdavan.Tests;

/// <summary>One test a job, through LauncherService against the stand-in server.</summary>
public class JobTests
{
    [Fact]
    public async Task NewsArePinnedFirstThenNewestAndTheReleaseIsNewer()
    {
        using var t = new Stand();
        var news = await t.Svc.NewsAsync();
        Assert.Equal(["Правила сервера", "Технические работы", "Сборка №42: новые моды", "Открытие сезона"], news.Select(n => n.Title));

        var build = await t.Svc.BuildInfoAsync();
        Assert.True(Portal.IsNewer(build!.LauncherRelease!.Version, Settings.Version));
        Assert.StartsWith("https://", build.LauncherRelease.DownloadUrl);
    }

    [Fact]
    public async Task SignInStoresTheSessionAndTranslatesErrors()
    {
        using var t = new Stand();
        var nick = Stand.NewNick();
        await t.Auth.RegisterAsync(nick, "secret1");

        await t.Svc.LoginAsync(nick, "secret1");
        var s = t.Svc.Current;
        Assert.Equal(nick, s.Nickname);
        Assert.Equal(32, s.Uuid!.Length);
        // The stored tokens must still be valid on the auth server, not just present locally.
        Assert.True(await t.Auth.ValidateAsync(s.AccessToken!, s.ClientToken!));

        var wrong = await Assert.ThrowsAsync<LauncherException>(() => t.Svc.LoginAsync(nick, "wrong-password"));
        Assert.Equal("Неверный ник или пароль", wrong.Message);
        // A nick with a space is refused with a message about the nick, not the generic sign-in
        // error.
        var bad = await Assert.ThrowsAsync<LauncherException>(() => t.Svc.LoginAsync("не ник", "secret1"));
        Assert.StartsWith("Ник:", bad.Message);
    }

    [Fact]
    public async Task RegisterSignsInAndRefusesATakenNick()
    {
        using var t = new Stand();
        var nick = await t.SignedIn();
        Assert.True(t.Svc.LoggedIn);
        Assert.Equal(nick, t.Svc.Current.Nickname);

        using var other = new Stand();
        var taken = await Assert.ThrowsAsync<LauncherException>(() => other.Svc.RegisterAsync(nick, "another1"));
        Assert.Equal("Этот ник уже занят", taken.Message);
    }

    [Fact]
    public async Task SignOutInvalidatesTheToken()
    {
        using var t = new Stand();
        await t.SignedIn();
        var s = t.Svc.Current;

        await t.Svc.LogoutAsync();
        Assert.False(t.Svc.LoggedIn);
        Assert.Null(t.Svc.Current.AccessToken);
        // Sign-out must invalidate the token on the server, not only forget it locally.
        Assert.False(await t.Auth.ValidateAsync(s.AccessToken!, s.ClientToken!));
    }

    [Fact]
    public async Task SessionCheckClearsAForgottenToken()
    {
        using var t = new Stand();
        await t.SignedIn();
        Assert.True(await t.Svc.CheckSessionAsync());

        var s = t.Svc.Current;
        // Invalidating behind the service's back makes the session check clear the local token.
        await t.Auth.InvalidateAsync(s.AccessToken!, s.ClientToken!);
        Assert.False(await t.Svc.CheckSessionAsync());
        Assert.Null(t.Svc.Current.AccessToken);
        Assert.False(t.Svc.LoggedIn);
    }

    [Fact]
    public async Task InstallPutsEveryFileInPlaceAndCanBeCancelled()
    {
        using var t = new Stand();
        t.Svc.Update(s => s.Engine = Engine.Java);
        var seen = new List<Progress>();
        var done = await t.Svc.SyncAsync(t.GameDir, false, seen.Add);

        // Only files meant for the Java engine are counted and hashed.
        var files = (await t.Svc.ManifestAsync(false)).Files.Where(f => Content.ForEngine(f, f.TargetRelativePath, Engine.Java)).ToList();
        Assert.NotEmpty(files);
        foreach (var f in files)
            Assert.Equal(f.Sha256, Content.Sha256File(PathUtil.Join(t.GameDir, f.TargetRelativePath)));
        Assert.Equal(files.Count, done.DoneFiles);
        // The last progress report has reached the full byte total.
        Assert.Equal(done.TotalBytes, seen[^1].DoneBytes);
        Assert.Equal(Path.GetFullPath(t.GameDir), t.Svc.GameDir);

        var other = Path.Combine(t.Dir, "other");
        // Cancelling from the first progress callback aborts the sync. The game folder stays the
        // one from the finished install.
        var cancelled = await Assert.ThrowsAsync<LauncherException>(() => t.Svc.SyncAsync(other, false, _ => t.Svc.CancelSync()));
        Assert.Equal("Загрузка отменена", cancelled.Message);
        Assert.Equal(Path.GetFullPath(t.GameDir), t.Svc.GameDir);
    }

    [Fact]
    public async Task PreviewOffersTheDefaultFolderAndRefusesARelativeOne()
    {
        using var t = new Stand();
        // Null asks for the default folder.
        var (target, download, count, free) = await t.Svc.PreviewInstallAsync(null);
        Assert.Equal(Install.DefaultDir(), target);
        var m = await t.Svc.ManifestAsync(false);
        // The preview covers Horizon files with no OS or this platform's OS, matching count and
        // total size.
        var horizon = m.Files.Where(f => (f.Os is null || f.Os == Content.Platform) && Content.ForEngine(f, f.TargetRelativePath, Engine.Horizon)).ToList();
        Assert.Equal(horizon.Count, count);
        Assert.Equal(horizon.Sum(f => f.Size), download);
        Assert.True(free > 0);

        var relative = await Assert.ThrowsAsync<LauncherException>(() => t.Svc.PreviewInstallAsync("games/ixdavan"));
        Assert.Equal("Укажите полный путь к папке установки", relative.Message);
    }

    [Fact]
    public async Task AnExistingInstallIsAdoptedAndAnEmptyFolderRefused()
    {
        using var t = new Stand();
        await t.Installed(Engine.Java);
        using var other = new Stand();

        // The trailing space is dropped and the path returned in full form.
        Assert.Equal(Path.GetFullPath(t.GameDir), other.Svc.SetGameDir(t.GameDir + " "));
        Assert.Equal(Path.GetFullPath(t.GameDir), other.Svc.GameDir);
        // The parent folder holds a build in a subfolder but is not one itself, so it is refused.
        var refused = Assert.Throws<LauncherException>(() => other.Svc.SetGameDir(t.Dir));
        Assert.StartsWith("В этой папке нет сборки Ixdavan", refused.Message);
    }

    [Fact]
    public async Task UpdatesFindChangedAndExtraModsButKeepProtectedFiles()
    {
        using var t = new Stand();
        await t.Installed(Engine.Java);
        File.WriteAllText(Path.Combine(t.GameDir, "mods", "stand-in-mod.jar"), "changed mod, longer than before");
        File.WriteAllText(Path.Combine(t.GameDir, "mods", "extra.jar"), "not in the build");
        File.WriteAllText(Path.Combine(t.GameDir, "options.txt"), "lang:en_us\n");
        // Flipping one byte keeps the size, and restoring the write time makes the file look
        // unchanged. Only the verified check (true) catches it by hash.
        var jar = Path.Combine(t.GameDir, "authlib-injector.jar");
        var time = File.GetLastWriteTimeUtc(jar);
        var bytes = File.ReadAllBytes(jar);
        bytes[0] ^= 1;
        File.WriteAllBytes(jar, bytes);
        File.SetLastWriteTimeUtc(jar, time);

        var plan = await t.Svc.CheckUpdatesAsync(false);
        // The extra mod is planned for removal. options.txt is neither updated nor removed.
        Assert.Equal(["mods/stand-in-mod.jar"], plan.Files.Select(f => f.Path));
        Assert.Equal(["mods/extra.jar"], plan.Remove);

        var verified = await t.Svc.CheckUpdatesAsync(true);
        Assert.Equal(["authlib-injector.jar", "mods/stand-in-mod.jar"], verified.Files.Select(f => f.Path).Order());

        await t.Svc.SyncAsync(null, true, _ => { });
        Assert.False(File.Exists(Path.Combine(t.GameDir, "mods", "extra.jar")));
        Assert.Equal("lang:en_us\n", File.ReadAllText(Path.Combine(t.GameDir, "options.txt")));
        Assert.True((await t.Svc.CheckUpdatesAsync(true)).IsEmpty);
    }

    [Fact]
    public async Task JavaEngineFetchesTheRuntimeAndStartsTheGame()
    {
        using var t = new Stand();
        await t.Installed(Engine.Java);
        await t.SignedIn();
        Environment.SetEnvironmentVariable("STUB_GAME_EXIT", "5");
        try
        {
            Assert.Equal(5, await t.Play());
            Assert.True(File.Exists(Path.Combine(t.Dir, "runtime", "java-25", "bin", "java.exe")));
            Assert.Contains($"-jar IxdavanNeoLauncher.jar --username {t.Svc.Current.Nickname}", t.Log);
            Assert.Contains("--server play.example", t.Log);
            Assert.Contains(t.Svc.Runner.Snapshot(), l => l.IsError && l.Text.Contains("only a stand-in"));

            t.Svc.Update(s => s.ConnectToServer = false);
            Assert.Equal(5, await t.Play());
            Assert.DoesNotContain("--server", t.Log);
        }
        finally { Environment.SetEnvironmentVariable("STUB_GAME_EXIT", null); }
    }

    [Fact]
    public async Task HorizonEnginePreparesOnceAndHandsTheSessionOnStdin()
    {
        using var t = new Stand();
        await t.Installed(Engine.Horizon);
        var nick = await t.SignedIn();
        var events = new List<PrepareEvent>();
        Environment.SetEnvironmentVariable("STUB_GAME_EXIT", "0");
        try
        {
            Assert.Equal(0, await t.Play(events.Add));
            Assert.Contains(events, e => e.Fraction == 1.0);
            Assert.True(File.Exists(Path.Combine(t.GameDir, "versions", "1.21.1", "1.21.1.jar")));
            Assert.Contains($"Horizon stand-in: user {nick}", t.Log);
            // The session goes in on stdin, so the token never shows up in the game log.
            Assert.DoesNotContain(t.Svc.Current.AccessToken!, t.Log);

            events.Clear();
            Assert.Equal(0, await t.Play(events.Add));
            // The prepared copy still matches the pin, so the second launch prepares nothing.
            Assert.Empty(events);
        }
        finally { Environment.SetEnvironmentVariable("STUB_GAME_EXIT", null); }
    }

    [Fact]
    public async Task StopEndsTheGameWithoutACrashReport()
    {
        using var t = new Stand();
        await t.Installed(Engine.Horizon);
        await t.SignedIn();

        var code = await t.Play(whileRunning: t.Svc.Runner.Stop);
        Assert.True(t.Svc.Runner.StopRequested);
        Assert.False(t.Svc.Runner.IsRunning);
        // A stop the user asked for is not a crash, so no report is sent.
        Assert.False(await t.Svc.ReportCrashAsync(code));
    }
}
