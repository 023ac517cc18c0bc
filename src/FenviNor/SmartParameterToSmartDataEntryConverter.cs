/*
 * Builds a SmartDataEntry from one smart parameter's raw value, choosing the constructor by the
 * parameter's value type. Doubles and integers are converted numerically, and integers also carry
 * the parameter's mask. Booleans are passed in their string form. Every entry gets the channel
 * string of its group instance and an optional min/max validator built from the edit settings. An
 * unrecognised value type throws ArgumentException.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Features;
using FenviNor.Models;
using System;
using System.Linq;

namespace FenviNor
{
    class SmartParameterToSmartDataEntryConverter
    {
        public static SmartDataEntry Convert(DriverMode mode, GroupInstance instance, ISmartParameter smartParameter, object value)
        {
            if (smartParameter.Type == SmartParameter.ValueType.TypeDouble)
            {
                // The prefix System.Convert is needed because this class's own static Convert
                // method hides the framework class inside it. A value that can't become a double
                // throws here.
                return new SmartDataEntry(mode, GroupInstanceToChannelStringConverter.ToChannelString(instance), smartParameter.Label, smartParameter.Unit, System.Convert.ToDouble(value), smartParameter.IsResettable, getEditable(smartParameter.EditSettings));
            }

            if (smartParameter.Type == SmartParameter.ValueType.TypeInteger)
            {
                return new SmartDataEntry(mode, GroupInstanceToChannelStringConverter.ToChannelString(instance), smartParameter.Label, smartParameter.Unit, System.Convert.ToInt64(value), smartParameter.IsResettable, smartParameter.Mask, getEditable(smartParameter.EditSettings));
            }

            if (smartParameter.Type == SmartParameter.ValueType.TypeBoolean)
            {
                // The boolean is stored as text through value.ToString(), so a null value throws
                // NullReferenceException.
                return new SmartDataEntry(mode, GroupInstanceToChannelStringConverter.ToChannelString(instance), smartParameter.Label, smartParameter.Unit, value.ToString(), smartParameter.IsResettable, getEditable(smartParameter.EditSettings));
            }

            throw new ArgumentException("Smart Parameter ValueType doesn't exist");
        }

        private static SmartDataEntry.EditableValidator? getEditable(SmartParameterEditSettingsType? edit_settings)
        {
            // With no edit settings, no validator is built and null is passed to the entry.
            if (edit_settings == null)
                return null;

            return new SmartDataEntry.EditableValidator(edit_settings.Min, edit_settings.Max);
        }
    }
}
