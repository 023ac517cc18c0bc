/*
 * View model for a checkbox that takes its label, tooltip and position from a ControlModel and
 * reports each accepted toggle through its callback.
 */
using System;

namespace FenviNor.ViewModels.Controls
{
	public class BooleanControlModel : IControlModel
	{
		public BooleanControlModel(ControlModel base_cm, bool checkbox_checked, bool is_togglable, bool visible, bool disallow_uncheck_,
			Action<BooleanControlModel, bool> set_check_
		)
		{
			this.BaseControl = base_cm;
			this.is_checked = checkbox_checked;
			// Whether the box can be toggled is fixed at construction.
			this.IsEnabled = is_togglable;
			this.Visible = visible;
			this.disallow_uncheck = disallow_uncheck_;
			this.check_set = set_check_;
		}

		private readonly Action<BooleanControlModel, bool> check_set;
		private readonly bool disallow_uncheck;

		private bool is_checked;

		public bool IsChecked
		{
			get
			{
				return this.is_checked;
			}
			set
			{
				// With disallow_uncheck, a checked box ignores every further set, including
				// setting it checked again, and the callback is not called.
				if(this.disallow_uncheck && this.is_checked)
				{
					return;
				}

				this.is_checked = value;
				check_set.Invoke(this, value);
				
			}
		}

		public ControlModel BaseControl { get; }

		public string Label => BaseControl.Label;

		public string ToolTip => BaseControl.ToolTip;

		public int X => BaseControl.X;

		public int Y => BaseControl.Y;

		public bool Visible { get; }

		public bool IsEnabled { get; }
	}
}
