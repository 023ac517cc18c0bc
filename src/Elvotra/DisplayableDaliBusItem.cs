/*
 * Wraps one or more DALI bus entries, each paired with its endpoint, into one item for display and
 * selection. The constructor copies identity data from the first entry and maps its bus type to a
 * display type and fallback name. It also records every entry's short address and control gear
 * index. DisplayName and GetSentenceAddressString turn those addresses into text.
 * EndpointsDictionary keys endpoints by instance for single-address items, and all state is fixed
 * once the constructor finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces.DALI;
using FenviNor;

namespace Elvotra
{
    public class DisplayableDaliBusItem : IUI_DriverInfo
    {
        public DisplayableDaliBusItemType type { get; private set; }
        /// <summary>
        /// Holds one tuple per entry given to the constructor, in the same order. The index is null
        /// when an entry carries no multi-logical control gear info.
        /// </summary>
        public List<(byte, uint?, IDaliEndpoint)>
            endPoints
        {
            get; private set; //tuple(shortAddress, groupControlGearIndex, daliEndpoint)
        }

        /// <summary>
        /// Comes from the first entry only: its total control gear count, or 1 when it has no
        /// multi-logical info.
        /// </summary>
        public uint LogicalEndPointCount { get; private set; }

        public long gtin { get; private set; }
        public long serial { get; private set; }
        
        public MemMapVersions MemMapVersions { get; private set; }

        public DriverSoftwareVersion swVersion { get; private set; }
        public char? productRevision { get; private set;}
        public uint? hardwareRevision { get; private set;}


        public Dictionary<string, IDaliEndpoint> EndpointsDictionary
        {
            get
            {
                // The dictionary is built anew on every read. Multiple and MultipleUnaddressed
                // items are refused with an exception.
                if (type == DisplayableDaliBusItemType.Multiple ||
                    type == DisplayableDaliBusItemType.MultipleUnaddressed)
                {
                    throw new Exception("Can't provide endpoints mapped to instances with multiple addresses");
                }
                Dictionary<string, IDaliEndpoint> rs = new Dictionary<string, IDaliEndpoint>();
                foreach ((byte, uint?, IDaliEndpoint) daliBusItem in endPoints)
                {
                    var gciRaw = daliBusItem.Item2;
                    var endpoint = daliBusItem.Item3;
                    // A missing control gear index counts as 0, so an entry without one gets the
                    // same key as gear index 0.
                    uint gci = 0;
                    if (gciRaw.HasValue)
                    {
                        gci = gciRaw.Value;
                    }

                    // Dictionary.Add throws if two entries convert to the same key, for example
                    // two entries that both lack an index.
                    rs.Add(ControlGearIndexToInstanceConverter.Convert(gci), endpoint);
                }

                return rs;
            }
        }
        
        /// <summary>
        /// Lists short addresses in endpoint order, keeping duplicates.
        /// </summary>
        public List<byte> AllShortAddresses => endPoints.Select(a => a.Item1).ToList();

        /*
         * Backup name used in case where lookup for product description fails which should never happen
         * Should be same as product description name when lookup succeeds
         */

        public ProductDescription productDescription { get; private set; }

        /// <summary>
        /// The description's name wins. The backup name is used when there is no description or its
        /// Name is null, and for Elvotra and iC items with a description the backup stays empty.
        /// </summary>
        private string productName => productDescription?.Name ?? backupProductName;

        string backupProductName = "";

        public DisplayableDaliBusItem(IEnumerable<(DaliBusItem, IDaliEndpoint)> dItems,
            ProductDescription description)
        {
            // dItems needs at least one entry or ElementAt(0) throws. Identity fields and the type
            // come from that first entry alone.
            DaliBusItem first = dItems.ElementAt(0).Item1;
            swVersion = first.swVersion;
            serial = first.serial;
            gtin = first.gtin;
            MemMapVersions = first.memMapVersions;
            productRevision = first.productRevision;
            hardwareRevision = first.hardwareRevision;
            productDescription = description;

            switch (first.type)
            {
                case DaliBusItemType.Multiple:
                    type = DisplayableDaliBusItemType.Multiple;
                    backupProductName = "MULTIPLE DEVICES";
                    break;
                case DaliBusItemType.MultipleUnaddressed:
                    type = DisplayableDaliBusItemType.MultipleUnaddressed;
                    backupProductName = "MULTIPLE UNADDRESSED";
                    break;
                case DaliBusItemType.Unaddressed:
                    type = DisplayableDaliBusItemType.Unaddressed;
                    backupProductName = "UNADDRESSED";
                    break;
                case DaliBusItemType.Unconfigurable:
                    type = DisplayableDaliBusItemType.Unconfigurable;
                    backupProductName = "UNCONFIGURABLE";
                    break;
                case DaliBusItemType.Elvotra:
                    // Without a description an Elvotra entry is shown as generic DALI, because
                    // ParseElvotraDriverType reads the description's mode list.
                    if (productDescription is not null)
                    {
                        ParseElvotraDriverType();
                    }
                    else
                    {
                        type = DisplayableDaliBusItemType.UnknownDali;
                        backupProductName = "DALI";
                    }
                    break;
                // An iC device with a description takes the same path as Elvotra. It becomes
                // Elvotra or ElvotraUnconfigurable, and the fallback name stays empty.
                case DaliBusItemType.Ic:
                    if (productDescription is not null)
                    {
                        ParseElvotraDriverType();
                    }
                    else
                    {
                        type = DisplayableDaliBusItemType.UnknownIc;
                        backupProductName = "DALI iC";
                    }
                    break;
                default:
                    throw new Exception("Unhandled daliBusItem type");
            }

            LogicalEndPointCount = first.multiLogicalControlGearInfo?.TotalControlGear ?? 1;
            endPoints = dItems.Select(a =>
            (
                a.Item1.shortAddress,
                    a.Item1.multiLogicalControlGearInfo?.ControlGearIndex,
                    a.Item2
                    )
            ).ToList();
        }

        private void ParseElvotraDriverType()
        {
            // Detect if device is unconfigured and fall back to generic elvotra mode if unconfigured
            if(productDescription.ModeDescriptions.Count == 0)
            {
                type = DisplayableDaliBusItemType.ElvotraUnconfigurable;
                return;
            }
            type = DisplayableDaliBusItemType.Elvotra;
        }

        public bool IsSelectable
        {
            get
            {
                // Only Unconfigurable is excluded; every other type, ElvotraUnconfigurable
                // included, can be selected.
                if (type == DisplayableDaliBusItemType.Unconfigurable)
                {
                    return false;
                }

                return true;
            }
        }

        public string DisplayName
        {
            get
            {
                string displayAddress;
                // For example, an unaddressed item gives "[--] name", one endpoint at 5 gives "[5]
                // name", and endpoints at 3 and 7 give "[3,7] name".
                if (type == DisplayableDaliBusItemType.Unaddressed ||
                    type == DisplayableDaliBusItemType.MultipleUnaddressed)
                {
                    displayAddress = "--";
                }
                else if (endPoints.Count == 1)
                {
                    displayAddress = endPoints[0].Item1.ToString();
                }
                else
                {
                    displayAddress = string.Join(",",
                        endPoints.Select((a) => { return a.Item1.ToString(); }));
                }

                return "[" + displayAddress + "] " + productName;
            }
        }

        public string GetSentenceAddressString()
        {
            if (endPoints.Count > 1)
            {
                // For example, addresses 3 and 7 yield "addresses 3,7" and a single 5 yields
                // "address 5". Unaddressed items still print their short addresses here.
                return "addresses " + string.Join(",", endPoints.Select(a => { return a.Item1; }));    
            }

            return $"address {endPoints[0].Item1}";
        }
    }
}
