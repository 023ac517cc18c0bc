/*
 * Reads real-time control settings from a DALI endpoint, or refreshes given settings, using
 * caller-supplied delegates to connect and close; a null result carries no settings.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.DriverInterfaces.DALI;
using PELTATIA;
using NLog;
using System;
using System.Windows;
using System.Windows.Controls;
using static driver_config_common.src.DriverInterfaces.DALI.IDaliEndpoint;

namespace FenviNor
{
    internal interface IDaliCurrentDriverOutputStatusProvider
    {
        public RealTimeControlSettings? GetRealtimeControlsInfo(Func<bool> connect, Action close, IDaliEndpoint ep);

        public RealTimeControlSettings? UpdateInfo(Func<bool> connect, Action close, IDaliEndpoint ep, RealTimeControlSettings settings);
    }
}
