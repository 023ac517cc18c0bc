/*
 * Code-behind whose constructor only loads the view defined in the matching XAML through
 * InitializeComponent.
 */
using PELTATIA;
using System.Windows.Controls;

namespace FenviNor.Views
{
    /// <summary>
    /// Interaction logic for DropdownParameterView.xaml
    /// </summary>
    public partial class DropdownParameterView : UserControl
    {
        public DropdownParameterView()
        {
            InitializeComponent();
        }
    }
}
