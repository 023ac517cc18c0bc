using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace FenviNor.Views
{
    /// <summary>
    /// A window that asks if the user wants to write the edited values into the TC-Light immidiately or later.
    /// </summary>
    public partial class EditedSmartDataActionView : Window
    {

        public enum ResultType
        {
            /// <summary>
            /// The user has discarded the edited data.
            /// </summary>
            Discard,
            /// <summary>
            /// The user wants to write the edited data immidiately after pressing OK in the main window.
            /// </summary>
            WriteNow,
            /// <summary>
            /// The user wants to write the edited data in the next SmartData update/write cycle.
            /// </summary>
            WriteLater,
            /// <summary>
            /// The user wants to cancel switching away from the SmartData window.
            /// </summary>
            Cancel
        }

        /// <summary>
        /// Stays Cancel unless one of the three button handlers sets another value.
        /// </summary>
        public ResultType Result { get; private set; } = ResultType.Cancel;

        /// <summary>
        /// Each tuple is shown on its own line as "first: second ➔ third". An empty sequence leaves
        /// the text box blank.
        /// </summary>
        public EditedSmartDataActionView(IEnumerable<(string, string, string)> edited_values, bool can_be_written_later)
        {

            this.InitializeComponent();

            foreach (var v in edited_values)
            {
                textBox.Text += v.Item1 + ": " + v.Item2 + " ➔ " + v.Item3 + "\r\n";
            }

            can_be_written_later_ = can_be_written_later;

            // When writing later isn't offered, the shared button becomes Cancel in column 3, and
            // Discard and Write Now shift to columns 2 and 1.
            if (!can_be_written_later_)
            {
                this.buttonWriteLaterOrCancel.SetValue(Grid.ColumnProperty, 3);
                this.buttonWriteLaterOrCancel.Content = "Cancel";
                this.buttonDiscard.SetValue(Grid.ColumnProperty, 2); // move the button to where cancel was.
                this.buttonWriteNow.SetValue(Grid.ColumnProperty, 1); // move the write now button accordingly.
            }
        }

        private void Button_DiscardClicked(object sender, RoutedEventArgs e)
        {
            Result = ResultType.Discard;
            // This flag must be set before Close, or OnClosing cancels the close.
            this.can_close = true;
            this.Close();
        }

        private void Button_WriteNowClicked(object sender, RoutedEventArgs e)
        {
            Result = ResultType.WriteNow;
            this.can_close = true;
            this.Close();
        }

        private void Button_WriteLaterOrCancelClicked(object sender, RoutedEventArgs e)
        {
            if (can_be_written_later_)
                Result = ResultType.WriteLater;
            else
                Result = ResultType.Cancel;
            this.can_close = true;
            this.Close();
        }

        private bool can_close = false;
        private bool can_be_written_later_;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        const uint MF_BYCOMMAND = 0;
        const uint MF_GRAYED = 1;
        const uint SC_CLOSE = 0xF060;


        /// <summary>
        /// Greys out Close in the system menu, which also disables the title-bar close button. The
        /// window is then closed only through its buttons.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The window handle exists only from OnSourceInitialized on, so this can't be done in
            // the constructor.
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            var hSysMenu = GetSystemMenu(helper.Handle, false);
            if (hSysMenu == IntPtr.Zero)
            {
                // The function failed. An incorrect hWnd was passed in, 
                // or some other error occurred. Call GetLastError for 
                // extended error information.
                throw new Exception("Error in OnSourceInitialized");
            }

            EnableMenuItem(hSysMenu, SC_CLOSE, MF_GRAYED);


        }


        /// <summary>
        /// While can_close is false, every close that didn't come from a button handler, such as
        /// Alt+F4, is cancelled.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (can_close == false)
            {
                base.OnClosing(e);
                e.Cancel = true;
            }
        }
    }
}
