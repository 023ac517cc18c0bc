/*
 * Exposes the main window's button commands, most built with CreateDelegateCommand; Upload and
 * Save also have canExecute predicates that check adapter, device, configuration,
 * ongoing-operation and validation state. The memory dump command writes JSON: the raw buffer of a
 * single NFC tag, or the memory banks of every endpoint of the selected DALI bus item. The erase
 * command zeroes an NFC tag's buffer and writes it back. Each hardware path opens the connection,
 * reads or writes, closes it on every exit, and reports progress through Status. Configuration
 * files are also loaded here, and the application shuts down if loading fails.
 */
namespace PELTATIA
{
    using Elvotra;
    using driver_config_common;
    using driver_config_common.src.Driver;
    using driver_config_common.src.Driver.Config;
    using driver_config_common.src.Driver.DeviceParameterMaps;
    using driver_config_common.src.Driver.Features;
    using driver_config_common.src.DriverInterfaces;
    using driver_config_common.src.DriverInterfaces.DALI;
    using driver_config_common.src.DriverInterfaces.NFC;
    using driver_config_common.src.MVVM;
    using driver_config_common.Ports;
    using FenviNor;
    using FenviNor.ViewModels;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NLog;
    using ScottPlot;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Main window ViewModel
    /// </summary>
    internal partial class MainWindowViewModel : IMainVMToView
    {
        #region privateVariables
        /// <summary>
        /// Shared NLog logger for this class, used when loading configuration fails.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region commands
        /// <summary>
        /// Scan Devices Command
        /// </summary>
        public ICommand ScanDevicesCommand => CreateDelegateCommand(() => { ScanDevicesButtonPressed(true, true); });

        /// <summary>
        /// Identify Device Command
        /// </summary>
        public ICommand IdentifyDeviceCommand => CreateDelegateCommand(IdentifyDeviceButtonPressed);

        /// <summary>
        /// Automatic mode Command
        /// </summary>
        public ICommand AutomaticModeCommand => CreateDelegateCommand(AutomaticModeButtonPressed);

        /// <summary>
        /// Read data Command
        /// </summary>
        public ICommand ReadDeviceDataCommand => CreateDelegateCommand(ReadDeviceDataButtonPressed);

        /// <summary>
        /// Create Command
        /// </summary>
        public ICommand CreateCommand => CreateDelegateCommand(CreateButtonPressed);

        /// <summary>
        /// Upload Command
        /// </summary>
        public ICommand UploadCommand => CreateDelegateCommand(UploadButtonPressed, (_) => AdapterSelected && DeviceSelected && HasConfiguration && !OperationOngoing && NoParameterValidationErrors);

        /// <summary>
        /// Save Command
        /// </summary>
        public ICommand SaveCommand => CreateDelegateCommand(SaveButtonPressed, (_) => HasConfiguration && NoParameterValidationErrors);

        /// <summary>
        /// Load Command
        /// </summary>
        public ICommand LoadCommand => CreateDelegateCommand(LoadButtonPressed);

        /// <summary>
        /// Open logger command
        /// </summary>
        public ICommand OpenLoggerCommand => new CommandRunnerForUI(dispatcher, () =>
        {
            // Each run creates a new window and view model and overwrites loggerDecoderVM, so the
            // field refers to the most recently opened decoder window.
            var w = new LoggerDecoderWindow();
            loggerDecoderVM = new LoggerDecoderViewModel(dispatcher, AdapterList);
            w.DataContext = loggerDecoderVM;
            w.Show();
        });

        /// <summary>
        /// Dump all device memory banks to JSON
        /// </summary>
        public ICommand DumpMemoryBanksCommand => CreateDelegateCommand(() =>
        {
            SaveFileDialog saveFileDialog = new() { Filter = "json files | *.json" };
            // ShowDialog returns a nullable bool and GetValueOrDefault turns null into false, so
            // anything other than an explicit OK cancels before any device access.
            if (saveFileDialog.ShowDialog().GetValueOrDefault() != true)
            {
                Status("Canceled memory dump", White);
                return;
            }
            // The file path is only written after all reads succeed, so a failed read never leaves
            // a partial dump behind.
            Status("Starting memory dump", White);

            // NFC adapters dump one tag's raw bytes; any other adapter dumps the memory banks of
            // the DALI bus item chosen in the address list.
            if (NFCAdapterSelected)
            {
                // The as cast gives null for a port that is not an IPortNFC; this branch is
                // entered only when NFCAdapterSelected is true.
                IPortNFC adapter_raw = SelectedPort as IPortNFC;

                Status("Reading NFC buffer...", White);

                // connect
                if (!Connect())
                {
                    Status("NFC read failed", Red);
                    return;
                }

                // read in all Elvotra tags at current configured addresses
                List<IElvotraTag> tags = adapter_raw.GetElvotraTags();
                // Exactly one tag must be present, because with zero or several tags it is unclear
                // which buffer to dump; the connection is closed and nothing is written.
                if (tags.Count != 1)
                {
                    Close();
                    Status("Wrong number of tags available", White);
                    return;
                }
                // ToArray builds a new array, so the bytes stay usable after Close ends the
                // connection.
                byte[] bytes = tags.First().GetFullBuffer().GetFullOriginalBuffer().ToArray();
                Close();

                // NFC read complete
                Status("Read complete", White);

                // The raw byte array goes through the same friendly JSON helper as the memory-bank
                // dictionary in the DALI branch.
                string jsonString = driver_config_common.src.DriverInterfaces.DALI.SpecialSerialization.ToFriendlyJson(bytes);
                File.WriteAllText(saveFileDialog.FileName, jsonString);
                Status("Read NFC buffer dumped to file " + saveFileDialog.FileName, White);
                return;
            }
            else
            {
                // The bus item is looked up by the current address selection; each of its
                // endpoints adds one entry to the dump.
                DisplayableDaliBusItem dbItem = DaliBusItems[AddressSelectedIndex];

                // Non-NFC operation, dump memory banks of bus item to JSON
                Status("Reading configuration of " + dbItem.DisplayName + "...", White);

                // Maps each endpoint's gear number to its memory banks; this dictionary becomes
                // the JSON payload.
                Dictionary<uint, List<DaliMemoryBank>> ret = new();

                // Otherwise GetInstanceEndPointsDictionary fails
                Connect();

                // Endpoints are read in order, and the first failed read aborts the whole dump.
                foreach ((byte address, uint? gear, IDaliEndpoint endpoint) in dbItem.endPoints)
                {
                    DaliMemory? memory = endpoint.ReadFullMemory();
                    if (memory is null)
                    {
                        Close();
                        Status($"Reading configuration failed for address {address}, file not written to", Red);
                        return;
                    }
                    // An endpoint without a gear value is keyed as 0; Dictionary.Add throws if the
                    // key is already present, so every endpoint needs a distinct key.
                    ret.Add(gear ?? 0, memory.banks);
                }

                // The connection is closed only after every endpoint has been read, before the
                // file is written.
                Close();

                Status("Read complete", White);
                string jsonString = driver_config_common.src.DriverInterfaces.DALI.SpecialSerialization.ToFriendlyJson(ret);
                File.WriteAllText(saveFileDialog.FileName, jsonString);
                Status("Memory of " + dbItem.DisplayName + " dumped to file " + saveFileDialog.FileName, White);
                return;
            }
        });

        /// <summary>
        /// Erase an NFC EEPROM with special settings such as switching to 4x
        /// </summary>
        public ICommand EraseNFCEEPROM => CreateDelegateCommand(
            doit: () =>
            {
                // Nothing happens for a non-NFC port; the canExecute predicate below disables the
                // command in that case.
                if (SelectedPort is IPortNFC portAsNFC)
                {
                    Status("Erasing NFC EEPROM", White);

                    // Connected is set before the port opens and cleared in finally, so the flag
                    // is reset on early returns and exceptions alike.
                    Connected = true;
                    portAsNFC.Open();
                    try
                    {
                        // at this point we should be connected to one and only NFC device
                        List<IElvotraTag> tags = portAsNFC.GetElvotraTags();
                        // Zero or several tags abort before anything is written; finally still
                        // turns RF off and closes the port.
                        if (tags.Count != 1)
                        {
                            // zero tags or more than one
                            Status("Wrong number of tags available", White);
                            return;
                        }

                        // original buffer of the tag is 512 bytes
                        List<byte>? old_buffer = tags.First().GetFullBuffer()?.GetFullOriginalBuffer();

                        // The null-conditional access gives null when GetFullBuffer returns null,
                        // so a missing buffer is reported instead of throwing.
                        if (old_buffer == null)
                        {
                            Status("Couldn't read NFC buffer", White);
                            return;
                        }
                        else
                        {
                            // Each byte is set to zero in place and the buffer keeps its length,
                            // so the block calculation covers the whole tag memory.
                            for (int i = 0; i < old_buffer.Count; i++)
                            {
                                old_buffer[i] = 0;
                            }

                            // create blocks from zeroed buffer and write contents to tag
                            Dictionary<uint, byte[]> blocks = bufferWriteOptimizer.CalculateBlocksToWrite(old_buffer);
                            // The blocks computed from the zeroed buffer are written in one call,
                            // and its bool result decides which status is shown.
                            bool updateOK = tags.First().WriteFullBuffer(blocks);

                            if (!updateOK)
                            {
                                Status("NFC erase failed", White);
                                return;
                            }

                            Status("Succesfully erased NFC EEPROM", White);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception raised while accessing the tag is shown in the status bar
                        // instead of being propagated.
                        Status("Error occured: " + e.Message + "", White);
                        return;
                    }
                    finally
                    {
                        // RF is switched off before the port closes, on every exit path.
                        portAsNFC.SetRF(false);
                        portAsNFC.Close();
                        Connected = false;
                    }
                }
            },
            canExecute: (_) => SelectedPort is IPortNFC
        );

        #endregion

        #region events
        public event PropertyChangedEventHandler? PropertyChanged;
        #endregion

        #region privateFunctions
        /// <summary>
        /// Loads every configuration file through fileObjects and sets the ready status. On a JSON
        /// parse error or an IO error it shows a message box, logs the error and shuts the
        /// application down, so a normal return means configuration is loaded.
        /// </summary>
        private void LoadConfigFilesWithUI()
        {
            try
            {
                fileObjects.LoadFiles();
                StatusReady_();
            }
            catch (JsonException je)
            {
                // The loader may put the failing file's name into the exception's Data under the
                // key "file"; without it the message says "unknown".
                string file = "unknown";
                if (je.Data.Contains("file"))
                {
                    file = je.Data["file"]!.ToString()!;
                }

                // The message box is shown through the dispatcher so that it is created on the UI
                // thread.
                dispatcher.Dispatch(() => { MessageBox.Show($"An error occured when loading {file} configuration file.\nFile may be corrupted. Please check the file!", appNames_.AppName, MessageBoxButton.OK, MessageBoxImage.Hand); });
                logger.Error($"{file} config file parse error with message >> {je.Message}");
                Application.Current.Shutdown();
            }
            catch (IOException e)
            {
                // Every IOException, not only a missing file, is reported to the user as a missing
                // device configuration file.
                dispatcher.Dispatch(() => { MessageBox.Show($"Couldn't find any device configuration file. Can't continue!", appNames_.AppName, MessageBoxButton.OK, MessageBoxImage.Hand); });
                logger.Error(e, $"Device config file missing");
                Application.Current.Shutdown();
            }
        }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
        }

        #endregion

        #region DELETE
        /// <summary>
        /// Created lazily on first access and cached in cached_TopBarVM; its command opens the
        /// about window and has no canExecute restriction.
        /// </summary>
        public common_wpf.ViewModels.TopBarViewModel TopBarVM => cached_TopBarVM ??= new common_wpf.ViewModels.TopBarViewModel(CreateDelegateCommand(OnAboutWindowPressed, canExecute: null));

        public List<IViewModel>? RealTimeControls { get; set; }


        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Window event handler")]
        public void MainWindow_Closed(object sender, EventArgs args)
        {
            // Closing the main window shuts down the whole application, which also closes any
            // other open windows such as the logger decoder.
            Application.Current.Shutdown();
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Window event handler")]
        public void WindowRenderingComplete()
        {
        }


        /// <summary>
        /// The answer comes solely from HandleNavigateAwayFromSmartDataTab, called with both flags
        /// false.
        /// </summary>
        public bool CanChangeUpperComboboxSelection()
        {
            // Currently a failure to handle navigation away is only possible in smart data area.

            return HandleNavigateAwayFromSmartDataTab(false, false);
        }
        #endregion

        /// <summary>
        /// Classifies the result of looking for NFC tags: a failure, none, exactly one, or several.
        /// </summary>
        private enum NFCTagCount
        {
            Error,
            NoTags,
            OneTag,
            MoreTags,
        }
    }
}
