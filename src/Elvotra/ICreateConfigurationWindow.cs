/*
 * Describes a dialog that is shown modally and afterwards reports the chosen GTIN, software
 * version, logging and Elvotra mode choices, and whether it succeeded.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.DriverInterfaces.DALI;
using FenviNor.Views;
using System;

namespace Elvotra
{
    public interface ICreateConfigurationWindow
    {
        public Nullable<bool> ShowDialog();

        public long GetGTIN();
        public DriverSoftwareVersion GetVersion();

        public void InitializeComponent();

        public bool IsDetailedLoggingEnabled { get; }

        public bool IsElvotraMode();

        public bool IsSuccess();
    }
}
