using System.Collections.Generic;
using System.Linq;
using Elvotra;
using NLog;
using driver_config_common.src.Driver;
using driver_config_common.src.DriverInterfaces.DALI;
using DaliDriverArrayEntry = System.ValueTuple<driver_config_common.src.DriverInterfaces.DALI.DaliBusItem, driver_config_common.src.DriverInterfaces.DALI.IDaliEndpoint>; 

namespace PELTATIA
{
    /**
     * class responsible for organizing and formatting the list of scanned drivers,
     * it converts the signal-by-signal entries found on the DALI bus into "logical" displayable
     * entries.
     * A logical entry, for example, would be that same driver device but on a different
     * DALI bus address, or perhaps a logical entry that has changed the color control mode or
     * color intensity of the TCI device. But all have the same gtin and serial number.
     */
    public class DaliDriverFinder : IDaliDriverFinder
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public DaliDriverFinder(IProductDescriptionProvider pdp)
        {
            descriptionProvider = pdp;
        }
        /// <summary>
        /// Addressed groups come first, then at most one unaddressed entry, then one item per
        /// overlapping address.
        /// </summary>
        public List<DisplayableDaliBusItem> GetDisplayableDaliBusItemsFromDaliBusItems(List<DaliDriverArrayEntry> items)
        {
            List<DisplayableDaliBusItem> rItems = new List<DisplayableDaliBusItem>();
            GetAddressableDaliBusItems(items, rItems);
            GetUnaddressedItems(items, rItems);
            GetItemsWithOverlappingAddress(items, rItems);

            return rItems;
        }
        private static void GetItemsWithOverlappingAddress(List<DaliDriverArrayEntry> items, List<DisplayableDaliBusItem> rItems)
        {
            var overlappers = items.Where(a => (a.Item1.type == DaliBusItemType.Overlap));
            foreach (DaliDriverArrayEntry overlapper in overlappers)
            {
                rItems.Add(new DisplayableDaliBusItem(new DaliDriverArrayEntry[] {overlapper}, null));
            }
        }
        private static void GetUnaddressedItems(List<DaliDriverArrayEntry> items, List<DisplayableDaliBusItem> rItems)
        {
            // Only the first unaddressed or TCI-addressed entry is kept, so several such drivers
            // appear as a single item.
            var unaddressed = items.Where(a => ( a.Item1.type == DaliBusItemType.Unaddressed || a.Item1.type == DaliBusItemType.AddressedTCI));
            if (unaddressed.Any())
            {
                rItems.Add(new DisplayableDaliBusItem(new DaliDriverArrayEntry[] {unaddressed.First()}, null));
            }
        }
        private void GetAddressableDaliBusItems(List<DaliDriverArrayEntry> items, List<DisplayableDaliBusItem> rItems)
        {
            // Relies on the enum order: every type up to lastAddressableEndpointType counts as
            // addressable. Each distinct gtin and serial pair becomes one candidate group.
            var unique_driver_combos = items.Where(a => a.Item1.type <= DaliBusItemType.lastAddressableEndpointType)
                  .Select(a => (a.Item1.gtin, a.Item1.serial)).Distinct();
            GetAddressableItemsWithFullBank0Info(items, rItems, unique_driver_combos);

            var driversWithoutBank0Info = items.Where(a => 
                                                          a.Item1.type == DaliBusItemType.AddressedNonTCI);
            GetAddressableItemsWithoutBank0Info(rItems, driversWithoutBank0Info);
        }
        private void GetAddressableItemsWithoutBank0Info(List<DisplayableDaliBusItem> rItems, IEnumerable<DaliDriverArrayEntry> without_bank_0_items)
        {
            foreach (var nb0Driver in without_bank_0_items)
            {
                var deviceInfo = nb0Driver.Item1;
                var endpoint = nb0Driver.Item2;

                rItems.Add(new DisplayableDaliBusItem(new DaliDriverArrayEntry[] {new DaliDriverArrayEntry(deviceInfo, endpoint)}, null));
            }
        }
        private void GetAddressableItemsWithFullBank0Info(List<DaliDriverArrayEntry> items, List<DisplayableDaliBusItem> rItems, 
            IEnumerable<(long gtin, long serial)> serial_gtin_combinations)
        {
            List<IEnumerable<DaliDriverArrayEntry>> noDescOrMultiples = new List<IEnumerable<DaliDriverArrayEntry>>();
            foreach (var combo in serial_gtin_combinations)
            {
                // This is a deferred query, so it is re-run by every Count and ElementAt call
                // below.
                var drivers = items.Where(a => 
                                         a.Item1.serial == combo.serial &&
                                         a.Item1.gtin == combo.gtin );
                logger.Debug($"Found {drivers.Count()} entries with GTIN {combo.gtin} and serial {combo.serial}");
                /*it is possible due to the simplicity of the bank-0 read from a driver that some drivers
                 * may be mistakenly grouped together. Ideally, we would scan each driver this way.
                 * as such, at the moment we only group together those that have serial-number and gtin combinations
                 * that match each other
                */
                bool combine = true;

                foreach (var driver in drivers)
                {
                    var devInfo = driver.Item1;
                    // If any endpoint reports fewer control gear than entries found for its gtin
                    // and serial, the entries cannot all belong to one device, so none are merged.
                    if (devInfo.multiLogicalControlGearInfo.TotalControlGear < drivers.Count())
                    {
                        logger.Debug("endpoint reported TotalControlGear less than serial/gtin combinations found: adding separately");
                        combine = false;
                        break;
                    }
                }
                //if not all the same, add them each separately
                if (!combine)
                {
                    foreach (var driver in drivers)
                    {
                        var desc = descriptionProvider.GetDeviceInfo(driver.Item1.gtin, driver.Item1.swVersion);
                        if (desc != null)
                        {
                            rItems.Add(new DisplayableDaliBusItem(new DaliDriverArrayEntry[] { driver }, desc));
                        }
                        else
                        {
                            noDescOrMultiples.Add(new DaliDriverArrayEntry[] { driver });
                        }
                    }
                }
                else
                {
                    // The first entry stands in for the group when looking up the description, so
                    // all entries are assumed to share a software version.
                    DaliBusItem driver = drivers.ElementAt(0).Item1;
                    var desc = descriptionProvider.GetDeviceInfo(driver.gtin, driver.swVersion);
                    if (desc != null)
                    {
                        rItems.Add(new DisplayableDaliBusItem(drivers, desc));
                    }
                    else
                    {
                        // Groups without a description are kept, but they are shown without one
                        // after their type is rewritten below.
                        noDescOrMultiples.Add(drivers);
                    }
                }
            }
            foreach (var merged in noDescOrMultiples)
            {
                // Tunable-white support is read only from the first endpoint, and the result is
                // applied to every entry in the group.
                DaliBusItemType driverMode = merged.ElementAt(0).Item2.ReadSupportsTunableWhite() == true ? DaliBusItemType.lastAddressableEndpointType : DaliBusItemType.Addressed;
                foreach (var driver in merged)
                {
                    // This changes the type on the entries passed in, so the caller's list sees
                    // the new mode as well.
                    driver.Item1.type = driverMode;
                }
                rItems.Add(new DisplayableDaliBusItem(merged, null));
            }
        }
        private readonly IProductDescriptionProvider descriptionProvider;

     
    }
}
