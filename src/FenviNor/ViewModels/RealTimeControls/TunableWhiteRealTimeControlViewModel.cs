/*
 * View model for real-time tunable-white control. It groups the header, intensity and
 * short-address view models with a colour temperature that is clamped to a minimum and maximum and
 * reported through a callback. Fody weaving adds change notification for its properties.
 */
using System;
using PELTATIA;
using NLog;
using PropertyChanged;

namespace FenviNor.ViewModels.RealTimeControls
{
	[AddINotifyPropertyChangedInterface]
	internal class TunableWhiteRealTimeControlViewModel : IViewModel
	{
		public TunableWhiteRealTimeControlViewModel(
			HeaderViewModel header,
			IntensityViewModel intensityViewModel,
			ShortAddressViewModel shortAddress,
			uint currentColour,
			uint colourMin,
			uint colourMax,
			Action<uint> colourUpdated
		)
		{
			this.HeaderVM = header;
			this.IntensityViewModel = intensityViewModel;
			this.ShortAddressVM = shortAddress;
			this._currentColour = currentColour;
			this.CurrentColourMin = colourMin;
			this.CurrentColourMax = colourMax;
			this.colourUpdated = colourUpdated;
		}

		private static Logger logger = LogManager.GetCurrentClassLogger();

		public HeaderViewModel HeaderVM { get; }
		public IntensityViewModel IntensityViewModel { get; }
		public ShortAddressViewModel ShortAddressVM { get; }


#pragma warning disable CA1720, CA1822 //'uint' contains numeric type name , field doesn't need to be static and no-singleton
		/// <summary>
		/// The bounds can be set, but setting them does not re-clamp the current colour.
		/// </summary>
		public uint CurrentColourMin { get; set; }
#pragma warning restore CA1720, CA1822

#pragma warning disable CA1720, CA1822 //'uint' contains numeric type name , field doesn't need to be static and no-singleton
		public uint CurrentColourMax { get; set; }
#pragma warning restore CA1720, CA1822
		private readonly Action<uint> colourUpdated;
		private uint _currentColour;

#pragma warning disable CA1720, CA1822 //'uint' contains numeric type name , field doesn't need to be static and no-singleton
		public uint CurrentColourKelvins
		{
			get { return this._currentColour; }
			set
			{
				// The equality check runs before clamping, so an out-of-range value that clamps to
				// the current colour still reaches the callback.
				if (this._currentColour == value)
				{
					return;
				}

				// Example: with min 2700 and max 6500, setting 8000 stores 6500 and reports 6500.
				if (value < this.CurrentColourMin)
				{
					this._currentColour = this.CurrentColourMin;
				}
				else if (value > this.CurrentColourMax)
				{
					this._currentColour = this.CurrentColourMax;
				}
				else
				{
					this._currentColour = value;
				}
				// A null callback is allowed and skips reporting.
				this.colourUpdated?.Invoke(this._currentColour);
			}
		}
#pragma warning restore CA1720, CA1822
	}
}
