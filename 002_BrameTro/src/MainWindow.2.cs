using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Ixdavan.Core;

namespace BrameTro;

public partial class MainWindow : Window
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.20.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public void InitializeComponent(bool b = true)
    {
        if (b == true)
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        Avalonia.Controls.INameScope? nameScope = Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
        NavHome = nameScope?.Find<Avalonia.Controls.Button>("NavHome");
        NavLogs = nameScope?.Find<Avalonia.Controls.Button>("NavLogs");
        NavNews = nameScope?.Find<Avalonia.Controls.Button>("NavNews");
        NavAccount = nameScope?.Find<Avalonia.Controls.Button>("NavAccount");
        NavSettings = nameScope?.Find<Avalonia.Controls.Button>("NavSettings");
        ProfileCard = nameScope?.Find<Avalonia.Controls.Button>("ProfileCard");
        ProfileAvatar = nameScope?.Find<Avalonia.Controls.TextBlock>("ProfileAvatar");
        ProfileNick = nameScope?.Find<Avalonia.Controls.TextBlock>("ProfileNick");
        ProfileSub = nameScope?.Find<Avalonia.Controls.TextBlock>("ProfileSub");
        OnlineDot = nameScope?.Find<Avalonia.Controls.Shapes.Ellipse>("OnlineDot");
        OnlineText = nameScope?.Find<Avalonia.Controls.TextBlock>("OnlineText");
        PageHome = nameScope?.Find<Avalonia.Controls.ScrollViewer>("PageHome");
        ServerLine = nameScope?.Find<Avalonia.Controls.TextBlock>("ServerLine");
        BuildTitle = nameScope?.Find<Avalonia.Controls.TextBlock>("BuildTitle");
        CheckUpdates = nameScope?.Find<Avalonia.Controls.Button>("CheckUpdates");
        TileMc = nameScope?.Find<Avalonia.Controls.TextBlock>("TileMc");
        TileEngine = nameScope?.Find<Avalonia.Controls.TextBlock>("TileEngine");
        TileEngineCaption = nameScope?.Find<Avalonia.Controls.TextBlock>("TileEngineCaption");
        TileSize = nameScope?.Find<Avalonia.Controls.TextBlock>("TileSize");
        TileFiles = nameScope?.Find<Avalonia.Controls.TextBlock>("TileFiles");
        TileMods = nameScope?.Find<Avalonia.Controls.TextBlock>("TileMods");
        TileDate = nameScope?.Find<Avalonia.Controls.TextBlock>("TileDate");
        ReleaseNotice = nameScope?.Find<Avalonia.Controls.Border>("ReleaseNotice");
        ReleaseTitle = nameScope?.Find<Avalonia.Controls.TextBlock>("ReleaseTitle");
        ReleaseBadge = nameScope?.Find<Avalonia.Controls.TextBlock>("ReleaseBadge");
        ReleaseText = nameScope?.Find<Avalonia.Controls.TextBlock>("ReleaseText");
        ReleaseDownload = nameScope?.Find<Avalonia.Controls.Button>("ReleaseDownload");
        InstallCard = nameScope?.Find<Avalonia.Controls.Border>("InstallCard");
        InstallDir = nameScope?.Find<Avalonia.Controls.TextBox>("InstallDir");
        InstallInfo = nameScope?.Find<Avalonia.Controls.TextBlock>("InstallInfo");
        InstallGo = nameScope?.Find<Avalonia.Controls.Button>("InstallGo");
        InstallExisting = nameScope?.Find<Avalonia.Controls.Button>("InstallExisting");
        InstallCancel = nameScope?.Find<Avalonia.Controls.Button>("InstallCancel");
        ProgressText = nameScope?.Find<Avalonia.Controls.TextBlock>("ProgressText");
        ProgressDetail = nameScope?.Find<Avalonia.Controls.TextBlock>("ProgressDetail");
        ProgressCancel = nameScope?.Find<Avalonia.Controls.Button>("ProgressCancel");
        ProgressBar = nameScope?.Find<Avalonia.Controls.ProgressBar>("ProgressBar");
        ProgressCard = nameScope?.Find<Avalonia.Controls.Border>("ProgressCard");
        HomeError = nameScope?.Find<Avalonia.Controls.TextBlock>("HomeError");
        MainButton = nameScope?.Find<Avalonia.Controls.Button>("MainButton");
        MainButtonText = nameScope?.Find<Avalonia.Controls.TextBlock>("MainButtonText");
        StopButton = nameScope?.Find<Avalonia.Controls.Button>("StopButton");
        PickInstallDir = nameScope?.Find<Avalonia.Controls.Button>("PickInstallDir");
        PickInstallDirText = nameScope?.Find<Avalonia.Controls.TextBlock>("PickInstallDirText");
        VerifyFiles = nameScope?.Find<Avalonia.Controls.Button>("VerifyFiles");
        GameDirDot = nameScope?.Find<Avalonia.Controls.Shapes.Ellipse>("GameDirDot");
        GameDirPill = nameScope?.Find<Avalonia.Controls.TextBlock>("GameDirPill");
        ConnectBox = nameScope?.Find<Avalonia.Controls.CheckBox>("ConnectBox");
        HomeNewsCard = nameScope?.Find<Avalonia.Controls.Border>("HomeNewsCard");
        AllNews = nameScope?.Find<Avalonia.Controls.Button>("AllNews");
        HomeNewsTitle = nameScope?.Find<Avalonia.Controls.TextBlock>("HomeNewsTitle");
        HomeNewsDate = nameScope?.Find<Avalonia.Controls.TextBlock>("HomeNewsDate");
        HomeNewsSummary = nameScope?.Find<Avalonia.Controls.TextBlock>("HomeNewsSummary");
        PageAccount = nameScope?.Find<Avalonia.Controls.ScrollViewer>("PageAccount");
        LoggedInPanel = nameScope?.Find<Avalonia.Controls.Grid>("LoggedInPanel");
        AccountAvatar = nameScope?.Find<Avalonia.Controls.TextBlock>("AccountAvatar");
        LoggedNick = nameScope?.Find<Avalonia.Controls.TextBlock>("LoggedNick");
        LoggedUuid = nameScope?.Find<Avalonia.Controls.TextBlock>("LoggedUuid");
        LogoutButton = nameScope?.Find<Avalonia.Controls.Button>("LogoutButton");
        LoginPanel = nameScope?.Find<Avalonia.Controls.StackPanel>("LoginPanel");
        NickBox = nameScope?.Find<Avalonia.Controls.TextBox>("NickBox");
        PassBox = nameScope?.Find<Avalonia.Controls.TextBox>("PassBox");
        Pass2Box = nameScope?.Find<Avalonia.Controls.TextBox>("Pass2Box");
        AuthError = nameScope?.Find<Avalonia.Controls.TextBlock>("AuthError");
        LoginButton = nameScope?.Find<Avalonia.Controls.Button>("LoginButton");
        ToggleRegister = nameScope?.Find<Avalonia.Controls.Button>("ToggleRegister");
        PageNews = nameScope?.Find<Avalonia.Controls.ScrollViewer>("PageNews");
        NewsEmpty = nameScope?.Find<Avalonia.Controls.TextBlock>("NewsEmpty");
        NewsList = nameScope?.Find<Avalonia.Controls.StackPanel>("NewsList");
        PageSettings = nameScope?.Find<Avalonia.Controls.ScrollViewer>("PageSettings");
        EngineHorizon = nameScope?.Find<Avalonia.Controls.RadioButton>("EngineHorizon");
        EngineJava = nameScope?.Find<Avalonia.Controls.RadioButton>("EngineJava");
        MinMem = nameScope?.Find<Avalonia.Controls.NumericUpDown>("MinMem");
        MaxMem = nameScope?.Find<Avalonia.Controls.NumericUpDown>("MaxMem");
        WinW = nameScope?.Find<Avalonia.Controls.NumericUpDown>("WinW");
        WinH = nameScope?.Find<Avalonia.Controls.NumericUpDown>("WinH");
        JavaBox = nameScope?.Find<Avalonia.Controls.TextBox>("JavaBox");
        CloseOnLaunchBox = nameScope?.Find<Avalonia.Controls.CheckBox>("CloseOnLaunchBox");
        GameDirLine = nameScope?.Find<Avalonia.Controls.TextBlock>("GameDirLine");
        OpenGameDir = nameScope?.Find<Avalonia.Controls.Button>("OpenGameDir");
        ChangeGameDir = nameScope?.Find<Avalonia.Controls.Button>("ChangeGameDir");
        SaveSettings = nameScope?.Find<Avalonia.Controls.Button>("SaveSettings");
        SettingsMsg = nameScope?.Find<Avalonia.Controls.TextBlock>("SettingsMsg");
        PageLogs = nameScope?.Find<Avalonia.Controls.Border>("PageLogs");
        CopyLogs = nameScope?.Find<Avalonia.Controls.Button>("CopyLogs");
        LogBox = nameScope?.Find<Avalonia.Controls.TextBox>("LogBox");
        VersionLine = nameScope?.Find<Avalonia.Controls.TextBlock>("VersionLine");
    }
}
