/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace Jallavan.Pos.Desktop;

public partial class CloudStoreLogo : UserControl
{
    public CloudStoreLogo() => InitializeComponent();
}
