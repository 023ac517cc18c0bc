/*
 * Holds one device's light level for the real-time intensity control. It clamps each new nonzero
 * level into the device's min to max range and passes the result to the levelUpdated callback. A
 * toggle command switches between off and the last nonzero level, which is kept in
 * previousLightLevel. The percentage text comes from the supplied getLevelPercentage function.
 */
using PropertyChanged;
using System;
using System.ComponentModel;
using System.Globalization;

namespace FenviNor.ViewModels.RealTimeControls
{
    class IntensityViewModel : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;


        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly Action<byte> levelUpdated;
        private readonly Func<byte, double?> getLevelPercentage;

        private byte _lightLevel;

        private byte? previousLightLevel;

        public byte SelectedDeviceMinLevel { get; set; }

        public byte SelectedDeviceMaxLevel { get; set; }


        public IntensityViewModel(byte current_level, string initial_error, byte minLevel, byte maxLevel, Action<byte> levelUpdated_, Func<byte, double?> getLevelPercentage_)
        {
            _lightLevel = current_level;
            LightOutputError = initial_error;
            if (_lightLevel == 0)
            {
                // surely no lights should be on if this device's DALI get intensity command returns 0, so set the previous level to the maximum level for the device
                previousLightLevel = maxLevel;
            }
            SelectedDeviceMinLevel = minLevel;
            SelectedDeviceMaxLevel = maxLevel;
            levelUpdated = levelUpdated_;
            getLevelPercentage = getLevelPercentage_;
        }


        public bool LightLevelSliderAndBoxEnabled => !LightLevelSetToZeroButtonDepressed;

        public string LightOutputError { get; }
        public bool LightOutputErrorVisible => LightOutputError != null;

        [AlsoNotifyFor(nameof(LightLevelPercentageString), nameof(LightLevelSetToZeroButtonDepressed), nameof(LightLevelSliderAndBoxEnabled), nameof(SetLightLevelToZero))]
        public byte LightLevel
        {
            get => _lightLevel;
            set
            {
                // Setting the same value does nothing, so the callback fires only on a real
                // change. With min 10 and max 200, a value of 5 becomes 10 and 250 becomes 200. A
                // value of 0 stays 0, because zero means off and is exempt from clamping.
                if (_lightLevel != value)
                {
                    if (value == 0)
                    {
                        _lightLevel = 0;
                    }
                    else if (value < SelectedDeviceMinLevel)
                    {
                        _lightLevel = SelectedDeviceMinLevel;
                    }
                    else if (value > SelectedDeviceMaxLevel)
                    {
                        _lightLevel = SelectedDeviceMaxLevel;
                    }
                    else
                    {
                        _lightLevel = value;
                    }

                    // Reports the clamped value, not the requested one.
                    levelUpdated?.Invoke(_lightLevel);
                }
            }
        }

        public string LightLevelPercentageString
        {
            get
            {
                var percentage = getLevelPercentage(LightLevel);
                if (!percentage.HasValue)
                {
                    // A null percentage from the callback is shown as a dash.
                    return "-";
                }
                // The fixed en-US culture keeps a dot as the decimal separator on any machine
                // locale, so 12.34 gives "12.3 %".
                return string.Format(CultureInfo.GetCultureInfo("en-US"), "{0:0.0} %", percentage.Value);
            }
        }

        public bool LightLevelSetToZeroButtonDepressed => LightLevel == 0;

        /// <summary>
        /// A new command object is built each time this property is read.
        /// </summary>
        public System.Windows.Input.ICommand SetLightLevelToZero => new driver_config_common.src.MVVM.DelegateCommand(SetLightLevelToZeroButtonPressed);

        private void SetLightLevelToZeroButtonPressed()
        {
            // The light is turned off only when no level is stored and it is currently on. In
            // every other case it is turned on with the stored level, or the maximum if none is
            // stored, and the store is cleared so the next press turns it off again.
            if (!previousLightLevel.HasValue && LightLevel != 0)
            {
                // light was on. Store its previous level and set it to off
                previousLightLevel = LightLevel;
                LightLevel = 0;
            }
            else
            {
                // light is off. Retrieve previous level, or the maximum after a level of 0, and set it to on
                LightLevel = previousLightLevel ?? SelectedDeviceMaxLevel;
                previousLightLevel = null;
            }
        }

        /// <summary>
        /// Pushes the current level to the callback even when it is unchanged, which the LightLevel
        /// setter never does.
        /// </summary>
        public void ReSendCurrentLightLevel()
        {
            levelUpdated?.Invoke(_lightLevel);
        }
    }
}
