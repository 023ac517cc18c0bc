/*
 * Code-behind for a tunable-white real-time control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FenviNor.Views.RealTimeControls
{
    public partial class TunableWhiteRealTimeControlView : UserControl
    {
        public TunableWhiteRealTimeControlView()
        {
            InitializeComponent();
        }
    }
}
