/*
 * Code-behind for a single-channel real-time control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FenviNor.Views.RealTimeControls
{
    public partial class SingleChannelRealTimeControlView : UserControl
    {
        public SingleChannelRealTimeControlView()
        {
            InitializeComponent();
        }
    }
}
