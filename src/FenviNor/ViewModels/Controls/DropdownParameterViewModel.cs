/*
 * Dropdown view model holding its options and the selected option. Fody's PropertyChanged weaving
 * adds change notification, and a new selection is reported through the item_selected callback.
 */
using System;
using System.Collections.Generic;
using driver_config_common.src.Driver.Features;
using PropertyChanged;

namespace FenviNor.ViewModels.Controls
{
#pragma warning disable CA1030 //interfaces aren't supported by fody propertychanged
	[AddINotifyPropertyChangedInterface]
	public class DropdownParameterViewModel : IDropdownParameterViewModel, IControlModel
	{
		private readonly Action<DropdownParameterViewModel, DropdownOption> new_item_selected_;

		private DropdownOption internal_selected_item_;

		public bool Visible { get; } = true;

		public DropdownParameterViewModel(string label, string tooltip, int x, int y, List<DropdownOption> items,
			DropdownOption current_item, Action<DropdownParameterViewModel, DropdownOption> item_selected)
		{
			this.Label = label;
			this.ToolTip = tooltip;
			this.X = x;
			this.Y = y;
			this.Items = items;
			// The initial item is set directly, so construction does not invoke the callback.
			this.internal_selected_item_ = current_item;
			this.new_item_selected_ = item_selected;
		}

		public List<DropdownOption> Items { get; }

		public DropdownOption SelectedItem
		{
			get { return this.internal_selected_item_; }
			set
			{
				// Uses object.Equals, so reselecting the current option does not fire the
				// callback, and neither does assigning null when nothing is selected.
				if (Equals(this.internal_selected_item_, value))
				{
					return;
				}
				this.internal_selected_item_ = value;
				this.new_item_selected_.Invoke(this, value);
			}
		}

		private bool _is_enabled = true;
		public bool IsEnabled
		{
			get
			{
				return this._is_enabled; 
			}
			set
			{
				// Setting the same enabled state is a no-op.
				if(this._is_enabled == value)
				{
					return;
				}

				this._is_enabled = value;
			}
		}

		public string Label { get; }

		public string ToolTip { get; }

		public int X { get; }

		public int Y { get; }
	}
#pragma warning restore CA1030
}
