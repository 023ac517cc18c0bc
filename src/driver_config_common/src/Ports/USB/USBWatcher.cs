using System;
using System.Collections.Generic;

namespace driver_config_common.src.Ports.USB
{
    /// <summary>
    /// Finds the USB DALI adapters that are plugged in, by their HID device paths. Windows only:
    /// elsewhere no adapter is ever found.
    /// </summary>
    public class USBWatcher
    {
        const string DALI_ADAPTER_ID = "vid_16eb&pid_0510";

        internal List<string> GetDaliAdapterPaths()
        {
            if (!OperatingSystem.IsWindows())
            {
                return new List<string>();
            }
            return HidNativeMethods.FindHidDevicePaths(DALI_ADAPTER_ID);
        }
    }
}
