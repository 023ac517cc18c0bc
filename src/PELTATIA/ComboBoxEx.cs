using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace PELTATIA
{
    /// <summary>
    /// ComboBox whose dropdown opening can be intercepted and cancelled through
    /// <see cref="OnCancelableDropDown"/>. When no handler cancels, the default
    /// opening behaviour of the base class runs.
    /// </summary>
    public class ComboBoxEx : ComboBox
    {
        /// <summary>
        /// Raised when the dropdown opens. Setting Cancel on the event arguments
        /// closes it again and stops the default opening behaviour from running.
        /// </summary>
        public event CancelEventHandler OnCancelableDropDown;

        /// <summary>
        /// A new argument object is passed in each time, so a cancel lasts for one opening only.
        /// </summary>
        protected void InternalOnDropDownOpened(CancelEventArgs e)
        {
            OnCancelableDropDown?.Invoke(this, e);
        }

        /// <summary>
        /// Raises <see cref="OnCancelableDropDown"/> and falls back on the base behaviour
        /// unless a handler cancelled it.
        /// </summary>
        protected override void OnDropDownOpened(EventArgs e)
        {
            var opened = new CancelEventArgs();
            InternalOnDropDownOpened(opened);

            // When a handler cancels, the base handler does not run, so DropDownOpened subscribers
            // are not notified, and the dropdown, already open by now, is closed again.
            if (!opened.Cancel)
                base.OnDropDownOpened(e);
            else
                IsDropDownOpen = false;
        }
    }
}
