/*
 * Code-behind for DevicesView; it only initializes the XAML-defined layout.
 */
using System.Windows.Controls;

namespace RalnoVex.Views;

public partial class DevicesView : UserControl
{
    public DevicesView() => InitializeComponent();
}
