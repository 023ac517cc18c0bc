/*
 * Table row binding a current in milliamps to two dipswitch positions. Edits are clamped, stored
 * and passed to a callback that receives only the new value.
 */
using System;
using System.Collections.Generic;
using PELTATIA;

namespace FenviNor.ViewModels.Controls
{
	public class DualDipswitchCurrentTableEntry : IDualDipswitchCurrentTableEntry, IProgrammableDipswitchEntry
	{
		private Action<long> value_updated;
		private I_IntegerClamper clamper;
		private long current;

		public DualDipswitchCurrentTableEntry(uint sw1, uint sw2, long current_,
			I_IntegerClamper clamper_,
			Action<long> value_updated_)
		{
			this.Sw1 = sw1;
			this.Sw2 = sw2;
			this.current = current_;
			this.clamper = clamper_;
			this.value_updated = value_updated_;
		}

		public uint Sw1 { get; }

		public uint Sw2 { get; }

		public long? UiCurrent_mA
		{
			get { return this.current; }
			set
			{
				if (!value.HasValue)
				{
					return;
				}

				// Null input has already returned; the clamper must give back a value for non-null
				// input, because the result is unwrapped.
				long actual_value = clamper.Clamp(value).Value;

				this.current = actual_value;

				value_updated.Invoke(actual_value);
			}
		}

		public IEnumerable<uint> DipswitchPositions
		{
			get
			{
				uint[] positions = { Sw1, Sw2 };
				return positions;
			}
		}

		public long Current_mA
		{
			get
			{
				return this.UiCurrent_mA.Value;
			}
		}
	}
}
