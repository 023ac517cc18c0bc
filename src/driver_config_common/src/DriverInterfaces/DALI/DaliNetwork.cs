using System.Collections.Generic;
using System.Threading;
using NLog;
using static driver_config_common.src.Driver.IO.DaliCommandConstants;

namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// The DALI bus behind one port: lists the gear on it and gives short addresses to gear
    /// without one. Short addresses are 0..63, device address 2n+1, 255 broadcast.
    /// </summary>
    public class DaliNetwork : IDaliNetwork
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        const byte FIRST_SHORT_ADDRESS = 0;
        const byte LAST_SHORT_ADDRESS = 63;

        // Device address of all gear without short address
        const byte UNADDRESSED = 0xFD;
        const byte BROADCAST = 0xFF;

        // INITIALISE data: only gear without short address takes part
        const byte INITIALISE_UNADDRESSED = 0xFF;
        const int LAST_RANDOM_ADDRESS = 0xFFFFFF;
        // Gear needs up to 100 ms after RANDOMISE before it answers COMPARE
        const int RANDOMISE_SETTLE_MS = 100;

        private readonly DaliPortHelper helper;

        // The callers pass null for the other two arguments; nothing here uses them
        public DaliNetwork(DaliPortHelper helper, object second, object third)
        {
            this.helper = helper;
        }

        /// <summary>
        /// 0..63 (as ParseProgramArgs takes them) -> 2n+1, 255 stays broadcast; anything else gives 0.
        /// </summary>
        public static byte ShortAddressToDeviceAddress(byte shortAddress)
        {
            if (shortAddress == BROADCAST)
            {
                return shortAddress;
            }
            if (shortAddress >= FIRST_SHORT_ADDRESS && shortAddress <= LAST_SHORT_ADDRESS)
            {
                return (byte)(shortAddress * 2 + 1);
            }
            return 0;
        }

        /// <summary>
        /// 2n+1 -> n, 255 stays broadcast.
        /// </summary>
        public static byte DeviceAddressToShortAddress(byte deviceAddress)
        {
            if (deviceAddress == BROADCAST)
            {
                return deviceAddress;
            }
            return (byte)(deviceAddress >> 1);
        }

        /// <summary>
        /// Asks every short address whether gear is present and reads what each one found is; a
        /// collision at an address gives a Multiple item. Gear without short address gives one
        /// more item at the end, without identity: Unaddressed or MultipleUnaddressed.
        /// </summary>
        public List<(DaliBusItem, IDaliEndpoint)> ListDaliBus(IsElvotraExtendedSwVerDelegate isExtended)
        {
            var items = new List<(DaliBusItem, IDaliEndpoint)>();

            for (byte shortAddress = FIRST_SHORT_ADDRESS; shortAddress <= LAST_SHORT_ADDRESS; shortAddress++)
            {
                var endpoint = new DaliEndpoint(helper, ShortAddressToDeviceAddress(shortAddress));
                try
                {
                    endpoint.SendQuery(QUERY_CONTROL_GEAR_PRESENT);
                }
                catch (DaliPortHelper.NoResponseException)
                {
                    continue;
                }
                catch (DaliPortHelper.MultipleResponseException)
                {
                    logger.Debug($"Several control gear answer at short address {shortAddress}");
                    items.Add((new DaliBusItem { shortAddress = shortAddress, type = DaliBusItemType.Multiple }, endpoint));
                    continue;
                }

                DaliBusItem item = ReadBusItem(endpoint, isExtended);
                item.shortAddress = shortAddress;
                logger.Debug($"Found {item.type} gear at short address {shortAddress}: GTIN {item.gtin}, serial {item.serial}, version {item.swVersion}");
                items.Add((item, endpoint));
            }

            var unaddressed = new DaliEndpoint(helper, UNADDRESSED);
            try
            {
                unaddressed.SendQuery(QUERY_MISSING_SHORT_ADDRESS);
                logger.Debug("Found gear without short address");
                items.Add((new DaliBusItem { shortAddress = BROADCAST, type = DaliBusItemType.Unaddressed }, unaddressed));
            }
            catch (DaliPortHelper.NoResponseException)
            {
                // Every gear has a short address
                logger.Debug("No gear without short address");
            }
            catch (DaliPortHelper.MultipleResponseException)
            {
                logger.Debug("Found several gear without short address");
                items.Add((new DaliBusItem { shortAddress = BROADCAST, type = DaliBusItemType.MultipleUnaddressed }, unaddressed));
            }

            return items;
        }

        /// <summary>
        /// Gives every gear without short address the lowest free one: INITIALISE the unaddressed
        /// gear, RANDOMISE, then repeatedly find the lowest random address by binary search with
        /// COMPARE, program it and WITHDRAW it, until COMPARE gets no answer or no address is
        /// free. Then lists the bus; the software versions are read without extended part.
        /// </summary>
        public List<(DaliBusItem, IDaliEndpoint)> ReprogramBusAddresses()
        {
            var used = new bool[LAST_SHORT_ADDRESS + 1];
            for (byte shortAddress = FIRST_SHORT_ADDRESS; shortAddress <= LAST_SHORT_ADDRESS; shortAddress++)
            {
                try
                {
                    helper.SendQuery(ShortAddressToDeviceAddress(shortAddress), QUERY_CONTROL_GEAR_PRESENT);
                    used[shortAddress] = true;
                }
                catch (DaliPortHelper.NoResponseException)
                {
                    used[shortAddress] = false;
                }
                catch (DaliPortHelper.MultipleResponseException)
                {
                    used[shortAddress] = true;
                }
            }

            helper.SendCommand(INITIALISE, INITIALISE_UNADDRESSED, true);
            helper.SendCommand(RANDOMISE, 0x00, true);
            Thread.Sleep(RANDOMISE_SETTLE_MS);

            try
            {
                byte next = FIRST_SHORT_ADDRESS;
                while (Compare(LAST_RANDOM_ADDRESS))
                {
                    while (next <= LAST_SHORT_ADDRESS && used[next])
                    {
                        next++;
                    }
                    if (next > LAST_SHORT_ADDRESS)
                    {
                        logger.Warn("No free short address left for the remaining gear");
                        break;
                    }

                    int low = 0;
                    int high = LAST_RANDOM_ADDRESS;
                    while (low < high)
                    {
                        int middle = (low + high) / 2;
                        if (Compare(middle))
                        {
                            high = middle;
                        }
                        else
                        {
                            low = middle + 1;
                        }
                    }

                    // The search address is the lowest random address: program that gear
                    SetSearchAddress(low);
                    helper.SendCommand(PROGRAM_SHORT_ADDRESS, ShortAddressToDeviceAddress(next));
                    helper.SendCommand(WITHDRAW, 0x00);
                    logger.Debug($"Gave short address {next} to the gear with random address 0x{low:X6}");
                    used[next] = true;
                }
            }
            finally
            {
                helper.SendCommand(TERMINATE, 0x00);
            }

            return ListDaliBus((gtin, baseVersion) => false);
        }

        // COMPARE: does any initialised, not withdrawn gear have a random address <= searchAddress
        private bool Compare(int searchAddress)
        {
            SetSearchAddress(searchAddress);
            try
            {
                helper.SendQuery(COMPARE, 0x00);
                return true;
            }
            catch (DaliPortHelper.MultipleResponseException)
            {
                return true;
            }
            catch (DaliPortHelper.NoResponseException)
            {
                return false;
            }
        }

        private void SetSearchAddress(int searchAddress)
        {
            helper.SendCommand(SEARCHADDRH, (byte)(searchAddress >> 16));
            helper.SendCommand(SEARCHADDRM, (byte)(searchAddress >> 8));
            helper.SendCommand(SEARCHADDRL, (byte)searchAddress);
        }

        // Identity, memory map and logical control gear of the gear at this endpoint. Gear
        // without a readable memory map in bank 1 is not the maker's gear.
        private static DaliBusItem ReadBusItem(DaliEndpoint endpoint, IsElvotraExtendedSwVerDelegate isExtended)
        {
            var item = new DaliBusItem();
            item.gtin = endpoint.ReadGTIN();
            item.serial = endpoint.ReadSerial();
            long gtin = item.gtin;
            item.swVersion = endpoint.ReadSwVersion(baseVersion => isExtended(gtin, baseVersion));

            try
            {
                item.memMapVersions = endpoint.ReadMemoryMapVersions();
                item.type = DaliBusItemType.Elvotra;
            }
            catch (DaliPortHelper.NoResponseException)
            {
                item.type = DaliBusItemType.Unconfigurable;
            }

            uint count = endpoint.ReadNumberOfLogical_CGUnit();
            uint index = count > 1 ? endpoint.ReadLogical_CGUnitIndex() : 0;
            item.multiLogicalControlGearInfo = new MultiLogicalControlGearInfo(count, index);
            return item;
        }
    }
}
