using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using BrameTro;
using Ixdavan.Core;

namespace Ixdavan.Tests;

/// <summary>The real App and MainWindow, headless, against the stand-in server.</summary>
public class WindowTests
{
    static MainWindow Open(Settings? settings = null)
    {
        // A fresh settings folder for each window: MainWindow uses the default settings path.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        // Settings are written before the window exists so MainWindow reads them at startup.
        settings?.Save(Settings.DefaultPath());
        var w = new MainWindow();
        w.Show();
        return w;
    }

    static T C<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    static void Click(Window w, string name) => C<Button>(w, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms, at most 400 times (about 20 s). The final assert fails the test if
        // the condition never holds.
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task StartupShowsTheServerAndTheBuild()
    {
        var w = Open();
        // Waits for both the server status and the build tiles, which can arrive separately.
        await Until(() => C<TextBlock>(w, "OnlineText").Text == "Сервер онлайн" && C<TextBlock>(w, "TileFiles").Text != "—");
        Assert.Contains("MINECRAFT 1.21.1", C<TextBlock>(w, "ServerLine").Text);
        Assert.Equal("1.21.1", C<TextBlock>(w, "TileMc").Text);
        Assert.Equal("9", C<TextBlock>(w, "TileFiles").Text);
        Assert.Equal("2", C<TextBlock>(w, "TileMods").Text);
        Assert.StartsWith("Лаунчер ", C<TextBlock>(w, "VersionLine").Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task SignInShowsTheNickOrTheError()
    {
        var nick = Stand.NewNick();
        // The account is made through a throwaway Stand. The window signs in with its own service.
        using (var t = new Stand()) await t.Auth.RegisterAsync(nick, "secret1");
        var w = Open();
        C<TextBox>(w, "NickBox").Text = nick;
        C<TextBox>(w, "PassBox").Text = "wrong-password";
        Click(w, "LoginButton");
        await Until(() => C<TextBlock>(w, "AuthError").IsVisible);
        Assert.Equal("Неверный ник или пароль", C<TextBlock>(w, "AuthError").Text);

        C<TextBox>(w, "PassBox").Text = "secret1";
        Click(w, "LoginButton");
        await Until(() => C<TextBlock>(w, "ProfileNick").Text == nick);
        Assert.Equal(nick, C<TextBlock>(w, "LoggedNick").Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task CheckForUpdatesShowsTheBuildStateOrTheFailure()
    {
        using var t = new Stand();
        await t.Installed(Engine.Java);
        // The window takes the installed folder and the Java engine from these settings.
        var w = Open(new Settings { EngineName = "Java", GameDir = t.GameDir });
        await Until(() => C<Control>(w, "PageAccount").IsVisible);
        var msg = C<TextBlock>(w, "HomeError");
        Click(w, "CheckUpdates");
        await Until(() => msg.Text == "Все файлы на месте");
        // A clean result is not styled as an error.
        Assert.False(msg.Classes.Contains("error"));

        // A failed check must not be reported as the earlier empty plan.
        Directory.Delete(t.GameDir, true);
        // With the game folder gone, the same check must now fail.
        Click(w, "CheckUpdates");
        await Until(() => msg.Text == "Сборка ещё не установлена");
        Assert.True(msg.Classes.Contains("error"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task BadSettingsAreRefusedAndTheOldOnesKept()
    {
        var w = Open();
        C<NumericUpDown>(w, "MinMem").Value = 4096;
        // A minimum above the maximum is refused.
        C<NumericUpDown>(w, "MaxMem").Value = 2048;
        Click(w, "SaveSettings");
        await Until(() => C<TextBlock>(w, "SettingsMsg").IsVisible);
        Assert.StartsWith("Память:", C<TextBlock>(w, "SettingsMsg").Text);
        // The saved file still holds the earlier maximum, 4096, not the refused 2048.
        Assert.Equal(4096, Settings.Load(Settings.DefaultPath()).MaxMemoryMb);
        w.Close();
    }
}
