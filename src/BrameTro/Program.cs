using Avalonia;

namespace BrameTro;

static class Program
{
    /// <summary>Desktop start: App creates MainWindow, which creates its own LauncherService.</summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
