using System.Windows;
using System.Windows.Controls;

namespace Elvotra
{
    /// <summary>
    /// Interaction logic for LoggerDecoderWindow.xaml
    /// </summary>
    public partial class LoggerDecoderWindow : Window
    {
        public LoggerDecoderWindow()
        {
            InitializeComponent();
        }

        /// <summary>If the scroller scrolls, scroll back to end, if already at end</summary>
        private void scrollviewer_Messages_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scroller = sender as ScrollViewer;
            bool scrollToBottomIfExtentHeightChanges = true;

            if (scroller.Tag != null) {
                // Tag contains the autoscroll state
                scrollToBottomIfExtentHeightChanges = (bool)scroller.Tag;
            }
            // A zero extent change means the user scrolled; autoscroll stays on only if they
            // stopped at the bottom.
            if (e.ExtentHeightChange == 0) {
                // User scroll event : set or unset autoscroll mode
                scrollToBottomIfExtentHeightChanges = scroller.ScrollableHeight == scroller.VerticalOffset;
            }
            else {
                // Content scroll event : autoscroll if it is allowed
                if (scrollToBottomIfExtentHeightChanges) {
                    // New content arrived while autoscroll is on, so the view follows the end of
                    // the log.
                    scroller.ScrollToEnd();
                }
            }

            // Store new autoscroll state in Tag for later use
            scroller.Tag = scrollToBottomIfExtentHeightChanges;
        }
    }
}
