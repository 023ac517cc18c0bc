/*
 * Maps a converter id from parameter data to a double converter and a pass-through flag. Each
 * listed id except DoublePassThrough yields a non-null converter with the flag false.
 * DoublePassThrough yields no converter and true. A null id throws ArgumentNullException, and an
 * unknown id throws.
 */
using System;
using System.Collections.Generic;
using driver_config_common.src.Driver.Config;
using PELTATIA;

namespace FenviNor.UIConverters
{
	public class DoubleParameterConverterFactory
	{
		private readonly IInstanceConfig config;

		public DoubleParameterConverterFactory(IInstanceConfig config_)
		{
			this.config = config_;
		}

		public (bool is_passthrough, IDoubleParameterConverter converter)
			BuildDoubleParameterConverter(string converter_id, bool allow_zero)
		{
			if(converter_id == null)
			{
				throw new ArgumentNullException("parameter.Converter");
			}

			IDoubleParameterConverter converter;

			const bool IS_USED_AS_PASS_THROUGH_HERE = false;

			bool is_passthrough = IS_USED_AS_PASS_THROUGH_HERE;

			switch (converter_id)
			{
				case ("LightLevelToPercentage"):
				{
					// This case gets the shared instance config, while the
					// LightLevelToPercentageDaliCurveOnly case gets a one-entry config of its own.
					converter = new LightLevelToPercentage(allow_zero, this.config);
					
					break;
				}

				case ("LightLevelToPercentageDaliCurveOnly"):
				{
					//force linear dimming curve to false to allow for dirent conversion in configurator
					converter = new LightLevelToPercentage(allow_zero,
						new InstanceConfig(new Dictionary<string, object> { { "linearDimmingCurve", false } }));
					
					break;
				}

				case ("DoublePassThrough"):
				{
					converter = null;
					// Callers must handle the null converter; DoubleControlModelCreator then reads
					// and reports raw doubles.
					is_passthrough = true;

					break;
				}

				case ("2BytePoLLToPercentage"):
				{
					converter = new c2BytePoLLToPercentage();
					
					break;
				}

				case ("NLMDutyCycleToPercentage"):
				{
					converter = new NLMDutyCycleToPercentageConverter();
					
					break;
				}

				default:
				{
					throw new Exception("Double converter not found: " + converter_id);
				}
			}

			return (is_passthrough, converter);
		}
	}
}
