/*
 * Code-behind for the store view, which only loads its XAML markup.
 */
using RalnoVex.ViewModels;
using System.Windows.Controls;

namespace RalnoVex.Views;

public partial class StoreView : UserControl
{
    public StoreView() => InitializeComponent();
}
