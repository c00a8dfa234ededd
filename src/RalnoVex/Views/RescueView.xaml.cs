using System.Windows;
using System.Windows.Controls;

namespace RalnoVex.Views;

/// <summary>
/// Interaction logic for RescueView.xaml
/// </summary>
public partial class RescueView : System.Windows.Controls.UserControl
{
    public RescueView()
    {
        // Only loads the XAML markup; this view has no code-behind logic.
        InitializeComponent();
    }
}
