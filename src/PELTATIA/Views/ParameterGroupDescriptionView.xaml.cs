/*
 * Code-behind for a parameter group description control; it only loads its markup in the
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace PELTATIA.Views
{
    /// <summary>
    /// Interaction logic for ParameterGroupDescriptionView.xaml
    /// </summary>
    public partial class ParameterGroupDescriptionView : UserControl
    {
        public ParameterGroupDescriptionView()
        {
            InitializeComponent();
        }
    }
}
