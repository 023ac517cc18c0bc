/*
 * Code-behind for a WPF user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace Elvotra;

public partial class BooleanParameterView : UserControl
{
    public BooleanParameterView()
    {
        InitializeComponent();
    }
}
