/*
 * Scans a DALI bus for control gear and, if asked, gives devices without a unique short address
 * one, using a binary search over their random addresses. Each device's GTIN is looked up in the
 * loaded device description file to name it and to decide whether its serial is read. ScanDaliBus
 * first checks whether the bus answers as a single unaddressed device, and otherwise hands off to
 * ListBusDevices. ListBusDevices polls short addresses 1 to 64 and then, if requested, runs the
 * assignment loop. TestButtonPressed uploads two test configurations and then the saved original
 * values, checking each upload with VerifyConfiguration, which reads parameters back and restores
 * _dynamicVariables on every exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static SolnoTia.MainWindow;
using static SolnoTia.DaliLibrary;

namespace SolnoTia
{
    public partial class AppModel : System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Looks up the entry keyed by the GTIN written as decimal text, and returns its name, or
        /// null when the description file has no entry for that GTIN.
        /// </summary>
        private string GetNameByGTIN(Int64 gtin)
        {
            if (_deviceDescriptionFile.devices[$"{gtin}"] != null)
            {
                return _deviceDescriptionFile.devices[$"{gtin}"].name.Value;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// A device counts as configurable when its description entry has a groups member;
        /// ScanDaliBus calls this only after GetNameByGTIN has found an entry.
        /// </summary>
        private bool IsConfigurable(Int64 gtin)
        {
            if (_deviceDescriptionFile.devices[$"{gtin}"].groups != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Returns one DaliBusItem per discovered bus address, or null when any query fails in an
        /// unexpected way or no device list was built.
        /// </summary>
        private List<DaliBusItem> ScanDaliBus(bool assignShort)
        {
            List<DaliBusItem> devs = new List<DaliBusItem>();
            List<byte> busDevices = null;

            // Set when the bus has to be scanned address by address rather than treated as one
            // device at 0xFF.
            bool foundAddressed = false;
            try
            {
                // Several devices answering at once raise MultipleResponseException, which sends
                // the scan to the per-address path; any other failure, including no answer at all,
                // returns null.
                _dali.SendQuery(0xFF, Constants.QUERY_CONTROL_GEAR_PRESENT, 16);
            }
            catch (MultipleResponseException)
            {
                foundAddressed = true;
            }
            catch
            {
                return null;
            }

            if (!foundAddressed)
            {
                try
                {
                    // A reply here takes the single-device path, where only 0xFF is recorded. No
                    // reply falls back to the per-address scan, and any other error, including
                    // several replies, returns null.
                    _dali.SendQuery(0xFF, 0x96, 16);
                    busDevices = new List<byte>();
                    busDevices.Add(0xFF);
                    Status(Lang.SINGLE_UNADDRESSED_DEVICE_FOUND);
                }
                catch (NoResponseException)
                {
                    foundAddressed = true;
                }
                catch
                {
                    return null;
                }
            }


            if (foundAddressed)
            {
                // List bus devices
                try
                {
                    busDevices = ListBusDevices(assignShort);
                }
                catch(Exception)
                {
                    return null;
                }
            }

            if (busDevices != null)
            {
                foreach(byte busAddress in busDevices)
                {
                    DaliBusItem dev = new DaliBusItem();
                    // On the single-device path the address converted here is 0xFF itself.
                    dev.shortAddress = DaliLibrary.DeviceAddressToShortAddress(busAddress);
                    dev.IsConfigurable = false;
                    dev.hasDescription = false;
                    dev.name = "UNKNOWN";
                    // A device that does not answer the GTIN read is still listed, as "UNKNOWN",
                    // with no description and not configurable.
                    bool foundGtin = false;
                    try
                    {
                        dev.gtin = _dali.ReadGTIN(busAddress);
                        foundGtin = true;
                    }
                    catch (NoResponseException)
                    {

                    }
                    catch (Exception ex)
                    {
                        // Any other failure while reading a GTIN discards the whole scan, not just
                        // this device.
                        DEBUG(ex.ToString());
                        return null;
                    }

                    if (foundGtin)
                    {
                        string name = GetNameByGTIN(dev.gtin);
                        if (name != null)
                        {
                            dev.hasDescription = true;
                            dev.name = name;

                            dev.IsConfigurable = IsConfigurable(dev.gtin);
                            if (dev.IsConfigurable)
                            {
                                try
                                {
                                    // The serial is read only for configurable devices; if there
                                    // is no answer, the item keeps whatever serial it was created
                                    // with.
                                    dev.serial = _dali.ReadSerial(busAddress);
                                }
                                catch (NoResponseException)
                                {

                                }
                                catch (Exception)
                                {
                                    return null;
                                }
                            }
                        }
                    }
                    
                    devs.Add(dev);
                }

                return devs;
            }
            return null;
        }


        /// <summary>
        /// Polls short addresses 1 to 64, converted to bus address bytes, and records those whose
        /// QUERY_CONTROL_GEAR_PRESENT reply is 0xFF. Returns the bus addresses sorted, or null on
        /// an unexpected error.
        /// </summary>
        public List<byte> ListBusDevices(bool assignShort)
        {
            List<byte> busDevices = new List<byte>();
            for (int sa = 1; sa <= 64; sa++)
            {
                byte busNr = DaliLibrary.ShortAddressToDeviceAddress((byte)sa);
                try
                {
                    var response = _dali.SendQuery(busNr, Constants.QUERY_CONTROL_GEAR_PRESENT, 16);
                    if (response == 0xFF)
                    {
                        busDevices.Add(busNr);
                        StatusCommandLine($"Found a device with short address {sa}", StatusColourWhite);
                    }
                }
                catch (MultipleResponseException)
                {
                    // A shared short address is not recorded. Instead, DTR0 is set to 0xFF and
                    // SET_SHORT_ADDRESS is sent to that address, so those devices can be found
                    // later by the random-address search when assignShort is set.
                    StatusCommandLine($"Multiple devices at short address {sa}", StatusColourWhite);
                    _dali.SetDTR0(0xFF);
                    _dali.SendCommand(busNr, Constants.SET_SHORT_ADDRESS, true, 16);
                }
                catch (NoResponseException)
                {

                }
                catch (Exception)
                {
                    return null;
                }



            }

            // Each pass initialises, randomises, finds the lowest random address, programs that
            // device and withdraws it. A pass whose full-range COMPARE gets no answer ends the
            // loop.
            if (assignShort)
            {
                // Random address assignment


                StatusCommandLine("Scanning for devices without unique short address...", StatusColourWhite);
                // Kept across passes, so each programmed device takes the lowest short address not
                // already in busDevices.
                byte nextShortAddress = 1;
                bool done = false;
                while (!done)
                {
                    // INITIASE
                    _dali.SendCommand(Constants.INITIALISE, 0xFF, true, 16);

                    // RANDOMISE
                    _dali.SendCommand(Constants.RANDOMISE, 0x00, true, 16);
                    // Waits after RANDOMISE before the first search address is set.
                    System.Threading.Thread.Sleep(100);

                    // This is the top of the 24-bit search range, so COMPARE here draws a reply
                    // from every device still taking part in the search.
                    UInt32 addr = 0xFFFFFF;
                    SetSearchAddress(addr);

                    byte resp = 0x00;
                    try
                    {
                        // Collisions count as a yes because at least one device answered, which is
                        // all the search needs at this stage.
                        resp = _dali.SendQuery(Constants.COMPARE, 0x00, 16);
                    }
                    catch (MultipleResponseException)
                    {
                        resp = 0xFF;
                    }
                    catch (NoResponseException)
                    {
                        resp = 0x00;
                    }
                    catch (Exception ex)
                    {
                        DEBUG(ex.ToString());
                        return null;
                    }


                    if (resp == 0xFF)
                    {
                        // Clears bits from 23 down to 0, keeping a bit cleared only if some device
                        // still answers. For example, with devices at 0x300000 and 0x500000,
                        // clearing bit 23 (0x7FFFFF) gets answers and is kept, bit 22 (0x3FFFFF)
                        // is kept, bit 21 (0x1FFFFF) gets none and stays set. The search ends at
                        // 0x300000, the lowest random address.
                        for (int n = 23; n >= 0; n--)
                        {
                            int mask = 1 << n;
                            SetSearchAddress(addr & (UInt32)(~mask));
                            try
                            {
                                resp = _dali.SendQuery(Constants.COMPARE, 0x00, 16);
                            }
                            catch (MultipleResponseException)
                            {
                                resp = 0xFF;
                            }
                            catch (NoResponseException)
                            {
                                resp = 0x00;
                            }
                            catch (Exception)
                            {
                                return null;
                            }
                            if (resp == 0xFF)
                            {
                                addr &= (UInt32)(~mask);
                            }
                        }
                        // In this final COMPARE several replies count as no, so a short address is
                        // programmed only when exactly one device sits at the found random
                        // address.
                        SetSearchAddress(addr);
                        try
                        {
                            resp = _dali.SendQuery(Constants.COMPARE, 0x00, 16);
                        }
                        catch (MultipleResponseException)
                        {
                            resp = 0x00;
                        }
                        catch (NoResponseException)
                        {
                            resp = 0x00;
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                        if (resp == 0xFF)
                        {
                            // program short address of assigned deivce
                            while (busDevices.Contains(DaliLibrary.ShortAddressToDeviceAddress(nextShortAddress)))
                            {
                                ++nextShortAddress;
                            }

                            StatusCommandLine($"Programming short address {nextShortAddress}", StatusColourWhite);
                            _dali.SendCommand(Constants.PROGRAM_SHORT_ADDRESS, DaliLibrary.ShortAddressToDeviceAddress(nextShortAddress), false, 16);
                            // Recording the new address lets later passes skip it and puts it in
                            // the returned list.
                            busDevices.Add(DaliLibrary.ShortAddressToDeviceAddress(nextShortAddress));


                        }

                    }
                    else
                    {
                        done = true;
                    }

                    // WITHDRAW
                    _dali.SendCommand(0xA1, 0x00, false, 16);
                }
            }


            // Sorting merges programmed addresses in with the polled ones in ascending order.
            busDevices.Sort();
            return busDevices;
        }


        /// <summary>
        /// Does nothing while the status is busy. A failed verification is only written to the
        /// console and does not stop the sequence; Close and StatusReady always run at the end.
        /// </summary>
        public void TestButtonPressed()
        {
            if (StatusBusy() == true)
            {
                return;
            }

            Status("Automatic testing...", StatusColourWhite);

            Connect(null);

            // Holds the key/value pairs as they stand before TestConfiguration changes them, so
            // they can be written back with SetValue afterwards.
            Dictionary<string, dynamic> variablesCopy = new Dictionary<string, dynamic>();

            foreach (KeyValuePair<string, dynamic> pair in _dynamicVariables)
            {
                variablesCopy.Add(pair.Key, pair.Value);
            }




            Status("Test configuration A...", StatusColourWhite);
            TestConfiguration("a");
            UploadTo(_deviceAddress);
            if (VerifyConfiguration() == false)
            {
                Console.WriteLine("test a failed");
            }

            Status("Test configuration B...", StatusColourWhite);
            TestConfiguration("b");
            UploadTo(_deviceAddress);
            if (VerifyConfiguration() == false)
            {
                Console.WriteLine("test b failed");
            }

            Status("Original values...", StatusColourWhite);
            foreach (KeyValuePair<string, dynamic> pair in variablesCopy)
            {
                SetValue(pair.Key, pair.Value, false);
            }
            UploadTo(_deviceAddress);
            if (VerifyConfiguration() == false)
            {
                Console.WriteLine("original values failed");
            }

            Close();
            StatusReady();
        }


       

        /// <summary>
        /// Returns true when every variable whose name does not start with an underscore reads back
        /// from the device equal to the value held before the call. ReadParameters overwrites
        /// _dynamicVariables, so the snapshot taken here is put back on every exit, leaving the
        /// configured values unchanged for the caller.
        /// </summary>
        public bool VerifyConfiguration()
        {
            DEBUG("VerifyConfiguration");
            Dictionary<string, dynamic> variablesCopy = new Dictionary<string, dynamic>();

            foreach (KeyValuePair<string, dynamic> pair in _dynamicVariables)
            {
                variablesCopy.Add(pair.Key, pair.Value);
                DEBUG($"[variablesCopy] {pair.Key}: {pair.Value}");
            }

            try 
            {
                
                // An exception while reading counts as a failed verification, not an error passed
                // to the caller.
                ReadParameters();
            }
            catch
            {
                _dynamicVariables = variablesCopy;
                return false;
            }

            foreach (KeyValuePair<string, dynamic> pair in variablesCopy)
            {
                if (pair.Key.Substring(0,1).Equals("_") == false) // skip private vars
                {
                    // The comparison uses Equals on the dynamic values, so the read-back value and
                    // the configured value must compare equal as objects, not just print the same.
                    if(_dynamicVariables[pair.Key].Equals(pair.Value) == false)
                    {
                        dynamic cv = pair.Value;
                        dynamic dv = _dynamicVariables[pair.Key];
                        DEBUG($"{pair.Key} - device: {dv}, configuration has {cv}");
                        // The first mismatch ends the check; later variables are not compared.
                        _dynamicVariables = variablesCopy;
                        return false;
                    }
                }
            }


            _dynamicVariables = variablesCopy;
            return true;
        }


    }
}
