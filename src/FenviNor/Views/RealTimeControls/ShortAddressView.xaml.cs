/*
 * Code-behind for a short-address user control that only loads its XAML layout.
 */
using System.Windows.Controls;

using NLog;

namespace FenviNor.Views.RealTimeControls
{
    public partial class ShortAddressView : UserControl
    {
        public ShortAddressView()
        {
            InitializeComponent();
        }
    }
}
