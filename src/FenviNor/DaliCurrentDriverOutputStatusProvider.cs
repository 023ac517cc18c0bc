/*
 * Reads a DALI driver's real-time state through an endpoint: dimming curve, optional
 * colour-temperature range, actual output level with any failure reason, and minimum and maximum
 * level. GetRealtimeControlsInfo probes all of this once and builds RealTimeControlSettings.
 * UpdateInfo later refreshes only the output level and failure message on existing settings. Both
 * return null when connecting fails or an unexpected exception occurs, and both call close in
 * finally on every path, including a failed connect.
 */
using driver_config_common.src.Driver.IO;
using driver_config_common.src.DriverInterfaces.DALI;
using PELTATIA;
using NLog;
using System;

namespace FenviNor
{
	internal class DaliCurrentDriverOutputStatusProvider : IDaliCurrentDriverOutputStatusProvider
	{
		static Logger logger = LogManager.GetCurrentClassLogger();

		public RealTimeControlSettings? GetRealtimeControlsInfo(Func<bool> connect, Action close, IDaliEndpoint ep)
		{
			logger.Trace($"Getting information for real time controls");

			try
			{
				if (connect())
				{
					bool linearDimmingCurve;
					try
					{
						// Bit 0 of the reply sets the linear dimming curve flag; no reply means
						// the command is absent.
						linearDimmingCurve = (ep.SendExtendedQuery(6, 238) & 0b00000001) == 0b00000001;
					}
					catch (DaliPortHelper.NoResponseException)
					{
						linearDimmingCurve = false;
					}

					uint? colour_temperature_warm = null;
					uint? colour_temperature_cool = null;
					uint? colour_temperature_start_temperature = null;

					bool colourTemperatureEnabled = false;
					try
					{
						// The reply is discarded; only a missing reply matters, since its
						// exception skips the whole colour-temperature probe.
						ep.SendExtendedQuery(8, 255);

						byte colour_type_features = ep.SendExtendedQuery(8, DaliCommandConstants.QUERY_COLOUR_TYPE_FEATURES);

						if (IsTunableWhite(colour_type_features))
						{
							var kelvin = new MiredToKelvin();

							ushort warm_mired = ep.QueryColourValue(130);
							ushort cool_mired = ep.QueryColourValue(128);
							// All three queries run before any value is assigned, so a missing
							// reply leaves every colour temperature null and colour temperature
							// disabled.
							ushort start_mired = ep.QueryColourValue(2);

							colour_temperature_warm = Convert.ToUInt32(kelvin.ModelToVM(warm_mired));
							colour_temperature_cool = Convert.ToUInt32(kelvin.ModelToVM(cool_mired));
							colour_temperature_start_temperature = Convert.ToUInt32(kelvin.ModelToVM(start_mired));

							colourTemperatureEnabled = true;
						}
					}
					catch (DaliPortHelper.NoResponseException)
					{
						//not DT8, assume driver doesn't support the extended colour temperature control

						logger.Debug("Assuming driver doesn't support DT8");
					}


					string? lightOutputFailureMsg = null;
					// The failure message starts as null and is set only when
					// GetCurrentDALIOutputInfo finds a flagged failure.
					byte output_level = GetCurrentDALIOutputInfo(ep, colourTemperatureEnabled, ref lightOutputFailureMsg);

					var min_level = ep.SendQuery(DaliCommandConstants.QUERY_MIN_LEVEL, (byte)16);
					var max_level = ep.SendQuery(DaliCommandConstants.QUERY_MAX_LEVEL, (byte)16);

					return new RealTimeControlSettings(linearDimmingCurve, output_level, lightOutputFailureMsg, min_level, max_level, colourTemperatureEnabled, colour_temperature_warm, colour_temperature_cool, colour_temperature_start_temperature);
				}
				else
				{
					logger.Trace("Connecting to device failed at RealtimeControls init");

					return null;
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
				logger.Trace($"Initializing of real time controls failed due to error, continuing.");
				return null;
			}
			finally
			{
				close();
			}
		}

		/// <summary>
		/// Reuses the stored ColourTemperatureEnabled flag instead of probing again, and returns a
		/// new settings value rather than changing the one passed in.
		/// </summary>
		public RealTimeControlSettings? UpdateInfo(Func<bool> connect, Action close, IDaliEndpoint ep, RealTimeControlSettings settings)
		{
			logger.Trace($"Retrieving latest output state");

			try
			{
				if (connect())
				{
					string? lightOutputFailureMsg = null;

					byte output_level = GetCurrentDALIOutputInfo(ep, settings.ColourTemperatureEnabled, ref lightOutputFailureMsg);

					return settings.WithNewOutputInformation(output_level, lightOutputFailureMsg);
				}
				else
				{
					logger.Trace("Connecting to device failed during UpdateInfo");

					return null;
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
				logger.Trace("Update of current output status failed due to error");

				return null;
			}
			finally
			{
				close();
			}
		}


		static byte GetCurrentDALIOutputInfo(IDaliEndpoint ep, bool colourTemperatureEnabled, ref string? lightOutputFailureMsg)
		{
			byte output_level = ep.QueryActualLevel();

			// Failure status is queried only when the level reads 255 or colour temperature is
			// enabled; otherwise the message keeps the value the caller passed in.
			if (output_level == 255 || colourTemperatureEnabled)
			{
				var (load_shorted, load_open, thermal_shutdown, thermal_overload, unknown) = ep.QueryNoLightOutputFailureStatus();

				// Only one message is reported, picked in this order, so a shorted load hides any
				// other flag set at the same time; when no flag is set, the message is left
				// unchanged.
				if (load_shorted)
				{
					lightOutputFailureMsg = "Load shorted";
				}
				else if (load_open)
				{
					lightOutputFailureMsg = "Load open";
				}
				else if (thermal_shutdown)
				{
					lightOutputFailureMsg = "Thermal shutdown";
				}
				else if (thermal_overload)
				{
					lightOutputFailureMsg = "Thermal overload, light level reduction";
				}
				else if (unknown)
				{
					lightOutputFailureMsg = "Unknown failure status";
				}

			}

			return output_level;
		}



		private bool IsTunableWhite(byte colour_type_features)
		{
			// Tests bit 1 of the features byte. For example, 0b00000011 gives 0b10, which is
			// non-zero, so it counts as tunable white, while 0b00000001 gives zero.
			return (colour_type_features & 0b00000010) > 0;
		}
	}
}
