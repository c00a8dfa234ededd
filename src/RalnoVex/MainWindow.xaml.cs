/*
 * Hosts the shell view model and restores and saves the window's position, size and maximized
 * state through settings.
 */
using System.ComponentModel;
using System.Windows;
using RalnoVex.Core.Services;
using RalnoVex.ViewModels;

namespace RalnoVex;

public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;
    private readonly ISettingsService _settings;

    public MainWindow(ShellViewModel shell, ISettingsService settings)
    {
        _shell = shell;
        _settings = settings;
        InitializeComponent();
        DataContext = shell;
        var s = settings.Value;
        // Zero width or height means no bounds were ever saved, so the default placement is kept.
        if (s.RememberWindow && s.WindowWidth > 0 && s.WindowHeight > 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (s.WindowLeft, s.WindowTop, s.WindowWidth, s.WindowHeight);
            if (s.WindowMaximized) WindowState = WindowState.Maximized;
        }
        // The shell's start work runs only after the window has loaded.
        Loaded += async (_, _) => await _shell.StartAsync();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!_settings.Value.RememberWindow) return;
        // RestoreBounds gives the normal-state bounds even when maximized, so un-maximizing later
        // returns to them.
        var b = RestoreBounds;
        _settings.Update(s =>
        {
            (s.WindowLeft, s.WindowTop, s.WindowWidth, s.WindowHeight) = (b.Left, b.Top, b.Width, b.Height);
            s.WindowMaximized = WindowState == WindowState.Maximized;
        });
    }
}
