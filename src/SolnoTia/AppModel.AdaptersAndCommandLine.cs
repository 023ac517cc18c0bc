/*
 * Sets up the application model and drives DALI work from both the UI and the command line. The
 * constructor reads device descriptions and language strings from JSON files, builds the dynamic
 * Lang text table and creates the DaliLibrary instance. It also registers a callback that keeps
 * AdapterList in step with adapters as they appear and disappear. The scan and identify handlers
 * each check for a busy status, connect, do their bus work and close the connection in finally.
 * CommandLine runs connect, presence check, GTIN match, upload and verify without the UI, and
 * returns DaliLibrary error codes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Dynamic;

using System.ComponentModel.Design;
using System.CodeDom.Compiler;
using System.Windows.Documents;

namespace SolnoTia
{
	// This holds all our view models and is the main access point to the model from the UI
	public partial class AppModel : INotifyPropertyChanged
	{
		/// <summary>
		/// The order matters: Lang has to be built from languages.json before Lang.WELCOME is read
		/// for the first status message.
		/// </summary>
		public AppModel()
		{
			ResetUI();

            // The relative path resolves against the process working directory, and a missing or
            // malformed file throws out of the constructor.
            string text = File.ReadAllText("devices.json");
            _deviceDescriptionFile = JsonConvert.DeserializeObject(text);

            // The version shown in the welcome message is the ProductVersion of the running
            // assembly file.
            Version = FileVersionInfo.GetVersionInfo(Application.ResourceAssembly.Location).ProductVersion;

            text = File.ReadAllText("languages.json");
            _languages = JsonConvert.DeserializeObject(text);
            SetCurrentLanguage("en");

            StatusLog = new ObservableCollection<StatusInfo>();

			Status(string.Format((string)Lang.WELCOME, Version));

			AdapterList = new ObservableCollection<string>();

			AutomaticMode = false;

			_dali = new DaliLibrary();

            // 0xFF is the broadcast address, which is also how CommandLine reports an address of
            // 0xFF.
            _deviceAddress = 0xFF;
            
            // The callback is registered only after AdapterList exists, because the callback reads
            // and changes that list.
            _dali.SetAdapterAvailabilityChangedCallback(AdapterAvailabilityChanged);
			
			AutomaticUploadColour = StatusColourWhite;

            StatusReady();
        }

        /// <summary>
        /// Each top-level property of languages.json is a text key whose value maps language codes
        /// to strings, so an entry like "WELCOME": {"en": "..."} becomes Lang.WELCOME for language
        /// "en".
        /// </summary>
        public void SetCurrentLanguage(string language)
        {
            dynamic dynamicLanguages = new ExpandoObject();
            IDictionary<string, object> dictionaryLanguages = dynamicLanguages as IDictionary<string, object>;
            foreach (dynamic l in _languages)
            {
                string name = l.Name;
                string text = l.Value[language];
                dictionaryLanguages.Add(name, text);
            }
            // Lang is replaced as a whole, so readers see either the old set of strings or the new
            // one, never a mix.
            Lang = dynamicLanguages;
        }

        public static AppModel GetInstance()
        {
            return ((App)App.Current).Model;
        }

        public void AutomaticModeButtonPressed()
        {
        	AutomaticMode = !AutomaticMode;
        }

		public string AutomaticUploadColour
		{
			get{
				return _automaticUploadColour;
			}
			set{
				// An ordinal comparison means PropertyChanged is raised only when the colour
				// string actually changes.
				if(String.Equals(_automaticUploadColour, value, StringComparison.Ordinal)){
					return;
				}
				_automaticUploadColour = value;
				OnPropertyChanged("AutomaticUploadColour");
			}
		}

        /// <summary>
        /// The duplicate check runs on the calling thread before anything is handed to Util.Invoke,
        /// so reporting an adapter that is already listed adds nothing and logs nothing.
        /// </summary>
        public void AdapterAvailabilityChanged(string adapter, bool available)
        {
        	if(available){
	        	foreach(string a in AdapterList){
	        		if(a.Equals(adapter)){
	        			//already added
	        			return;
	        		}
	        	}
        	}
        	Util.Invoke(
        		delegate(){
        			if(available){
        				Status(string.Format((string)Lang.ADAPTER_CONNECTED, adapter));
						AdapterList.Add(adapter);
        				// A "USB" adapter is selected automatically as the item just added at the
        				// end of the list; any other adapter clears the selection, so the user has
        				// to pick one.
        				if(adapter.Equals("USB")){
			        		AdapterSelectedIndex = AdapterList.Count() - 1;
			        		AdapterSelected = true;
        				}else{
        					AdapterSelectedIndex = -1;
				        	AdapterSelected = false;
        				}
		        	}else{
		        		foreach(string a in AdapterList){
		        			if(a.Equals(adapter)){
		        				// If the adapter being removed is the one in use as _port, the
		        				// selection is dropped and _port is emptied so it no longer points
		        				// to that adapter.
		        				if(a.Equals(_port)){
				        			AdapterSelected = false;
				        			_port = "";
				        		}

		        				Status(string.Format((string)Lang.ADAPTER_REMOVED, adapter));
		        				// The loop breaks right after Remove, because continuing a foreach
		        				// over a collection that has changed would throw.
		        				AdapterList.Remove(a);
		        				
				        		break;
		        			}
		        		}
		        	} 	
		        }
        	);
        }
        
        /// <summary>
        /// The GTIN read from the device is turned into text by concatenation and compared with
        /// ProductCode as a string. For example, a read of 1234 gives "1234".
        /// </summary>
        public bool CompareGTIN(byte deviceAddress)
		{
			String productCode = "" + _dali.ReadGTIN(deviceAddress);
			return ProductCode.Equals(productCode);
		}
        
        public void Finish()
        {
        	_dali.Finish();
        }
        
		/// <summary>
		/// A device counts as compatible only when an adapter is selected, the selected bus item
		/// exists and its GTIN text equals ProductCode. Every other case clears both flags and
		/// resets the UI.
		/// </summary>
		public void SetDeviceConnected()
		{
			if (AdapterSelected)
			{
				DaliBusItem item = DaliBusItems[AddressSelectedIndex];
				
				if (item != null)
				{
                    DeviceConnected = true;

                    if (ProductCode.Equals("" + item.gtin))
                    {
                        CompatibleDeviceConnected = true;
                    }
                    else
                    {
                        CompatibleDeviceConnected = false;
                        ResetUI();
                    }
				}
				else
				{
                    DeviceConnected = false;
                    CompatibleDeviceConnected = false;
                    ResetUI();
				}
			}
			else
			{
                DeviceConnected = false;
                CompatibleDeviceConnected = false;
                ResetUI();
			}
		}
        

        #region Dali Bus Scanning
        
        /// <summary>
		/// Connect to the Dali Bus and scans the bus getting a list of connected devices
		/// </summary>
		public void ScanDevicesButtonPressed()
		{
			// While a job is running the press is ignored, so a second click does not start a
			// parallel scan.
			if (StatusBusy())
			{
				return;
			}
			
			Status(Lang.SCANNING_DEVICES);
			
			try
			{
                // The serial and GTIN of the current configuration are saved before the list is
                // cleared, so the same device can be selected again after the rescan.
                String selectedSerial = null;
                String selectedGtin = null;
                if (HasConfiguration)
                {
                    selectedSerial = Serial;
                    selectedGtin = ProductCode;
                }
                
                // The old list and selection are cleared before scanning, so nothing stale stays
                // selected if the scan fails.
                DaliBusItems = null;
                AddressSelectedIndex = -1;

                if (Connect(null))
				{
					List<DaliBusItem> devices = ScanDaliBus(AssignShortAddressesInScan);
					
					if (devices != null)
					{
						DaliBusItems = new ObservableCollection<DaliBusItem>(devices);
                        int index = 0;
                        bool selected = false;
                        
                        // The selection falls back in order: same serial, then same GTIN, then the
                        // first configurable device. For example, with [A not configurable, B
                        // configurable with the saved GTIN, C configurable with the saved serial],
                        // the serial pass picks index 2.
                        if (selectedSerial != null)
                        {
                            foreach(DaliBusItem d in devices)
							{
								if(d.IsConfigurable && selectedSerial.Equals("" + d.serial))
								{
                                    AddressSelectedIndex = index;
                                    selected = true;
                                    break;
								}
                                index++;
							}
                        }
                        
                        if(!selected && selectedGtin != null)
                        {
                            index = 0;
                            foreach(DaliBusItem d in devices)
							{
								if(d.IsConfigurable && selectedGtin.Equals("" + d.gtin))
								{
                                    AddressSelectedIndex = index;
                                    selected = true;
                                    break;
								}
                                index++;
							}
                        }

                        if (!selected)
                        {
                            index = 0;
                            foreach(DaliBusItem d in devices)
							{
								if(d.IsConfigurable)
								{
                                    AddressSelectedIndex = index;
                                    selected = true;
                                    break;
								}
                                index++;
							}
                        }
						
						// If no device is configurable, the UI is reset and both connection flags
						// are cleared.
						if (!selected)
						{
                            ResetUI();
							
							DeviceConnected = false;
							CompatibleDeviceConnected = false;
						}
					}
					else
					{
						Status("No devices in Dali Bus!", StatusColourWhite);
                        ResetUI();
						
						DeviceConnected = false;
						CompatibleDeviceConnected = false;
					}
				}
				else
				{
					Status("Port not available!", StatusColourWhite);
				}
			}
			catch (Exception)
			{
				Status("Error!", StatusColourWhite);
			}
			finally
			{
				// Close runs in finally, so the connection is released whether the scan succeeded,
				// found nothing or threw.
				Close();
			}
			
			StatusReady();
		}

        /// <summary>
        /// Splits a 24-bit search address into high, middle and low bytes; for example, 0x123456
        /// sends 0x12, 0x34 and 0x56. Bits above bit 23 are dropped.
        /// </summary>
        public void SetSearchAddress(UInt32 address)
        {
            _dali.SendCommand(DaliLibrary.Constants.SEARCHADDRH, (byte)(address >> 16 & 0xFF), false, 16);
            _dali.SendCommand(DaliLibrary.Constants.SEARCHADDRM, (byte)(address >> 8 & 0xFF), false, 16);
            _dali.SendCommand(DaliLibrary.Constants.SEARCHADDRL, (byte)(address & 0xFF), false, 16);
        }

        /// <summary>
        /// Flashes the device at the current address ten times and then restores its previous level.
        /// </summary>
        public void IdentifyDeviceButtonPressed()
        {
            if (StatusBusy())
            {
                return;
            }
			
			Status("Identify device", StatusColourWhite);

			try
			{
				if (Connect(null))
                {
					// The current level is read before flashing so that it can be restored
					// afterwards with DirectControl.
					byte currentLevel = _dali.QueryActualLevel(_deviceAddress);

                    // Ten cycles of 500 ms at minimum and 500 ms at maximum block the calling
                    // thread for about ten seconds.
                    for (int i = 0; i < 10; i++)
                    {
                        _dali.SendCommand(_deviceAddress, DaliLibrary.Constants.RECALL_MIN_LEVEL, false, 16);
                        Thread.Sleep(500);
                        _dali.SendCommand(_deviceAddress, DaliLibrary.Constants.RECALL_MAX_LEVEL, false, 16);
                        Thread.Sleep(500);
                    }
                    
                    _dali.DirectControl(_deviceAddress, currentLevel);
                }
			}
			catch
			{
				Status("Identify device failed!", StatusColourRed);
			}
			finally
			{
				// Close and StatusReady are in finally, so the busy state ends even if
				// identification fails.
				Close();
				
				StatusReady();
			}
        }
        
        #endregion

        /// <summary>
        /// args[0] names the configuration file and the options after it are parsed in order. The
        /// result is a DaliLibrary error code, with ERROR_SUCCESS on a completed run.
        /// </summary>
        public int CommandLine(string[] args)
        {
            CommandLineMode = true;

            // We assume args has at least one element
            string filename = args[0];
            int index = 1;
            bool scan = false;
            byte address = 0xFF;
            string port = "USB";
            while (index < args.Length)
            {
                // Options are compared in lower case, so "-P" and "-p" are the same option.
                string argument = args[index].ToLower();
                if (argument.Equals("-p"))
                {
                    // Options that take a value read args[index + 1]; as the last argument the
                    // option has none, which is an illegal argument.
                    if (index + 1 >= args.Length)
                    {
                        return DaliLibrary.ERROR_ILLEGAL_ARGUMENT;
                    }
                    port = args[index + 1];
                    index += 2;
                }
                else if (argument.Equals("-a"))
                {
                    try
                    {
                        // The value is parsed as a byte short address and converted to a device
                        // address; a value that does not parse is reported as an illegal argument.
                        address = DaliLibrary.ShortAddressToDeviceAddress(Convert.ToByte(args[index + 1]));
                    }
                    catch
                    {
                        return DaliLibrary.ERROR_ILLEGAL_ARGUMENT;
                    }
                    index += 2;
                }
                else if (argument.Equals("-b"))
                {
                    // -b resets to broadcast, so whichever of -a and -b comes last decides the
                    // address.
                    address = 0xFF;
                    index += 1;
                }
                else if (argument.Equals("-x"))
                {
                    // This flag is read later by ScanDaliBus during a scan.
                    AssignShortAddressesInScan = true;
                    index++;
                }
                else if (argument.Equals("-s"))
                {
                    scan = true;
                    index++;
                }
                else
                {
                    // Any unrecognised option stops parsing at once with an illegal-argument
                    // result.
                    return DaliLibrary.ERROR_ILLEGAL_ARGUMENT;
                }
            }

            Console.WriteLine("Filename: " + filename);
            Console.WriteLine("Port: " + port);
            string s;
            if (!scan)
            {
                if (address == 0xFF)
                {
                    s = "BROADCAST";
                }
                else
                {
                    s = String.Format("{0}", DaliLibrary.DeviceAddressToShortAddress(address));
                }
            }
            else
            {
                s = "SCAN";
            }
            Console.WriteLine("Address: " + s);

            // The summary is printed before the configuration is loaded, and a load error is
            // returned unchanged.
            int error = LoadConfiguration(filename);
            if (error != DaliLibrary.ERROR_SUCCESS)
            {
                return error;
            }
            Console.WriteLine("Device: " + Name);

            Console.WriteLine("");
            ListParameters();
            Console.WriteLine("");

            if (!scan)
            {
                //connect
                if (!Connect(port))
                {
                    return DaliLibrary.ERROR_PORT_NOT_AVAILABLE;
                }

                // This branch has no finally, so each failure path calls Close itself before it
                // returns.
                try
                {
	                // The device must answer 255, the DALI "yes" reply; any other answer is
	                // reported as an unknown error.
	                if (_dali.SendQuery(address, DaliLibrary.Constants.QUERY_CONTROL_GEAR_PRESENT, 16) != 255)
	                {
	                	Close();
	                	return DaliLibrary.ERROR_UNKNOWN;
	                }
                }
                catch (DaliLibrary.NoResponseException)
                {
                	Close();
                    return DaliLibrary.ERROR_NO_RESPONSE;
                }
                catch (DaliLibrary.MultipleResponseException)
                {
                	Close();
                    return DaliLibrary.ERROR_MULTIPLE_RESPONSE;
                }
                catch
                {
                	Close();
                	return DaliLibrary.ERROR_UNKNOWN;
                }
                
                //compare GTIN
                if (!CompareGTIN(address))
                {
                    Close();
                    return DaliLibrary.ERROR_DEVICE_NOT_COMPATIBLE;
                }
                
                //upload
                Console.WriteLine("Uploading...");

                if (UploadTo(address))
                {
                    Console.WriteLine("Verifying...");

                    // Verification runs only after a successful upload, and a failed upload is
                    // reported as an unknown error.
                    if (!VerifyConfiguration())
                    {
                    	Close();
                        return DaliLibrary.ERROR_VERIFY_FAILED;
                    }
                }
                else
                {
                	Close();
                    return DaliLibrary.ERROR_UNKNOWN;
                }

                Close();
            }
            else
            {
                Console.WriteLine("Scanning and uploading...");

                try
                {
                    if (Connect(port))
                    {
                        // A fresh _lastSerials list is created before each automatic run.
                        // AutomaticUpload's result becomes the exit code, and the finally block
                        // closes the connection after that value is taken.
                        _lastSerials = new List<long>();
                        return AutomaticUpload();
                    }
                    else
                    {
                        return DaliLibrary.ERROR_PORT_NOT_AVAILABLE;
                    }
                }
                catch (Exception)
                {
                    return DaliLibrary.ERROR_UNKNOWN;
                }
                finally
                {
                    Close();
                }
            }

            // Only the single-address path reaches this line, because the scan path always returns
            // from inside its try.
            Console.WriteLine("Ready.");

            return DaliLibrary.ERROR_SUCCESS;
        }

        public static void EnableDebug()
        {
            DebugEnabled = true;
        }

        /// <summary>
        /// Output appears only after EnableDebug has set the static flag, which every caller
        /// shares.
        /// </summary>
        public static void DEBUG(string s)
        {
            if(DebugEnabled)
            {
                Console.WriteLine("[DEBUG] " + s);
            }
        }
    }
}
