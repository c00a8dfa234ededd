/*
 * Code-behind for CleanupView; it only builds the XAML content.
 */
using System.Windows.Controls;

namespace RalnoVex.Views;

public partial class CleanupView : UserControl
{
    public CleanupView() => InitializeComponent();
}
