/*
 * Drives the launcher main window's pages: page switching, the status refresh, install and sync
 * progress, portal and news loading, login or registration, the settings form and the log view.
 * Each handler reads state from _svc and writes it into named controls. RefreshAll recomputes
 * labels and enabled flags from the game folder, login, runner, busy and sync state, so handlers
 * call it again after changing any of these. Errors go through ShowError and Guard, which show a
 * TextBlock only when it has text. OnLog buffers lines under a lock and posts to the UI thread,
 * where a 300 ms one-shot timer flushes them to LogBox while the logs page is visible.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Ixdavan.Core;

namespace BrameTro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes exactly one of the five pages visible and marks the matching nav button active.
    /// Opening Logs flushes buffered text. Opening News starts LoadPortal without awaiting it, and
    /// does so on each visit until a news fetch has succeeded.
    /// </summary>
    private void ShowPage(Button nav, Control page)
    {
        foreach (var p in new Control[] { PageHome, PageAccount, PageNews, PageSettings, PageLogs })
            p.IsVisible = p == page;
        foreach (var n in new[] { NavHome, NavAccount, NavNews, NavSettings, NavLogs })
            n.Classes.Set("active", n == nav);
        if (page == PageLogs) FlushLog();
        if (page == PageNews && !_newsLoaded) _ = LoadPortal();
    }

    // ── Состояние ────────────────────────────────────────────────────────
    private void RefreshAll()
    {
        var s = _svc.Current;
        var loggedIn = _svc.LoggedIn;
        var ini = loggedIn ? Initials(s.Nickname) : "?";
        ProfileAvatar.Text = AccountAvatar.Text = ini;
        ProfileNick.Text = loggedIn ? s.Nickname : "Гость";
        // Pads the UUID with spaces before taking eight characters, so a short or null UUID cannot
        // make the slice throw; for example "ab12" shows as "#ab12" followed by four spaces.
        ProfileSub.Text = loggedIn ? "#" + (s.Uuid ?? "").PadRight(8)[..8] : "Войдите в аккаунт";

        LoggedInPanel.IsVisible = loggedIn;
        LoginPanel.IsVisible = !loggedIn;
        LoggedNick.Text = s.Nickname;
        LoggedUuid.Text = "UUID " + s.Uuid;

        ConnectBox.IsChecked = s.ConnectToServer;
        GameDirLine.Text = _svc.GameDir ?? "Сборка не установлена";
        GameDirPill.Text = _svc.GameDir ?? "Папка не выбрана";
        GameDirDot.Classes.Set("on", _svc.GameDir != null);
        PickInstallDirText.Text = _svc.GameDir == null ? "Папка установки" : "Сменить папку";
        OpenGameDir.IsEnabled = _svc.GameDir != null;

        var running = _svc.Runner.IsRunning;
        var installed = _svc.GameDir != null;

        StopButton.IsVisible = running;
        // Main button label priority: running first, then not installed, then a non-empty pending
        // plan, else plain play.
        MainButton.IsEnabled = !_busy && !running && !_svc.Syncing;
        MainButtonText.Text = running ? "ИГРА ЗАПУЩЕНА"
            : !installed ? "УСТАНОВИТЬ"
            : _pending is { IsEmpty: false } ? "ОБНОВИТЬ И ИГРАТЬ"
            : "ИГРАТЬ";
        ProgressCancel.IsVisible = _svc.Syncing;

        // Update checks and file verification both need an installed game and no busy or running
        // state.
        CheckUpdates.IsEnabled = VerifyFiles.IsEnabled = installed && !_busy && !running;
    }

    /// <summary>Avatar letters: the first two of the nick.</summary>
    private static string Initials(string? nick) =>
        string.IsNullOrEmpty(nick) ? "?" : nick[..Math.Min(2, nick.Length)].ToUpperInvariant();

    /// <summary>
    /// A null or empty text hides the block, so passing null clears an earlier message.
    /// </summary>
    private static void ShowError(TextBlock b, string? text)
    {
        b.Text = text;
        b.IsVisible = !string.IsNullOrEmpty(text);
    }

    /// <summary>
    /// Runs the action synchronously, clears the block on success and otherwise shows the message
    /// from LauncherException.From. Callers such as OnSaveSettings read b.IsVisible afterwards to
    /// learn whether it failed.
    /// </summary>
    private static void Guard(TextBlock b, Action act)
    {
        try { act(); ShowError(b, null); }
        catch (Exception ex) { ShowError(b, LauncherException.From(ex).Message); }
    }

    private async Task OnMain()
    {
        // Gives HomeError its error styling up front, since Guard may report into it later.
        HomeError.Classes.Set("error", true);
        // With no game folder, opens the install card and fills in the default folder if the field
        // is blank. Without a login, sends the user to the account page. Only when both hold does
        // it sync and launch.
        if (_svc.GameDir == null)
        {
            InstallCard.IsVisible = true;
            if (string.IsNullOrWhiteSpace(InstallDir.Text))
                InstallDir.Text = Install.DefaultDir();
            await PreviewInstall();
            return;
        }
        if (!_svc.LoggedIn)
        {
            ShowPage(NavAccount, PageAccount);
            ShowError(AuthError, "Сначала войдите в аккаунт");
            return;
        }
        await DoSync(null, false, launchAfter: true);
    }

    private async Task PreviewInstall()
    {
        // Does nothing while the install card is hidden. A failure is written into InstallInfo
        // itself rather than into an error block.
        if (!InstallCard.IsVisible) return;
        try
        {
            var (dir, bytes, files, free) = await _svc.PreviewInstallAsync(InstallDir.Text ?? "");
            // The free-space part is added only when the preview returns a value for it.
            InstallInfo.Text = $"Папка: {dir}\nСкачать: {Fmt.Bytes(bytes)} ({files} файлов)" + (free is { } f ? $" · свободно {Fmt.Bytes(f)}" : "");
        }
        catch (Exception ex)
        {
            InstallInfo.Text = LauncherException.From(ex).Message;
        }
    }

    // ── Синхронизация ────────────────────────────────────────────────────
    private void ShowProgress(Progress p, string phase = "Файлы")
    {
        ProgressBar.IsIndeterminate = false;
        // Scales progress to thousandths, e.g. 250 of 1000 bytes gives 250. A zero total shows the
        // bar as full.
        ProgressBar.Value = p.TotalBytes > 0 ? p.DoneBytes * 1000.0 / p.TotalBytes : 1000;
        ProgressText.Text = $"{phase}: {p.DoneFiles} из {p.TotalFiles}";
        // Speed is computed only after more than half a second has elapsed. Before that it is 0
        // and left out of the detail line.
        var speed = p.Elapsed.TotalSeconds > 0.5 ? p.DoneBytes / p.Elapsed.TotalSeconds : 0;
        ProgressDetail.Text = Fmt.Bytes(p.DoneBytes) + " из " + Fmt.Bytes(p.TotalBytes)
            + (speed > 0 ? $" · {Fmt.Bytes((long)speed)}/с" : "")
            + (p.Current.Length > 0 ? $" · {p.Current}" : "");
    }

    private void ShowPrepare(PrepareEvent ev)
    {
        ProgressText.Text = "Подготовка ресурсов Horizon…";
        // Without a fraction the bar keeps its previous state. For the detail line, Message takes
        // precedence over Error.
        if (ev.Fraction is { } f)
        {
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = f * 1000.0;
        }
        if ((ev.Message ?? ev.Error) is { } msg)
            ProgressDetail.Text = msg;
    }

    private async Task OnPickDir()
    {
        var folder = await PickFolder();
        if (folder == null) return;
        // A folder that already holds an install becomes the game folder, followed by a quiet
        // fresh plan and a UI refresh. Any other folder is treated as a new install target and
        // previewed.
        if (Launch.IsInstalled(folder))
        {
            Guard(HomeError, () => _svc.SetGameDir(folder));
            InstallCard.IsVisible = false;
            await RefreshPlan(verify: false, fresh: true, quiet: true);
            RefreshAll();
            return;
        }
        InstallCard.IsVisible = true;
        InstallDir.Text = folder;
        await PreviewInstall();
    }

    private async Task LoadPortal()
    {
        // Build info and news are fetched in separate try blocks, so a build-info failure is
        // ignored silently and news still loads.
        try
        {
            var build = await _svc.BuildInfoAsync();
            if (build != null)
            {
                if (build.GeneratedAtUtc is { } g) TileDate.Text = g.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
                if (build.LauncherRelease is { } rel && Portal.IsNewer(rel.Version, Settings.Version))
                {
                    ReleaseNotice.IsVisible = true;
                    ReleaseTitle.Text = "Новая версия лаунчера: " + rel.Version;
                    ReleaseBadge.Text = rel.Severity switch { "critical" => "критично", "high" => "важно", _ => "обновление" };
                    ReleaseText.Text = rel.Message;
                    // Only an absolute https URL is kept. Otherwise the download button stays
                    // hidden.
                    _releaseUrl = Uri.TryCreate(rel.DownloadUrl, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? u : null;
                    ReleaseDownload.IsVisible = _releaseUrl != null;
                }
            }
        }
        catch (Exception) { }

        try
        {
            var news = await _svc.NewsAsync();
            // Set only after the fetch succeeds, so a failed load is retried on the next visit to
            // News.
            _newsLoaded = true;
            NewsList.Children.Clear();
            NewsEmpty.IsVisible = news.Count == 0;
            NewsEmpty.Text = "Новостей пока нет";
            // At most 30 cards are listed. The first item also fills the home page's news card.
            foreach (var item in news.Take(30))
                NewsList.Children.Add(NewsCard(item));
            var latest = news.FirstOrDefault();
            if (latest != null)
            {
                HomeNewsCard.IsVisible = true;
                HomeNewsTitle.Text = latest.Title;
                HomeNewsDate.Text = latest.PublishedAtUtc?.ToLocalTime().ToString("dd.MM.yyyy") ?? "";
                HomeNewsSummary.Text = latest.Summary;
            }
        }
        catch (Exception)
        {
            NewsEmpty.IsVisible = true;
            NewsEmpty.Text = "Не удалось загрузить новости";
        }
    }

    /// <summary>
    /// Builds one news card. The body starts hidden and the button toggles it and its own label.
    /// The button is hidden when the body is blank, and the summary is hidden when it is blank.
    /// With no date, the meta line holds only the pinned prefix, if any.
    /// </summary>
    private static Control NewsCard(NewsItem item)
    {
        var body = new TextBlock
        {
            Text = item.Body,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
            Margin = new Thickness(0, 6, 0, 0),
        };
        body.Classes.Add("muted");

        var more = new Button
        {
            Content = "Читать полностью",
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = !string.IsNullOrWhiteSpace(item.Body),
        };
        more.Classes.Add("ghost");
        more.Click += (_, _) =>
        {
            body.IsVisible = !body.IsVisible;
            more.Content = body.IsVisible ? "Свернуть" : "Читать полностью";
        };

        var title = new TextBlock { Text = item.Title, TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("h2");

        var meta = new TextBlock
        {
            Text = (item.IsPinned ? "ЗАКРЕПЛЕНО · " : "") + item.PublishedAtUtc?.ToLocalTime().ToString("dd.MM.yyyy"),
        };
        meta.Classes.Add("label");

        var summary = new TextBlock
        {
            Text = item.Summary,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = !string.IsNullOrWhiteSpace(item.Summary),
        };
        summary.Classes.Add("muted");

        var card = new Border
        {
            Child = new StackPanel
            {
                Spacing = 8,
                Children = { meta, title, summary, body, more },
            },
        };
        card.Classes.Add("card");
        return card;
    }

    private async Task<string?> PickFolder()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Папка игры",
            AllowMultiple = false,
        });
        // Returns the first picked folder's local path, or null on cancel. TryGetLocalPath can
        // also yield null for a folder without a local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    // ── Аккаунт ──────────────────────────────────────────────────────────
    private void SetRegisterMode(bool register)
    {
        // Switches between login and registration, showing the second password box only for
        // registration and clearing any auth error.
        _registerMode = register;
        Pass2Box.IsVisible = register;
        LoginButton.Content = register ? "Зарегистрироваться" : "Войти";
        ToggleRegister.Content = register ? "Уже есть аккаунт? Войти" : "Нет аккаунта? Регистрация";
        ShowError(AuthError, null);
    }

    private async Task OnLogin()
    {
        var nick = NickBox.Text?.Trim() ?? "";
        var pass = PassBox.Text ?? "";
        // The password match is checked before any service call, and only in registration mode.
        if (_registerMode && pass != Pass2Box.Text)
        {
            ShowError(AuthError, "Пароли не совпадают");
            return;
        }
        // The button is disabled for the whole call.
        LoginButton.IsEnabled = false;
        await Busy(AuthError, async () =>
        {
            if (_registerMode)
                await _svc.RegisterAsync(nick, pass);
            else
                await _svc.LoginAsync(nick, pass);
            // Runs only if the register or login call did not throw, so failed attempts keep the
            // typed passwords.
            PassBox.Text = Pass2Box.Text = "";
            SetRegisterMode(false);
        });
        LoginButton.IsEnabled = true;
        if (_svc.LoggedIn)
            ShowPage(NavHome, PageHome);
    }

    // ── Настройки ────────────────────────────────────────────────────────
    private void LoadSettingsForm()
    {
        var s = _svc.Current;
        MinMem.Value = s.MinMemoryMb;
        MaxMem.Value = s.MaxMemoryMb;
        WinW.Value = s.Width;
        WinH.Value = s.Height;
        JavaBox.Text = s.JavaPath;
        CloseOnLaunchBox.IsChecked = s.CloseOnLaunch;
        EngineHorizon.IsChecked = s.Engine == Engine.Horizon;
        EngineJava.IsChecked = s.Engine == Engine.Java;
    }

    private async Task OnSaveSettings()
    {
        SettingsMsg.Classes.Set("error", true);
        // The previous engine is captured before the update so that a change can trigger a new
        // plan below.
        var previous = _svc.Current.Engine;
        var engine = EngineJava.IsChecked == true ? Engine.Java : Engine.Horizon;
        Guard(SettingsMsg, () =>
        {
            // Empty numeric boxes become 0 and values are truncated to int. Settings.Validate
            // decides whether they are acceptable.
            var min = (int)MinMem.Value.GetValueOrDefault();
            var max = (int)MaxMem.Value.GetValueOrDefault();
            var w = (int)WinW.Value.GetValueOrDefault();
            var h = (int)WinH.Value.GetValueOrDefault();
            var java = string.IsNullOrWhiteSpace(JavaBox.Text) ? null : JavaBox.Text.Trim();
            Settings.Validate(min, max, w, h, java);
            _svc.Update(s =>
            {
                s.MinMemoryMb = min;
                s.MaxMemoryMb = max;
                s.Width = w;
                s.Height = h;
                s.JavaPath = java;
                s.CloseOnLaunch = CloseOnLaunchBox.IsChecked == true;
                s.Engine = engine;
            });
        });
        // Guard left the message visible only if it failed, so the success text is shown only
        // after a clean save.
        if (SettingsMsg.IsVisible) return;
        SettingsMsg.Classes.Set("error", false);
        ShowError(SettingsMsg, "Сохранено");
        if (engine != previous && _svc.GameDir != null)
            await RefreshPlan(verify: false, fresh: true, quiet: true);
        RefreshAll();
    }

    // ── Журнал ───────────────────────────────────────────────────────────
    private void OnLog(LogLine line)
    {
        // _logText serves as the lock for both the text buffer and the length queue, which
        // FlushLog also reads.
        lock (_logText)
        {
            var text = (line.IsError ? "! " : "") + line.Text + "\n";
            _logText.Append(text);
            // Each line's length is queued so that the oldest lines can be cut from the front,
            // keeping at most 1000 lines.
            _logLens.Enqueue(text.Length);
            while (_logLens.Count > 1000)
                _logText.Remove(0, _logLens.Dequeue());
            _logDirty = true;
        }
        Dispatcher.UIThread.Post(() =>
        {
            // Schedules a flush only while the logs page is visible and none is pending, batching
            // bursts into one update per 300 ms.
            if (!PageLogs.IsVisible || _logTimer != null) return;
            _logTimer = DispatcherTimer.RunOnce(() =>
            {
                _logTimer = null;
                FlushLog();
            }, TimeSpan.FromMilliseconds(300));
        });
    }

    private void FlushLog()
    {
        lock (_logText)
        {
            // Skips the copy when nothing new arrived and the box already matches the buffer
            // length.
            if (!_logDirty && LogBox.Text?.Length == _logText.Length) return;
            LogBox.Text = _logText.ToString();
            _logDirty = false;
        }
        // Moving the caret to the end keeps the newest lines in view.
        LogBox.CaretIndex = LogBox.Text?.Length ?? 0;
    }
}
