/*
 * Code-behind that connects view events to the view model and keeps the revision panels and the
 * message scroller in step. Both revision panels show when either bound label has content, and the
 * message view follows new text until the user scrolls away. Rendering completion and combo box
 * openings go to the data context cast to IMainVMToView, so it must implement that interface
 * before those events fire.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using PropertyChanged;
using System.Windows;
using System;
using System.Windows.Data;

namespace PELTATIA
{
    using TextBox = System.Windows.Controls.TextBox;
    using ScrollViewer = System.Windows.Controls.ScrollViewer;
    using ScrollChangedEventArgs = System.Windows.Controls.ScrollChangedEventArgs;
    using ListBox = System.Windows.Controls.ListBox;
    using Grid = System.Windows.Controls.Grid;
    using MessageBox = System.Windows.MessageBox;
    using PasswordBox = System.Windows.Controls.PasswordBox;
    using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
    using TabControl = System.Windows.Controls.TabControl;
    using CheckBox = System.Windows.Controls.CheckBox;
    using ComboBox = System.Windows.Controls.ComboBox;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Both labels share one handler, so the panels are re-evaluated whenever either
            // label's bound target updates.
            productRevisionLabel.TargetUpdated += ElvotraModeLabels_TargetUpdated;
            hardwareRevisionLabel.TargetUpdated += ElvotraModeLabels_TargetUpdated;
        }

        private void ElvotraModeLabels_TargetUpdated(object sender, DataTransferEventArgs e)
        {   
            // The panels move together: product content set and hardware null still makes both
            // visible.
            if (productRevisionLabel.Content == null && hardwareRevisionLabel.Content == null)
            {
                productRevisionPanel.Visibility = Visibility.Collapsed;
                hardwareRevisionPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                productRevisionPanel.Visibility = Visibility.Visible;
                hardwareRevisionPanel.Visibility = Visibility.Visible;
            }
        }

        private void scrollviewer_Messages_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scroll = sender as ScrollViewer;
            bool autoscroll = true;
            // Tag stores the autoscroll flag between events; a null Tag on the first event leaves
            // autoscroll on.
            if (scroll.Tag != null)
            {
                autoscroll = (bool)scroll.Tag;
            }

            if (e.ExtentHeightChange == 0)
            {
                // Content unchanged : user scroll event
                autoscroll = (scroll.ScrollableHeight == scroll.VerticalOffset);
            }
            else
            {
                // Content changed : auto scroll if updated
                if (autoscroll)
                    scroll.ScrollToEnd();
            }

            scroll.Tag = autoscroll;   
        }

        /// <summary>
        /// Runs after the window first renders, letting the view model start work that needs a
        /// drawn window.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {   
            ((IMainVMToView)this.DataContext).WindowRenderingComplete();
        }

        private void upperComboBox_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!((IMainVMToView)this.DataContext).CanChangeUpperComboboxSelection())
            {
                // Cancelling keeps the drop-down closed, so the selection cannot change while the
                // view model disallows it.
                e.Cancel = true;
            }
        }
    }
}
