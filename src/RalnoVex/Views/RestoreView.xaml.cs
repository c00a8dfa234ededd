using System.Windows;
using System.Windows.Controls;

namespace RalnoVex.Views;

/// <summary>
/// Interaction logic for RestoreView.xaml
/// </summary>
public partial class RestoreView : System.Windows.Controls.UserControl
{
    public RestoreView()
    {
        // Only loads the XAML markup; this view has no code-behind logic.
        InitializeComponent();
    }
}
