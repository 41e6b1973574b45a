using Avalonia;
using Avalonia.Headless;
using Ixdavan.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(Ixdavan.Tests.Stand))]

namespace Ixdavan.Tests;

/// <summary>
/// Temporary settings file, runtime folder and game folder, and a LauncherService as MainWindow
/// creates it, reaching the stand-in server through HTTPS_PROXY (see run-tests.sh).
/// </summary>
sealed class Stand : IDisposable
{
    /// <summary>
    /// Each Stand gets its own temp folder, so settings, runtime and game files never leak between
    /// tests.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("ixdavan-").FullName;
    public string SettingsPath => Path.Combine(Dir, "launcher.json");
    public string GameDir => Path.Combine(Dir, "game");
    public LauncherService Svc { get; }

    public Stand() => Svc = new LauncherService(SettingsPath, Path.Combine(Dir, "runtime"));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<BrameTro.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// "t" plus the first 12 digits of a new GUID gives a 13-character nick that is new on every
    /// run.
    /// </summary>
    public static string NewNick() => "t" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// A new client on every access, over the service's own HttpClient, so it goes through the same
    /// proxy.
    /// </summary>
    public AuthClient Auth => new(Svc.Http, new Uri("https://auth.example/"), new Uri("https://api.example/"));

    /// <summary>A new account on the stand-in, signed in.</summary>
    public async Task<string> SignedIn()
    {
        var nick = NewNick();
        await Svc.RegisterAsync(nick, "secret1");
        return nick;
    }

    public async Task Installed(Engine engine)
    {
        Svc.Update(s => s.Engine = engine);
        await Svc.SyncAsync(GameDir, false, _ => { });
    }

    /// <summary>Starts the game and waits for its exit code.</summary>
    public async Task<int> Play(Action<PrepareEvent>? onPrepare = null, Action? whileRunning = null)
    {
        var exited = new TaskCompletionSource<int>();
        // TrySetResult keeps only the first exit code if Exited fires more than once.
        void OnExit(int code) => exited.TrySetResult(code);
        // Unsubscribed in finally so this handler does not outlive the call on a shared runner.
        Svc.Runner.Exited += OnExit;
        try
        {
            await Svc.LaunchAsync(false, (_, _) => { }, null, onPrepare);
            whileRunning?.Invoke();
            return await exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { Svc.Runner.Exited -= OnExit; }
    }

    public string Log => string.Join("\n", Svc.Runner.Snapshot().Select(l => l.Text));

    public static string StubLog => File.ReadAllText(Environment.GetEnvironmentVariable("IXDAVAN_STUB_LOG")!);

    public void Dispose()
    {
        // The game is stopped first so a running process does not hold files that the delete below
        // needs.
        Svc.Runner.Stop();
        Svc.Dispose();
        // A leftover temp folder must not fail the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
