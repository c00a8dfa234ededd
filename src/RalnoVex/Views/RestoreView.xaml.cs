using System.Windows;
using System.Windows.Controls;

namespace RalnoVex.Views;

/// <summary>
/// RestoreView.xaml 的交互逻辑
/// </summary>
public partial class RestoreView : System.Windows.Controls.UserControl
{
    public RestoreView()
    {
        InitializeComponent();
    }
}
