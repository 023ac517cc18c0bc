/*
 * Scans the DALI bus and turns the result into displayable items through the driver finder. When
 * assign_short_addresses is set, bus addresses are reprogrammed as part of the scan; otherwise the
 * bus is only listed, with the extended software version delegate passed along.
 */
using Elvotra;
using driver_config_common.src.Driver;
using driver_config_common.src.DriverInterfaces.DALI;
using PELTATIA;
using System.Collections.Generic;

namespace FenviNor
{
	public class DaliDriverScanner : IDaliDriverScanner
	{
		private readonly bool assign_short_addresses;
		private readonly IDaliDriverFinder finder;
		private readonly IDaliNetwork dali;
		private readonly IsElvotraExtendedSwVerDelegate get_extended_sw_ver_available;

		public DaliDriverScanner(bool assign_short_addresses, IDaliDriverFinder finder, IDaliNetwork dali, IsElvotraExtendedSwVerDelegate get_extended_sw_ver_available)
		{
			this.assign_short_addresses = assign_short_addresses;
			this.finder = finder;
			this.dali = dali;
			this.get_extended_sw_ver_available = get_extended_sw_ver_available;
		}

		public List<DisplayableDaliBusItem> ScanDrivers()
		{
			List<(DaliBusItem, IDaliEndpoint)> dal_list;

			// Both branches give the same list of bus items paired with endpoints, so the finder
			// step below serves both.
			if (assign_short_addresses)
			{
				dal_list = dali.ReprogramBusAddresses();

			}
			else
			{
				dal_list = dali.ListDaliBus(get_extended_sw_ver_available);
			}

			return finder.GetDisplayableDaliBusItemsFromDaliBusItems(dal_list);
		}
	}
}
