using System.Windows;
using System.Windows.Controls;

namespace RalnoVex.Views;

/// <summary>
/// Interaction logic for SettingsView.xaml
/// </summary>
public partial class SettingsView : System.Windows.Controls.UserControl
{
    public SettingsView()
    {
        // Only loads the XAML markup; this view has no code-behind logic.
        InitializeComponent();
    }
}
