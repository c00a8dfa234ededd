/*
 * Code-behind for the updates view, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace RalnoVex.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView() => InitializeComponent();
}
