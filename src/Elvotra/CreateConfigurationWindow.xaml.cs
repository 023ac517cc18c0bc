using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using driver_config_common.src.Driver;
using FenviNor;

namespace Elvotra;

/// <summary>
/// Interaction logic for CreateConfigurationWindow.xaml
/// </summary>
public partial class CreateConfigurationWindow : ICreateConfigurationWindow, INotifyPropertyChanged
{
    private string _inputString;
    private bool _success;
    private bool _elvotraMode;

    public event PropertyChangedEventHandler PropertyChanged;

    #region Properties

    public string WindowTitle { get; set; }
    public List<DeviceInfo> DeviceList { get; set; }
    public int DeviceIndex { get; set; }
    public int VersionIndex { get; set; }

    #endregion

    public bool IsSuccess()
    {
        return _success;
    }

    public bool IsElvotraMode()
    {
        return _elvotraMode;
    }

    public bool IsDetailedLoggingEnabled { get; private set; }
    
    #region Public methods

    /// <summary>
    /// DeviceIndex must point inside DeviceList, or the lookup throws.
    /// </summary>
    public long GetGTIN()
    {
        return DeviceList[DeviceIndex].gtin;
    }

    public DriverSoftwareVersion GetVersion()
    {
        return DeviceList[DeviceIndex].version;
    }
    
    #endregion
    
    public CreateConfigurationWindow(List<DeviceInfo> newDeviceList)
    {
        _inputString = "";
        _success = false;
        _elvotraMode = false;
        WindowTitle = "Create configuration";
        DeviceList = newDeviceList;
        
        //This needs to be here or the bindings are broken.
        this.DataContext = this;
        
        InitializeComponent();
    }

    private void okButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Callers read IsSuccess after the window closes. Closing any other way leaves it false.
        _success = true;
        this.Close();
    }

    private void cancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _success = false;
        this.Close();
    }

    /// <summary>
    /// Key names are appended and the buffer is never cleared. Typing E, L, V, O, T, R, A builds
    /// "ELVOTRA". Checks only start once six characters have been collected.
    /// </summary>
    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        _inputString += e.Key.ToString();
        if (_inputString.Length >= 6)
        {
            // This word is tested first and returns at once, so it never also turns on detailed
            // logging.
            if (_inputString.ToLower().Contains("elvotra"))
            {
                _elvotraMode = true;
                Close();
                return;
            }

            if (_inputString.ToLower().Contains("logging"))
            {
                IsDetailedLoggingEnabled = true;
                Close();
            }
        }
    }
}
