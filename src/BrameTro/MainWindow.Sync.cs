/*
 * Runs the launcher window's update check, install or update, and game launch against the `_svc`
 * service. `RefreshPlan` and `DoSync` both go through `Busy`, which lets only one operation run at
 * a time through the `_busy` flag. `Busy` also turns any exception into text in the given error
 * block. `RefreshPlan` stores the update plan in `_pending`, and `DoSync` reads it to decide
 * whether files must be synced before launching. `RefreshStatus` fills the server line and build
 * tiles after each check or sync. Progress callbacks from the service are posted to the UI thread
 * before they touch controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Ixdavan.Core;

namespace BrameTro;

/// <summary>Главное окно лаунчера: настройки, информация о сервере, кнопка.</summary>
public partial class MainWindow : Window
{
    /// <summary>Проверка обновлений, тихая или заметная.</summary>
    async Task RefreshPlan(bool verify, bool fresh, bool quiet)
    {
        await Busy(HomeError, async () =>
        {
            // A verifying check is slower, so the server line shows a notice until `RefreshStatus`
            // overwrites it.
            if (verify) ServerLine.Text = "ПРОВЕРКА ФАЙЛОВ…";
            try
            {
                _pending = await _svc.CheckUpdatesAsync(verify);
            }
            catch (LauncherException e) when (quiet && e.IsNetwork)
            {
                _pending = null; // при автопроверке нет сети — просто без пометки
            }
            finally
            {
                // Sitting in `finally`, this refreshes status even when the check throws, so the
                // checking notice does not stay on screen.
                await RefreshStatus(fresh);
            }
            // An empty plan passes null, which clears the error; the success text is set after
            // `Busy` returns. For example, 3 files to fetch and 2 to remove gives "need 3 files,
            // size, remove 2".
            if (!quiet && _pending != null)
                ShowError(HomeError, _pending.IsEmpty
                    ? null
                    : $"Нужно скачать {_pending.Files.Count} файл(ов), {Fmt.Bytes(_pending.DownloadBytes)}" +
                      (_pending.Remove.Count > 0 ? $", удалить {_pending.Remove.Count} лишних мод(ов)" : ""));
            // Пропуски манифеста видны в консоли лаунчера.
            if (_pending?.Skipped is { Count: > 0 })
                OnLog(new LogLine(true, "Пропущено в манифесте: " + string.Join("; ", _pending.Skipped)));
        });
        // Busy turns any exception into text in HomeError, so the result is read from _pending
        // after it returns; a failed check leaves an earlier plan there, so a shown error wins.
        // Only a non-quiet check that found nothing to do shows its message in the non-error
        // style; every other path restores the error style.
        if (!quiet && _pending is { IsEmpty: true } && !HomeError.IsVisible)
        {
            HomeError.Classes.Set("error", false);
            ShowError(HomeError, "Все файлы на месте");
        }
        else
            HomeError.Classes.Set("error", true);
    }

    /// <summary>Установка (первый раз в папку), обновление или сразу запуск.</summary>
    async Task DoSync(string? installDir, bool verify = false, bool launchAfter = false)
    {
        await Busy(HomeError, async () =>
        {
            // Sync runs when installing into a new folder, when no plan is known or it has work,
            // or when verification is asked. Only a known empty plan with `launchAfter` goes
            // straight to launching.
            if (installDir != null || _pending is not { IsEmpty: true } || verify)
            {
                InstallCard.IsVisible = false;
                ProgressCard.IsVisible = true;
                ProgressText.Text = installDir != null ? "Установка сборки…" : "Обновление сборки…";
                try
                {
                    // The service may report progress off the UI thread, hence `Post`.
                    var r = await _svc.SyncAsync(installDir, verify, pr =>
                        Dispatcher.UIThread.Post(() => ShowProgress(pr, "Файлы")));
                    // After a successful sync the plan becomes a new `Plan` carrying only the
                    // previous build number, or 0 when none was known.
                    _pending = new Plan { BuildNumber = _pending?.BuildNumber ?? 0 };
                    if (r.Removed > 0) OnLog(new LogLine(false, $"Удалено лишних модов: {r.Removed}"));
                }
                finally
                {
                    // These reset on failure too, but `InstallCard` stays hidden.
                    ProgressCard.IsVisible = false;
                    ProgressText.Text = "Готов";
                    ProgressDetail.Text = "";
                }
                // Outside `finally`, so status is refreshed only after a successful sync.
                await RefreshStatus(false);
            }
            if (launchAfter)
            {
                ProgressCard.IsVisible = true;
                ProgressText.Text = "Запуск…";
                ProgressDetail.Text = "";
                ProgressBar.IsIndeterminate = true;
                try
                {
                    // The setting is read once, so the same value drives both the launch call and
                    // the close-or-minimize step.
                    var close = _svc.Current.CloseOnLaunch;
                    await _svc.LaunchAsync(close,
                        (got, total) => Dispatcher.UIThread.Post(() =>
                        {
                            ProgressBar.IsIndeterminate = false;
                            ProgressText.Text = "Скачивание Java 25…";
                            // The bar is scaled to thousandths, so 50 of 200 bytes gives 250. A
                            // zero total shows 0 instead of dividing by zero.
                            ProgressBar.Value = total > 0 ? got * 1000.0 / total : 0;
                            ProgressDetail.Text = Fmt.Bytes(got) + " из " + Fmt.Bytes(total);
                        }),
                        pr => Dispatcher.UIThread.Post(() => ShowProgress(pr, "Файлы Minecraft")),
                        ev => Dispatcher.UIThread.Post(() => ShowPrepare(ev)));
                    // Shutdown happens only under a classic desktop lifetime; otherwise the
                    // null-conditional skips it.
                    if (close)
                        (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                            ?.Shutdown();
                    else
                        WindowState = WindowState.Minimized;
                }
                finally
                {
                    ProgressBar.IsIndeterminate = false;
                    ProgressCard.IsVisible = false;
                    // The idle text depends on whether the runner still reports the game as
                    // running.
                    ProgressText.Text = _svc.Runner.IsRunning ? "Игра запущена" : "Готов";
                    ProgressDetail.Text = "";
                }
            }
        });
        // Просьба войти уводит на страницу аккаунта.
        var shown = HomeError.Text;
        // Checked after `Busy`, so any error containing that word moves the user to the account
        // page with the same text.
        if (shown != null && shown.Contains("войдите", StringComparison.OrdinalIgnoreCase))
        {
            RefreshAll();
            ShowPage(NavAccount, PageAccount);
            ShowError(AuthError, shown);
        }
    }

    /// <summary>Служебная операция: занять окно на время работы и показать её ошибку.</summary>
    async Task Busy(TextBlock err, Func<Task> work)
    {
        // A call made while busy returns without running `work`, but the caller's code after
        // `Busy` still runs.
        if (_busy) return;
        _busy = true;
        RefreshAll();
        ShowError(err, null);
        try
        {
            await work();
        }
        catch (Exception e)
        {
            // `LauncherException.From` turns any exception into one whose message is shown.
            ShowError(err, LauncherException.From(e).Message);
        }
        finally
        {
            // The flag is cleared even when `work` throws, so the window never stays locked.
            _busy = false;
            RefreshAll();
        }
    }

    /// <summary>Выбор папки для игры: запоминает её и пересчитывает план.</summary>
    async Task PickExisting(TextBlock err)
    {
        var dir = await PickFolder();
        if (dir == null) return;
        // A failure here is shown in `err`; success is judged by reading `GameDir` afterwards.
        Guard(err, () => _svc.SetGameDir(dir));
        if (_svc.GameDir != null)
        {
            InstallCard.IsVisible = false;
            // A quiet check with fresh status, so a missing network adds no error.
            await RefreshPlan(false, true, true);
        }
        RefreshAll();
    }

    /// <summary>Состояние сервера и плитки сборки на главной.</summary>
    async Task RefreshStatus(bool fresh = false)
    {
        var st = await _svc.StatusAsync(fresh);
        // The Horizon engine replaces the loader name the server reports.
        var loader = _svc.Current.Engine == Engine.Horizon ? "Horizon" : st.Loader;
        ServerLine.Text = st.Online
            ? $"Minecraft {st.MinecraftVersion} · {loader} · сервер mc.example. Сборка ставится в выбранную папку и дальше обновляется сама.".ToUpperInvariant()
            : "СЕРВЕР НЕДОСТУПЕН — ПРОВЕРЬТЕ ИНТЕРНЕТ";
        OnlineDot.Classes.Set("on", st.Online);
        OnlineDot.Classes.Set("off", !st.Online);
        OnlineText.Text = st.Online ? "Сервер онлайн" : "Нет связи с сервером";
        // While offline, the build title and tiles keep their earlier values.
        if (!st.Online) return;
        BuildTitle.Text = $"AXIS · СБОРКА №{st.BuildNumber}";
        TileMc.Text = st.MinecraftVersion ?? "—";
        var horizon = _svc.Current.Engine == Engine.Horizon;
        TileEngine.Text = horizon ? "Horizon" : st.Loader ?? "—";
        TileEngineCaption.Text = horizon ? "ДВИЖОК · RUST" : "ЗАГРУЗЧИК";
        try
        {
            var (size, files, mods) = Portal.Stats(await _svc.ManifestAsync(false));
            TileSize.Text = Fmt.Bytes(size);
            TileFiles.Text = files.ToString();
            TileMods.Text = mods.ToString();
        }
        catch (Exception)
        {
            // без манифеста плитки статистики остаются как были
        }
    }

    /// <summary>Отправляет отчёт о падении и дописывает это к показанной ошибке.</summary>
    async Task ReportCrashAsync(int code, string shown)
    {
        // The note is appended only if the error block still shows the same text, so a newer
        // message is not overwritten.
        if (await _svc.ReportCrashAsync(code) && HomeError.Text == shown)
            ShowError(HomeError, shown + " — отчёт отправлен разработчикам");
    }
}
