/*
 * Wires the main launcher window to one LauncherService instance. Five navigation buttons switch
 * pages, and the other controls route install, sync, login and settings actions through helper
 * methods. Game output is passed to OnLog, and the game's exit is handled on the UI thread: a
 * non-zero code shows an error and reports a crash, then the window refreshes. Once the window
 * opens, Startup checks the session, refreshes status, loads portal content and builds an update
 * plan when a game directory is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Ixdavan.Core;

namespace BrameTro;

/// Главное окно.
public partial class MainWindow : Window
{
    readonly LauncherService _svc;
    /// <summary>
    /// Accumulated log text; CopyLogs puts its whole contents on the clipboard.
    /// </summary>
    readonly StringBuilder _logText = new();
    readonly Queue<int> _logLens = new();
    Plan? _pending;
    bool _busy, _registerMode, _logDirty;
    IDisposable? _logTimer;
    Uri? _releaseUrl;
    bool _newsLoaded;

    public MainWindow()
    {
        InitializeComponent();
        _svc = new LauncherService();
        // The OS architecture is lowercased and "x64" becomes "x86_64", so X64 shows as x86_64 and
        // Arm64 shows as arm64.
        VersionLine.Text = $"Лаунчер {Settings.Version} · Windows {RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant().Replace("x64", "x86_64")}";

        // Each pair ties a navigation button to its page, and each loop iteration's lambda
        // captures its own pair.
        var pages = new[] { (NavHome, (Control)PageHome), (NavAccount, (Control)PageAccount), (NavNews, (Control)PageNews),
                            (NavSettings, (Control)PageSettings), (NavLogs, (Control)PageLogs) };
        foreach (var (b, p) in pages) b.Click += (_, _) => ShowPage(b, p);
        ProfileCard.Click += (_, _) => ShowPage(NavAccount, PageAccount);
        AllNews.Click += (_, _) => ShowPage(NavNews, PageNews);
        // The URL is copied to a local before the null check, so the click opens the value seen at
        // that moment.
        ReleaseDownload.Click += async (_, _) => { var u = _releaseUrl; if (u != null) await Launcher.LaunchUriAsync(u); };

        MainButton.Click += async (_, _) => await OnMain();
        StopButton.Click += (_, _) => Guard(HomeError, () => _svc.Runner.Stop());
        CheckUpdates.Click += async (_, _) => await RefreshPlan(false, true, false);
        // Differs from CheckUpdates only in the first argument passed to RefreshPlan.
        VerifyFiles.Click += async (_, _) => await RefreshPlan(true, true, false);
        ConnectBox.IsCheckedChanged += (_, _) => Guard(HomeError, () =>
            _svc.Update(s => s.ConnectToServer = ConnectBox.IsChecked == true));
        ProgressCancel.Click += (_, _) => _svc.CancelSync();

        PickInstallDir.Click += async (_, _) => await OnPickDir();
        InstallDir.LostFocus += async (_, _) => await PreviewInstall();
        InstallGo.Click += async (_, _) => await DoSync(InstallDir.Text ?? "");
        InstallExisting.Click += async (_, _) => await PickExisting(HomeError);
        InstallCancel.Click += (_, _) => InstallCard.IsVisible = false;

        LoginButton.Click += async (_, _) => await OnLogin();
        ToggleRegister.Click += (_, _) => SetRegisterMode(!_registerMode);
        LogoutButton.Click += async (_, _) => { await _svc.LogoutAsync(); RefreshAll(); };

        SaveSettings.Click += async (_, _) => await OnSaveSettings();
        OpenGameDir.Click += async (_, _) => { if (_svc.GameDir != null) await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(_svc.GameDir)); };
        ChangeGameDir.Click += async (_, _) => await PickExisting(SettingsMsg);

        CopyLogs.Click += async (_, _) => { if (Clipboard != null) await Clipboard.SetTextAsync(_logText.ToString()); };

        _svc.Runner.Output += OnLog;
        // Posting to the UI thread lets the handler touch controls. The crash report is started
        // without being awaited, so the refresh is not delayed.
        _svc.Runner.Exited += code => Dispatcher.UIThread.Post(() =>
        {
            if (code != 0)
            {
                var shown = $"Игра завершилась с кодом {code} — подробности в журнале";
                ShowError(HomeError, shown);
                _ = ReportCrashAsync(code, shown);
            }
            // Restores a window that was minimized while the game ran.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            RefreshAll();
        });
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty && WindowState == WindowState.Minimized) Memory.Trim();
        };
        Closed += (_, _) => _svc.Dispose();

        LoadSettingsForm();
        RefreshAll();
        // Startup is deferred to Opened so it runs after the window is shown, not in the
        // constructor.
        Opened += async (_, _) => await Startup();
    }

    async Task Startup()
    {
        // The status refresh starts first and is awaited only later, so it runs while the session
        // check and crash-report sending proceed.
        var statusTask = RefreshStatus();
        if (_svc.LoggedIn && !await _svc.CheckSessionAsync()) ShowError(AuthError, "Сессия истекла — войдите заново");
        RefreshAll();
        _ = _svc.SendCrashReportsAsync();
        await statusTask;
        LoadPortal();
        // Skipped when no game directory is known; the flags differ from both buttons in the third
        // argument.
        if (_svc.GameDir != null) await RefreshPlan(false, false, true);
        if (!_svc.LoggedIn) ShowPage(NavAccount, PageAccount);  // без входа открываем на вкладку входа
        Memory.Trim();                           // после первого плана
    }
}
