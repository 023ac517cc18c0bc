/*
 * Uploads one configuration to a single DALI driver found on the bus. It first makes sure the
 * driver is in the configured mode, then checks that its addressing allows parameter access,
 * uploads, waits an optional delay and verifies. Mode read, mode write and verification are
 * supplied as delegates, so the class only puts them in order around the universal uploader and
 * the parameter map loaded for the driver's memory map versions. A call that has to switch modes
 * returns before uploading, so callers repeat the call once the driver reports the right mode.
 */
using driver_config_common.src.CommandLine;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using Elvotra;
using PELTATIA;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;

namespace FenviNor
{
	public class DaliAutomaticSingleUploader : IDaliAutomaticSingleUploader
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly IColoredConsole console;
		private readonly driver_config_common.src.Driver.IO.IUniversalParameterUploader uploader;
		private readonly IParameterMapLoader parameterMapLoader;
		private readonly Func<DisplayableDaliBusItem, DriverMode?> getDriverMode;
		private readonly Func<DisplayableDaliBusItem, DriverMode, bool> writeDriverMode;
		private readonly Func<DisplayableDaliBusItem, ParameterMap, IEnumerable<DriverMode>, string[], bool> verify;

		private readonly ProductDescription productDescription;

		/// <summary>
		/// Item1 is the mode the driver must be in before an upload; Item2 is the configuration for
		/// every mode, handed whole to the uploader.
		/// </summary>
		private readonly (DriverMode, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>) driverConfig;
		private readonly bool allow_missing_addresses_for_dualchannel_mode;

		public DaliAutomaticSingleUploader(
			IColoredConsole coloredConsole,
			driver_config_common.src.Driver.IO.IUniversalParameterUploader uUploader,
			IParameterMapLoader parameterMapLoader,
			Func<DisplayableDaliBusItem, DriverMode?> getDriverMode_,
			Func<DisplayableDaliBusItem, DriverMode, bool> writeDriverMode_,
			Func<DisplayableDaliBusItem, ParameterMap, IEnumerable<DriverMode>, string[], bool> verify_config,
			ProductDescription description, (DriverMode, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>) config,
			bool allow_missing_address_dualchannel_mode
		)
		{
			this.console = coloredConsole;
			uploader = uUploader;
			this.parameterMapLoader = parameterMapLoader;
			this.getDriverMode = getDriverMode_;
			this.writeDriverMode = writeDriverMode_;
			this.verify = verify_config;
			this.productDescription = description;
			this.driverConfig = config;
			this.allow_missing_addresses_for_dualchannel_mode = allow_missing_address_dualchannel_mode;
		}

		/// <summary>
		/// Returns (previous_attempt, success, errorCode)
		/// </summary>
		/// <param name="driver"></param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public (bool, bool, ProgramReturnCodes) AttemptUpload(DisplayableDaliBusItem driver)
		{
			//Select correct driver mode
			var driver_mode = getDriverMode(driver);
			// A driver in another mode is only switched and never uploaded to in the same call.
			// The first returned value reports whether the mode write succeeded, and the second is
			// always false here.
			if (driver_mode != driverConfig.Item1)
			{
				//Attempt to change driver mode
				var mode_change_success = writeDriverMode(driver, driverConfig.Item1);

				return (mode_change_success, false, ProgramReturnCodes.ERROR_UNKNOWN);
			}
			else
			{
				//Driver in right mode

				var (missing_address, parameterAccessibility) = GetParameterAccessibility(driver);
				// A missing address can only come from multi-mode products, when the solver finds
				// neither several endpoints nor exactly one logical endpoint.
				if (missing_address)
				{
					if (!allow_missing_addresses_for_dualchannel_mode)
					{
						throw new Exception("Short addresses should be assigned, but DualChannel mode driver has only one logical control gear");
					}
					else
					{
						//Always re-scan if no short address assigned
						return (false, false, ProgramReturnCodes.ERROR_DRIVER_MISSING_SHORTADDRESS);
					}
				}
				else
				{
					try
					{
						console.WriteLine($"Uploading to {driver.GetSentenceAddressString()}, serial code {driver.serial}", ConsoleSeverity.Normal);

						//Start upload
						var interfaces = new HardwareInterfaces(driver.EndpointsDictionary);
						ParameterMap map = parameterMapLoader.GetParameterMap(driver.MemMapVersions);
						// Item1 of the result is the upload success flag; Item2 is passed to
						// verify as its IEnumerable<DriverMode> argument.
						var status = uploader.UploadTo(productDescription, driverConfig.Item2, interfaces, parameterAccessibility, map, null, false);

						if (status.Item1)
						{
							// The delay is taken only when every link in the TransferSettings
							// chain is non-null and the value is a long; otherwise verification
							// starts at once.
							if (productDescription.TransferSettings?.Upload?.Timing?.DelayBeforeVerify is long time_to_sleep)
							{
								Thread.Sleep((int)time_to_sleep);
							}

							console.WriteLine($"Verifying..", ConsoleSeverity.Normal);

							// ReadValueIsAlwaysCorrect is passed as is, and it is null when any
							// part of the settings chain is missing.
							if (!verify(driver, map, status.Item2, productDescription.TransferSettings?.Verification?.ReadValueIsAlwaysCorrect))
							{
								console.WriteLine($"Verify failed!", ConsoleSeverity.Error);
								return (false, false, ProgramReturnCodes.ERROR_VERIFY_FAILED);

							}
							else
							{
								console.WriteLine($"Verify ok!", ConsoleSeverity.Success);

							}
						}
						else
						{
							return (false, false, ProgramReturnCodes.ERROR_UNKNOWN);
						}
					}
					catch (Exception e)
					{
						// Any exception from loading the map, uploading or verifying is logged and
						// reported as ERROR_UNKNOWN; the missing-address exception above lies
						// outside this try, so it reaches the caller.
						logger.Error(e);
						console.WriteLine($"Encountered unknown error during upload", ConsoleSeverity.Error);
						return (false, false, ProgramReturnCodes.ERROR_UNKNOWN);
					}
				}
			}
			// Reached only after a successful upload and verify.
			return (false, true, ProgramReturnCodes.SUCCESS);
		}

		private (bool, ParameterAccessibility) GetParameterAccessibility(DisplayableDaliBusItem daliBusItem)
		{
			ParameterAccessibility parameterAccessibility = ParameterAccessibility.Undefined;
			// Single-mode products skip the endpoint check and report an address as present, with
			// Undefined accessibility.
			if (productDescription.MultiModeBootstrapInfo != null)
			{
				return DaliParameterAccessibilitySolver.GetDaliDriverAccessibility(daliBusItem);
			}
			else
			{
				return (false, parameterAccessibility);
			}
		}
	}
}
