/*
 * Code-behind for an intensity user control that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenviNor.Views.RealTimeControls
{
    public partial class IntensityView : UserControl
    {
        public IntensityView()
        {
            InitializeComponent();
        }
    }
}
