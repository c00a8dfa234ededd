/*
 * Code-behind for DashboardView; the constructor only calls InitializeComponent.
 */
using System.Windows.Controls;

namespace RalnoVex.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}
