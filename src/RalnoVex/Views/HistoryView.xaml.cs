/*
 * Code-behind for HistoryView; it only loads its XAML-declared content.
 */
using System.Windows.Controls;

namespace RalnoVex.Views;

public partial class HistoryView : UserControl
{
    public HistoryView() => InitializeComponent();
}
