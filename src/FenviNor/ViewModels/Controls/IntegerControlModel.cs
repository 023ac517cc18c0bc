/*
 * View model for a nullable integer field. Edits pass through the clamper, are stored and are then
 * reported to the callback. Validity is fixed at construction and reported through IDataErrorInfo.
 * The input field width and digit limit default to 70 and 10 unless the constructor overrides
 * them.
 */
using System;
using System.ComponentModel;
using PELTATIA;

namespace FenviNor.ViewModels.Controls
{
	public class IntegerControlModel : IControlModel, IDataErrorInfo
	{
		private readonly ControlModel BaseControl;

		private readonly I_IntegerClamper clamper;
		private readonly bool is_valid;
		private readonly bool allow_null;

		private readonly Action<IntegerControlModel, long?> value_updated;

		public bool Visible { get; } = true;

		public int InputFieldLength { get; } = 70;

		public int InputFieldMaxDigit { get; } = 10;

		private long? internal_ui_value;

		public IntegerControlModel(ControlModel base_cm, long? internal_ui_value, I_IntegerClamper clamper_, bool is_valid_, bool is_enabled,
			bool allow_null,
			Action<IntegerControlModel, long?> value_updated_, int? input_field_length, int? input_max_digits)
		{
			this.BaseControl = base_cm;
			this.internal_ui_value = internal_ui_value;
			this.clamper = clamper_;
			this.is_valid = is_valid_;
			this.IsEnabled = is_enabled;
			this.allow_null = allow_null;
			this.value_updated = value_updated_;
			
			if (input_field_length.HasValue)
			{
				this.InputFieldLength = input_field_length.Value;
			}

			if (input_max_digits.HasValue)
			{
				this.InputFieldMaxDigit = input_max_digits.Value;
			}
		}

		public string ValueToString()
		{
			// A null value renders as an empty string.
			return this.Value.ToString();
		}

		public long? Value
		{
			get { return this.internal_ui_value; }
			set
			{
				// Null is rejected only when allow_null is false; otherwise null goes to the
				// clamper like any other value.
				if ((!this.allow_null) && !value.HasValue)
				{
					return;
				}

				// Unlike DoubleControlModel, the clamper is called unconditionally here, so one
				// must be supplied.
				long? actual_value = clamper.Clamp(value);

				this.internal_ui_value = actual_value;

				value_updated.Invoke(this, actual_value);
			}
		}

		public bool IsEnabled { get; set; }

		public string Label => BaseControl.Label;

		public string ToolTip => BaseControl.ToolTip;

		public int X => BaseControl.X;

		public int Y => BaseControl.Y;

		public string Error => "Value invalid";

		public string this[string propertyName] => this.Validate(propertyName);

		string Validate(string propertyName)
		{
			string validationResult = string.Empty;
			// An invalid model flags only Value, with the text "Error"; an empty string means no
			// error.
			if (propertyName == nameof(Value) && !this.is_valid)
			{
				validationResult = nameof(Error);
			}
			return validationResult;
		}
	}
}
