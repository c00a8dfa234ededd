/*
 * Code-behind for the tools view, which only loads its XAML markup.
 */
using RalnoVex.ViewModels;
using System.Windows.Controls;

namespace RalnoVex.Views;

public partial class ToolsView : UserControl
{
    public ToolsView() => InitializeComponent();
}
