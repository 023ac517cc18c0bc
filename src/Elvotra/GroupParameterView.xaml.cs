/*
 * Hosts a parameter group in an expander and, once the expander loads, stretches the
 * ContentPresenter that VisTreeHelper.FindChild returns to full width.
 */
using System.Windows;
using System.Windows.Controls;
using static FenviNor.Views.ExpanderHeaderUtils;

namespace Elvotra;

/// <summary>
/// Interaction logic for GroupParameterView.xaml
/// </summary>
public partial class GroupParameterView : UserControl
{
    public GroupParameterView()
    {
        InitializeComponent();
    }

    private void expander_Loaded(object sender, RoutedEventArgs e)
    {
        var expander = sender as Expander;
        var cp = VisTreeHelper.FindChild<ContentPresenter>(expander);
        // A null result means no presenter was found, and the layout is left as it is.
        if (cp is not null)
        {
            cp.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
    }
}
