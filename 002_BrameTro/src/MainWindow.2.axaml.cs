using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace BrameTro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Code-behind for MainWindow.axaml; the markup declares all named controls and resources.
    /// </summary>
    public MainWindow()
    {
        // Must run first: it loads the XAML and creates the named controls.
        InitializeComponent();
    }
}
