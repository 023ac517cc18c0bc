/*
 * View model for a numeric field whose displayed double is clamped on edit and passed to a
 * callback. Its validity is fixed at construction and reported through IDataErrorInfo.
 */
using System;

namespace FenviNor.ViewModels.Controls
{
	public class DoubleControlModel : IControlModel, System.ComponentModel.IDataErrorInfo
	{
		private readonly ControlModel BaseControl;

		private readonly PELTATIA.I_DoubleClamper clamper;
		private readonly bool is_valid;

		private readonly Action<DoubleControlModel, double> value_updated;

		private double displayed_value;

		public bool Visible { get; } = true;

		public DoubleControlModel(ControlModel base_cm, double value, PELTATIA.I_DoubleClamper clamper_, bool is_valid_, bool is_enabled,
			Action<DoubleControlModel, double> value_updated_)
		{
			this.BaseControl = base_cm;
			this.displayed_value = value;
			this.clamper = clamper_;
			this.is_valid = is_valid_;
			this.IsEnabled = is_enabled;
			this.value_updated = value_updated_;
		}

		public string ValueToString()
		{
			// "F" gives fixed-point text with the current culture's default number of decimals.
			return displayed_value.ToString("F");
		}

		public double? Value
		{
			get { return displayed_value; }
			set
			{
				// Clearing the field is ignored and the last value is kept.
				if (!value.HasValue)
				{
					return;
				}
				double actual_value;
				if (clamper != null)
				{
					actual_value = clamper.Clamp(value.Value);
				}
				else
				{
					actual_value = value.Value;
				}

				displayed_value = actual_value;

				// The callback receives the clamped value, not the raw input.
				value_updated.Invoke(this, actual_value);
			}
		}

		public bool IsEnabled { get; set; }

		public string this[string propertyName] => this.Validate(propertyName);

		string Validate(string propertyName)
		{
			string validationResult = string.Empty;
			// An empty string means no error; an invalid model flags only Value and returns the
			// text "Error".
			if (propertyName == nameof(Value) && !this.is_valid)
			{
				validationResult = nameof(Error);
			}
			return validationResult;
		}

		public string Label => BaseControl.Label;

		public string ToolTip => BaseControl.ToolTip;

		public int X => BaseControl.X;

		public int Y => BaseControl.Y;

		public string Error => "Value invalid";
	}
}
