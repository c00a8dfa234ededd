/*
 * Code-behind for BackupView; it only loads the XAML content.
 */
using System.Windows.Controls;

namespace RalnoVex.Views;

public partial class BackupView : UserControl
{
    public BackupView() => InitializeComponent();
}
