/*
 * Binds a port picker and a DALI activity log for a window. Choosing an index in compatiblePorts
 * stops any running PortPoller and starts a new one on that port. The poller's activity callback
 * passes each event to LoggerDecoder, which was given the same DaliActionLog collection and
 * dispatcher. Status lines about opening ports go into that log too, and the two commands save or
 * empty it.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using driver_config_common;
using driver_config_common.src.Ports;
using driver_config_common.Ports;
using driver_config_common.src.MVVM;
using driver_config_common.src.DriverInterfaces.DALI;
using FenviNor;

namespace Elvotra
{
    class LoggerDecoderViewModel
    {
        private LoggerDecoder loggerDecoder;
        private IDispatcher dispatcher;
        public ObservableCollection<StatusInfo> DaliActionLog { get; set; }


        private PortPoller poller;

        // Available ports
        public ObservableCollection<ICompatiblePort> compatiblePorts { get; }
        /// <summary>
        /// Minus one means no port is open; the getter reports this value, not the last index that
        /// was asked for.
        /// </summary>
        private int indexInUse = -1;
        public int selectedCompatiblePort
        {
            get
            {
                return indexInUse;
            }
            set
            {
                // The old poller is stopped before any check, so even a failed or negative
                // selection leaves no port being polled.
                poller?.Stop();
                if (value < 0) {
                    indexInUse = -1;
                    return;
                }

                // An index past the end of compatiblePorts throws from the collection indexer
                // before any log entry is made.
                if (!(compatiblePorts[value] is ICompatibleDaliPort port)) {
                    indexInUse = -1;
                    DaliActionLog.Add(new StatusInfo("Attempted to open incompatible port " + compatiblePorts[value].GetName(), "Red"));
                    return;
                }

                try {
                    poller = new PortPoller(port, new DaliActivityCallback(HandleDaliActivity));
                }
                catch (TimeoutException) {
                    indexInUse = -1;
                    DaliActionLog.Add(new StatusInfo("Got timeout opening port " + port.GetName(), "Red"));
                    return;
                }

                DaliActionLog.Add(new StatusInfo("Succesfully opened port " + port.GetName(), "Green"));
                indexInUse = value;
            }
        }

        public LoggerDecoderViewModel(IDispatcher disp, ObservableCollection<ICompatiblePort> ports)
        {
            DaliActionLog = new ObservableCollection<StatusInfo>();
            loggerDecoder = new LoggerDecoder(disp, DaliActionLog);
            dispatcher = disp;
            compatiblePorts = ports;
        }

        private void ClearLog()
        {
            DaliActionLog.Clear();
        }

        public void HandleDaliActivity(DaliActivityCallbackArgs args)
        {
            loggerDecoder.Log(args);
        }

        public ICommand SaveToFileCommand => new CommandRunnerForUI(dispatcher, () => Filer.Save(DaliActionLog));
        public ICommand ClearLogCommand => new CommandRunnerForUI(dispatcher, ClearLog);
    }
}
