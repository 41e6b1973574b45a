/*
 * Coordinates the launcher's settings, manifest cache, account session, content sync, game launch
 * on the Java or Horizon engine, and crash reporting. Settings are replaced as a whole: readers
 * get clones under a lock, and writers clone, mutate, save and then swap. SyncAsync and the
 * Horizon prepare step both claim the single _sync slot with CompareExchange, so only one of them
 * runs at a time, and LaunchAsync refuses to start while it is taken. Each launch records _run
 * (engine, start time, folder), which ReportCrashAsync later reads; crash sending is serialized by
 * _crashLock.
 */
using System.Net;
using System.Text.Json;

namespace Ixdavan.Core;

/// <summary>
/// Фасад ядра — единая точка между интерфейсами и логикой.
/// </summary>
public sealed class LauncherService : IDisposable
{
    /// <summary>
    /// Non-fresh ManifestAsync calls within 60 seconds of the last fetch reuse the cached manifest
    /// instead of hitting the network.
    /// </summary>
    static readonly TimeSpan ManifestTtl = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Guards every read and swap of _settings, so a clone is never taken halfway through a
    /// replacement.
    /// </summary>
    readonly object _settingsLock = new();
    /// <summary>
    /// Serializes manifest fetches: a caller waiting here finds the manifest the previous holder
    /// just cached.
    /// </summary>
    readonly SemaphoreSlim _manifestLock = new(1, 1);
    /// <summary>
    /// Keeps pending-report sending and exit reporting from running together over the same
    /// crash-report folder.
    /// </summary>
    readonly SemaphoreSlim _crashLock = new(1, 1);
    readonly string _settingsPath;
    readonly Uri _manifestUrl, _filesUrl, _ygg, _api;
    readonly string _gameServer;
    readonly AuthClient _auth;

    (DateTime At, Manifest M)? _manifest;
    /// <summary>
    /// Never mutated after it is published; Update installs a new instance, so clones handed out
    /// stay consistent.
    /// </summary>
    Settings _settings;
    /// <summary>
    /// Non-null while a sync or a Horizon prepare runs; Syncing and CancelSync read it.
    /// </summary>
    CancellationTokenSource? _sync;
    (Engine Engine, DateTime StartedUtc, string Dir)? _run;

    public HttpClient Http { get; }
    public GameRunner Runner { get; } = new();
    public string RuntimeRoot { get; }
    public Uri CrashReportUrl { get; }
    public bool Syncing => _sync != null;

    /// server по умолчанию — хост издателя сборки.
    public LauncherService(
        string? settingsPath = null, string? runtimeRoot = null, string? baseUrl = null,
        string? ygg = null, HttpMessageHandler? handler = null, string? server = null)
    {
        // Host passed to the game only when the ConnectToServer setting is on.
        _gameServer = server ?? "play.example";
        _settingsPath = settingsPath ?? Settings.DefaultPath();
        RuntimeRoot = runtimeRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixdavan", "runtime");
        var root = new Uri(baseUrl ?? "https://api.example/");
        _api = root;
        _ygg = new Uri(ygg ?? "https://auth.example/");
        _manifestUrl = new Uri(root, "api/launcher/manifest?horizon=1");
        _filesUrl = new Uri(root, "files/");
        CrashReportUrl = new Uri(root, "api/launcher/crash-reports");

        // A supplied handler replaces the socket handler and its 10-second connect timeout, while
        // the 10-minute overall timeout still applies to every request.
        Http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        })
        { Timeout = TimeSpan.FromMinutes(10) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd($"ixdavan-launcher-cs/{Settings.Version}");

        _auth = new AuthClient(Http, _ygg, root);
        _settings = Settings.Load(_settingsPath);
        // Writes the loaded settings back at once; failures are swallowed so a read-only settings
        // path does not stop construction.
        TrySave(_settings);
    }

    /// <summary>
    /// Returns a copy, so callers can change it freely without touching the shared instance.
    /// </summary>
    public Settings Current { get { lock (_settingsLock) return _settings.Clone(); } }
    /// <summary>
    /// Null both when no folder is set and when the folder fails Launch.IsInstalled, so callers
    /// treat a broken folder like a missing one.
    /// </summary>
    public string? GameDir { get { var d = Current.GameDir; return d is { } && Launch.IsInstalled(d) ? d : null; } }
    public bool LoggedIn { get { var s = Current; return s.AccessToken is { } && s.Nickname is { }; } }

    /// <summary>
    /// Ignores every exception, unlike Update, which lets a save failure propagate.
    /// </summary>
    void TrySave(Settings s) { try { s.Save(_settingsPath); } catch (Exception) { } }

    /// <summary>
    /// Saves the mutated clone before swapping it in; if Save throws, the in-memory settings stay
    /// unchanged and the exception reaches the caller.
    /// </summary>
    public void Update(Action<Settings> mut)
    {
        lock (_settingsLock)
        {
            var next = _settings.Clone();
            mut(next);
            next.Save(_settingsPath);
            _settings = next;
        }
    }

    /// <summary>Манифест с тонким кэшем; fresh обходит кэш.</summary>
    public async Task<Manifest> ManifestAsync(bool fresh, CancellationToken ct = default)
    {
        // With two simultaneous non-fresh calls, the first fetches and the second then finds the
        // cache less than 60 seconds old and returns it.
        await _manifestLock.WaitAsync(ct);
        try
        {
            if (!fresh && _manifest is { } c && DateTime.UtcNow - c.At < ManifestTtl)
                return c.M;
            var m = await Content.FetchManifestAsync(Http, _manifestUrl, ct);
            // The timestamp is taken after the fetch completes, so the 60 seconds count from
            // arrival.
            _manifest = (DateTime.UtcNow, m);
            return m;
        }
        finally { _manifestLock.Release(); }
    }

    /// <summary>Новости и сведения о сборке.</summary>
    public Task<List<NewsItem>> NewsAsync() => Portal.NewsAsync(Http, _api);
    public Task<BuildInfo?> BuildInfoAsync() => Portal.BuildInfoAsync(Http, _api);

    public async Task<ServerStatus> StatusAsync(bool fresh)
    {
        try
        {
            // Only network-classified errors become an offline status; any other failure
            // propagates to the caller.
            var m = await ManifestAsync(fresh);
            // Trim drops the separator when the loader name is empty, so " 1.0" becomes "1.0".
            return new ServerStatus(true, m.BuildNumber, m.MinecraftVersion, $"{m.LoaderName} {m.LoaderVersion}".Trim());
        }
        catch (Exception e) when (LauncherException.From(e).IsNetwork)
        {
            return new ServerStatus(false, null, null, null);
        }
    }

    /// <summary>
    /// Overwrites all three identity fields together so they always describe the same session.
    /// </summary>
    void Store(Session session) => Update(st =>
    {
        st.AccessToken = session.AccessToken;
        st.Nickname = session.Nickname;
        st.Uuid = session.Uuid;
    });

    public async Task LoginAsync(string nick, string password)
    {
        // The stored ClientToken is reused for every authentication.
        Store(await _auth.AuthenticateAsync(nick.Trim(), password, Current.ClientToken));
    }

    /// <summary>Регистрация, затем сразу вход.</summary>
    public async Task RegisterAsync(string nick, string password)
    {
        await _auth.RegisterAsync(nick.Trim(), password);
        // The untrimmed nick is passed on, since LoginAsync trims it again.
        await LoginAsync(nick, password);
    }

    public async Task LogoutAsync()
    {
        var s = Current;
        // The server-side invalidation runs first; if it throws, the local session is left as it
        // was.
        if (s.AccessToken != null) await _auth.InvalidateAsync(s.AccessToken, s.ClientToken);
        Update(st => { st.AccessToken = null; st.Nickname = null; st.Uuid = null; });
    }

    /// <summary>true — сессия жива, false — истекла онлайн (вылогинен).</summary>
    public async Task<bool> CheckSessionAsync()
    {
        var s = Current;
        if (s.AccessToken == null) return false;
        // Any exception during validation, such as being offline, counts as a live session, so a
        // network outage never logs the user out.
        try
        {
            if (await _auth.ValidateAsync(s.AccessToken, s.ClientToken)) return true;
            // Only the token is cleared; the nickname stays, but LoggedIn still turns false.
            Update(st => st.AccessToken = null);
            return false;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// A Horizon choice falls back to Java when Horizon.Available reports the manifest has no
    /// Horizon build; any other choice is returned unchanged.
    /// </summary>
    public static Engine EffectiveEngine(Manifest m, Engine chosen) =>
        chosen == Engine.Horizon && !Horizon.Available(m) ? Engine.Java : chosen;

    /// <summary>dir=null — предпросмотр для смены папки, с подставой.</summary>
    /// <returns>Путь сборки, объём к скачиванию, файлов, свободно на диске.</returns>
    public async Task<(string Target, long Download, int Files, long? Free)> PreviewInstallAsync(string? dir)
    {
        // With dir null, ResolveTarget supplies the default folder, so the preview works before
        // any folder is chosen.
        var target = Install.ResolveTarget(dir);
        var m = await ManifestAsync(false);
        var engine = EffectiveEngine(m, Current.Engine);
        // Planning runs on the thread pool so the synchronous scan does not block the caller.
        var plan = await Task.Run(() => Content.MakePlan(target, m, false, engine));
        return (target, plan.DownloadBytes, plan.Files.Count, Install.FreeBytes(target));
    }

    public async Task<Plan> CheckUpdatesAsync(bool verify)
    {
        var root = GameDir ?? throw new LauncherException("Сборка ещё не установлена");
        // Always refetches the manifest, so an update check never relies on the cache.
        var m = await ManifestAsync(true);
        var engine = EffectiveEngine(m, Current.Engine);
        return await Task.Run(() => Content.MakePlan(root, m, verify, engine));
    }

    /// <param name="dir">null — своя сборка, путь — установка в эту папку,
    /// которая затем становится игровой.</param>
    public async Task<Progress> SyncAsync(string? dir, bool verify, Action<Progress> onProgress)
    {
        if (Runner.IsRunning) throw new LauncherException("Сначала закройте игру");
        // Resolving the folder happens before the slot is claimed, so a missing install fails
        // without marking a sync as running.
        var root = dir == null ? GameDir ?? throw new LauncherException("Сборка ещё не установлена") : Install.ResolveTarget(dir);
        var cts = new CancellationTokenSource();
        if (Interlocked.CompareExchange(ref _sync, cts, null) != null)
            throw new LauncherException("Загрузка уже идёт");
        try
        {
            Directory.CreateDirectory(root);
            var m = await ManifestAsync(true, cts.Token);
            var engine = EffectiveEngine(m, Current.Engine);
            var plan = await Task.Run(() => Content.MakePlan(root, m, verify, engine), cts.Token);
            // Requires a 500 MiB (524288000 bytes) margin: a 2 GB plan needs at least 2.5 GB free.
            // When the free space is unknown (null), the check is skipped.
            if (Install.FreeBytes(root) is { } free && free < plan.DownloadBytes + 524288000L)
                throw new LauncherException("Недостаточно места на диске");
            var progress = await Content.RunPlanAsync(Http, _filesUrl, root, plan, onProgress, cts.Token);
            // The new folder is saved as the game folder only after every file downloaded
            // successfully.
            if (dir != null) Update(s => s.GameDir = root);
            return progress;
        }
        catch (Exception e) { throw LauncherException.From(e); }
        finally { Interlocked.Exchange(ref _sync, null); cts.Dispose(); }
    }

    public void CancelSync()
    {
        // Cancel can race with the dispose in the finally block; the resulting
        // ObjectDisposedException is ignored.
        try { _sync?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public string SetGameDir(string dir)
    {
        dir = dir.Trim();
        // The path must be absolute and must already contain an installed build.
        if (!Path.IsPathFullyQualified(dir) || !Launch.IsInstalled(dir))
            throw new LauncherException($"В этой папке нет сборки Ixdavan (IxdavanNeoLauncher.jar или horizon/{Content.Platform})");
        var full = Path.GetFullPath(dir);
        Update(s => s.GameDir = full);
        return full;
    }

    /// <summary>onPrepare — события prepare клиента Horizon.</summary>
    public async Task LaunchAsync(bool detached, Action<long, long> onJava, Action<Progress>? onFiles = null, Action<PrepareEvent>? onPrepare = null)
    {
        // Syncing is also set during another launch's Horizon prepare, so two launches cannot
        // overlap at that stage.
        if (Syncing) throw new LauncherException("Дождитесь окончания загрузки");
        if (Runner.IsRunning) throw new LauncherException("Игра уже запущена");
        var root = GameDir ?? throw new LauncherException("Сборка ещё не установлена");
        var s = Current;
        if (s.AccessToken is not { } token || s.Nickname is not { } nick)
            throw new LauncherException("Войдите в аккаунт Ixdavan");

        try
        {
            // An explicit rejection clears the token and stops the launch; the filter below lets
            // that LauncherException escape, while network and other errors are ignored and the
            // stored token is used.
            if (!await _auth.ValidateAsync(token, s.ClientToken))
            {
                Update(st => st.AccessToken = null);
                throw new LauncherException("Сессия истекла — войдите заново");
            }
        }
        catch (Exception e) when (e is not LauncherException) { }

        var server = s.ConnectToServer ? _gameServer : null;
        // Horizon is used when its client exists or the Java jar is missing; when Horizon is
        // selected but only the jar is present, the Java path runs.
        if (s.Engine == Engine.Horizon && (File.Exists(Horizon.ClientPath(root)) || !File.Exists(Path.Combine(root, "IxdavanNeoLauncher.jar"))))
        {
            await LaunchHorizonAsync(root, s, nick, token, server, detached, onJava, onFiles, onPrepare);
            return;
        }
        var java = !string.IsNullOrEmpty(s.JavaPath)
            ? s.JavaPath!
            : await JavaRuntime.EnsureAsync(Http, RuntimeRoot, onJava);
        var args = Launch.BuildArgs(root, java, s, nick, token, YggdrasilRoot, server);
        // Recorded before Start, so a crash report can find the run's folder and start time.
        _run = (Engine.Java, DateTime.UtcNow, root);
        Runner.Start(root, java, args, detached);
    }

    string YggdrasilRoot => _ygg.ToString().TrimEnd('/');

    async Task LaunchHorizonAsync(string root, Settings s, string nick, string token, string? server,
        bool detached, Action<long, long>? onJava, Action<Progress>? onFiles, Action<PrepareEvent>? onPrepare)
    {
        var client = Horizon.ClientPath(root);
        var pin = Horizon.PreparePath(root);
        if (!File.Exists(client) || !File.Exists(pin))
            throw new LauncherException("Клиент Horizon не установлен — нажмите «Проверить файлы» или выберите в настройках движок Java (NeoForge)");
        // A missing Uuid is passed as an empty string.
        var session = Horizon.SessionJson(nick, s.Uuid ?? "", token, YggdrasilRoot);
        // Claims the same slot as SyncAsync, so the prepare step shows as Syncing and cannot
        // overlap a sync.
        var cts = new CancellationTokenSource();
        if (Interlocked.CompareExchange(ref _sync, cts, null) != null)
            throw new LauncherException("Загрузка уже идёт");
        string prepareOut;
        try
        {
            var m = await ManifestAsync(false, cts.Token);
            var version = m.MinecraftVersion;
            // Rejects an empty version or one with more than one path segment before it is joined
            // into the resources directory path.
            if (string.IsNullOrEmpty(version) || PathUtil.Segments(version).Length != 1)
                throw new LauncherException("Сервер не сообщил версию Minecraft");
            // Проверка PIN.edn — локальная; prepare запускаем только при необходимости.
            prepareOut = Horizon.ResourcesDir(root, version);
            // Java and the Mojang files are fetched, and prepare is run, only when the local PIN
            // check fails.
            if (!await Horizon.CheckAsync(pin, prepareOut, Log, cts.Token))
            {
                var java = !string.IsNullOrEmpty(s.JavaPath) ? s.JavaPath! : await JavaRuntime.EnsureAsync(Http, RuntimeRoot, onJava, cts.Token);
                var mojang = await MojangFiles.EnsureAsync(Http, root, version,
                    onFiles ?? (_ => {}), cts.Token);
                await Horizon.PrepareAsync(pin, Horizon.PrepareArgs(prepareOut, mojang, Horizon.JavaHome(java)),
                    e => onPrepare?.Invoke(e), Log, cts.Token);
            }
        }
        catch (Exception e) { throw LauncherException.From(e); }
        finally { Interlocked.Exchange(ref _sync, null); cts.Dispose(); }
        // A failure to set the executable bit is ignored, and the start is still attempted.
        try { Content.MakeExecutable(client); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Moving the start time 2 seconds earlier widens the window FindReport searches, so a
        // report written right at launch still matches.
        _run = (Engine.Horizon, DateTime.UtcNow.AddSeconds(-2), root);
        // The session JSON and Horizon.ClientEnv go to the runner together with the launch
        // arguments.
        Runner.Start(root, client, Horizon.BuildArgs(prepareOut, root, s, server), detached, session, Horizon.ClientEnv);
    }

    // --- crash reports ---

    CrashSender NewCrashSender()
    {
        var s = Current;
        // Built from a fresh settings copy, so each report carries the current token and nickname.
        return new CrashSender(Http, CrashReportUrl, s.AccessToken, s.Nickname, Environment.UserName);
    }

    /// <summary>Отправка накопленных отчётов о крашах с прошлых сессий.</summary>
    public async Task<int> SendCrashReportsAsync()
    {
        var dir = GameDir;
        // Skipped while the game runs, since its reports are picked up by a later call.
        if (dir == null || Runner.IsRunning) return 0;     // игра бежит — её краши позже не добираем
        await _crashLock.WaitAsync();
        try
        {
            var res = await NewCrashSender().SendPendingAsync(dir, DateTime.UtcNow);
            // Only reports whose outcome is Sent are counted; skipped or failed ones are excluded.
            return res.Count(r => r.Outcome.Result == CrashResult.Sent);
        }
        catch (Exception) { return 0; }
        finally { _crashLock.Release(); }
    }

    /// <summary>Отчёт о выходе клиента Horizon с кодом ошибки.</summary>
    public Task<bool> ReportCrashAsync(int code)
    {
        // Only Horizon runs are reported here; Java runs and the case with no run recorded return
        // false.
        if (_run is not { Engine: Engine.Horizon } run) return Task.FromResult(false);
        // Остановка по запросу или выход с кодом 0/2 — не краш.
        if (Runner.StopRequested || code is 0 or 2) return Task.FromResult(false);
        // A snapshot of the runner's output is handed over so the report does not race with new
        // lines.
        return ReportExitAsync(run.Dir, run.StartedUtc, code, Runner.Snapshot());
    }

    /// <summary>Отчёт о выходе по коду с выводом игры; уже отправленный
    /// отчёт повторно не шлётся.</summary>
    internal async Task<bool> ReportExitAsync(string dir, DateTime startedUtc, int code, IReadOnlyList<LogLine> output)
    {
        await _crashLock.WaitAsync();
        try
        {
            // Reporting is turned off per game folder; in that case nothing is sent.
            if (!CrashReports.Enabled(dir)) return false;
            var sender = NewCrashSender();
            // Отчёт, записанный самой игрой, ищем по выводу и времени старта.
            string? forced = null;
            if (CrashReports.FindReport(output, CrashReports.Dir(dir), startedUtc) is { } path)
            {
                var name = Path.GetFileName(path);
                // When the game's own report is among the pending files sent now, that send's
                // outcome decides the result.
                var sentNow = (await sender.SendPendingAsync(dir, DateTime.UtcNow, true))
                    .FirstOrDefault(r => r.File == name);
                if (sentNow.File != null) return sentNow.Outcome.Result == CrashResult.Sent;
                // A report already marked as sent counts as success and is not resent.
                if (CrashReports.IsSent(CrashReports.Dir(dir), name)) return true;
                // Otherwise the found report's name is forced into the exit report instead of the
                // name parsed from the output.
                forced = name;
            }
            var outcome = await sender.SendExitAsync(dir, code, output, DateTime.UtcNow, forced ?? CrashReports.SavedName(output));
            return outcome.Result == CrashResult.Sent;
        }
        catch (Exception) { return false; }
        finally { _crashLock.Release(); }
    }

    /// <summary>
    /// Routes check and prepare messages into the runner's output, so they appear alongside the
    /// game's own lines.
    /// </summary>
    void Log(LogLine l) => Runner.Push(l.IsError, l.Text);

    /// <summary>
    /// Disposing Http and _manifestLock makes any later request or manifest fetch throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        Http.Dispose();
        _manifestLock.Dispose();
    }
}
