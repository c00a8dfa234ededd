using System.Windows;
using System.Windows.Controls;

namespace RalnoVex.Views;

/// <summary>
/// RescueView.xaml 的交互逻辑
/// </summary>
public partial class RescueView : System.Windows.Controls.UserControl
{
    public RescueView()
    {
        InitializeComponent();
    }
}
