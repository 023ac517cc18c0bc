/*
 * Reads and writes the operating mode of a multi-mode DALI driver by running the product's mode
 * read or write script against the driver's endpoints. Both paths build hardware interfaces and a
 * parameter operator for the ManualProfileEvenness instance from the bus item's memory map
 * versions. They take the script from the transaction info entry for
 * MultiModeBootstrapInfo.GroupToRead. The port delegates are called only when manage_port is true;
 * otherwise opening and closing the port is left to the caller. Script failures are logged and
 * returned as false or null instead of being thrown.
 */
using Elvotra;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor
{
	public class DaliDriverModeManager
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly IParser parser;
		private readonly IParameterMapLoader parameterMapLoader;
		private readonly IFeaturegroupTransactionInfoStore txInfoStore;
		private readonly DriverModeFinder driverModeFinder;
		private readonly Func<bool> connect_port;
		private readonly Action close_port;

		public DaliDriverModeManager(IParser parser, IParameterMapLoader parameterMapLoader, IFeaturegroupTransactionInfoStore txInfoStore, DriverModeFinder driverModeFinder, Func<bool> connect_port, Action close_port)
		{
			this.parser = parser;
			this.parameterMapLoader = parameterMapLoader;
			this.txInfoStore = txInfoStore;
			this.driverModeFinder = driverModeFinder;
			this.connect_port = connect_port;
			this.close_port = close_port;
		}

		public bool WriteNewDaliDriverMode(DisplayableDaliBusItem dbItem, DriverMode mode, bool manage_port)
		{
			// Looks up the raw value by searching ModeMap for the mode. First throws when no entry
			// maps to the mode, and when several do, the first in enumeration order is used.
			var new_raw_mode_value = dbItem.productDescription.MultiModeBootstrapInfo.ModeMap.Where(a => a.Value == mode).First().Key;

			return WriteNewDaliRawDriverMode(dbItem, new_raw_mode_value, manage_port);
		}

		public bool WriteNewDaliRawDriverMode(DisplayableDaliBusItem busItem, object new_raw_mode_value, bool manage_port)
		{
			logger.Debug("Attempting to write updated DALI driver mode");

			var interfaces = new HardwareInterfaces(busItem.EndpointsDictionary);

			ParameterMap map = parameterMapLoader.GetParameterMap(busItem.MemMapVersions);

			var mode_groupid = busItem.productDescription.MultiModeBootstrapInfo.GroupToRead;
			var mode_inst = txInfoStore.GetTxInfoMatchingSingleGroupIdentifier(mode_groupid).Item1;
			var opres = InstanceMappedParameterOperatorCreator.Create(interfaces, map, false, GroupInstance.ManualProfileEvenness);
			var op = opres.Item1;
			var ep = opres.Item2;

			var mode_id = busItem.productDescription.MultiModeBootstrapInfo.CompareId;
			// The write configuration holds one entry, CompareId mapped to the raw mode value, and
			// this is the only configuration the write script is given.
			var mode_instconfig = new InstanceConfig(new() { { mode_id, new_raw_mode_value } });
			var mode_script = mode_inst.dali_scripts.write;

			try
			{

				if (manage_port)
				{
					connect_port();
				}

				parser.ParseScripts(new[] { mode_script }, mode_instconfig, op, null, ep);

			}
			catch (Exception e)
			{
				logger.Error(e);

				logger.Debug("DALI driver mode switch failed");

				return false;
			}
			finally
			{
				// The port is closed on success and on failure alike whenever this method opened
				// it.
				if (manage_port)
				{
					close_port();
				}
			}

			logger.Debug("New DALI driver mode written to driver");

			return true;
		}


		public DriverMode? GetDaliDriverMode(DisplayableDaliBusItem busItem, bool manage_port, Action mode_read_started)
		{
			if (busItem.productDescription.MultiModeBootstrapInfo == null)
			{
				// Products without bootstrap info are treated as single-mode without touching the
				// bus or calling mode_read_started.
				return DriverMode.Single__INVALID;
			}

			logger.Debug("Attempting to read DALI driver mode");

			// The callback runs before the map is loaded and the port is opened, so it also fires
			// for reads that later fail.
			mode_read_started();

			var interfaces = new HardwareInterfaces(busItem.EndpointsDictionary);

			ParameterMap map = parameterMapLoader.GetParameterMap(busItem.MemMapVersions);

			var mode_groupid = busItem.productDescription.MultiModeBootstrapInfo.GroupToRead;
			var mode_inst = txInfoStore.GetTxInfoMatchingSingleGroupIdentifier(mode_groupid).Item1;
			var opres = InstanceMappedParameterOperatorCreator.Create(interfaces, map, false, GroupInstance.ManualProfileEvenness);
			var op = opres.Item1;
			var ep = opres.Item2;
			IInstanceConfig mode_instconfig = new InstanceConfig(); //We expect the read script returns something that can be read without the ID.
			var mode_script = mode_inst.dali_scripts.read;

			try
			{
				if (manage_port)
				{
					connect_port();
				}

				parser.ParseScripts(new[] { mode_script }, mode_instconfig, op, null, ep);

			}
			catch (Exception e)
			{
				logger.Error(e);

				logger.Debug("DALI driver mode read failed");

				// The default of DriverMode? is null, so a failed read is reported differently
				// from the Single__INVALID result used for single-mode products.
				return default;
			}
			finally
			{
				if (manage_port)
				{
					close_port();
				}
			}

			// The read result is wrapped in the same mode-to-instance shape that DriverModeFinder
			// takes for a full configuration, holding only the ManualProfileEvenness entry.
			DriverMode mode = driverModeFinder.GetDriverMode(busItem.productDescription.MultiModeBootstrapInfo, new Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> { { DriverMode.Single__INVALID, new Dictionary<GroupInstance, IInstanceConfig> { { GroupInstance.ManualProfileEvenness, mode_instconfig } } } });

			logger.Debug("DALI driver mode is {}", mode);

			return mode;
		}


	}
}
