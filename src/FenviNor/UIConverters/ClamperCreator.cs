/*
 * Creates a UI value clamper from a parameter's minimum and maximum, and returns null when the
 * parameter defines neither bound.
 */
using driver_config_common.src.Driver.Features;
using PELTATIA;
using NLog;
using System;

namespace FenviNor.UIConverters
{
	public class ClamperCreator
	{
		public ClamperCreator(Func<string, object> getParameterValue)
		{
			this.getParameterValue = getParameterValue;
		}

		private readonly Func<string, object> getParameterValue;

		public UIValueClamper CreateClamper(Parameter parameter)
		{
			long? max_value = this.GetMaxValue(parameter);
			long? min_value = this.GetMinValue(parameter);

			if ((max_value == null) && (min_value == null))
			{
				return null;
			}

			// AllowZero counts as false when unset.
			return new UIValueClamper(parameter.AllowZero ?? false, min_value, max_value);
		}

		private long? GetMaxValue(Parameter parameterData)
		{
			// A fixed Max wins; otherwise MaxId names another parameter whose current value, read
			// through the lookup callback, becomes the bound.
			return parameterData.Max ??
				(parameterData.MaxId != null ? Convert.ToInt64(getParameterValue.Invoke(parameterData.MaxId)) : (long?)null);
		}

		private long? GetMinValue(Parameter parameterData)
		{
			return parameterData.Min ??
				(parameterData.MinId != null ? Convert.ToInt64(getParameterValue.Invoke(parameterData.MinId)) : (long?)null);
		}
	}
}
