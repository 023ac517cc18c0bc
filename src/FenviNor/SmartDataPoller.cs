/*
 * Polls a device in a repeating cycle on a System.Timers timer. Each cycle, two seconds after the
 * previous one ends, calls the connect delegate. On success it runs the poll delegate and then
 * raises SmartDataUpdated. The timer is one-shot and is restarted only after a successful cycle,
 * so a failed connect ends polling for good. stop() blocks further cycles and calls the disconnect
 * delegate. Handlers run on a timer thread-pool thread, not the UI thread.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Timers;

namespace FenviNor
{
    delegate void SmartDataUpdatedCallback(SmartDataPoller poller);
    class SmartDataPoller : INotifyPropertyChanged
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private Func<bool> connect_;
        private Action disconnect_;
        private Action do_poll_;
        public event SmartDataUpdatedCallback? SmartDataUpdated;
        private bool shouldStop_;

        private Timer pollingTimer_;

        public SmartDataPoller(Func<bool> connect, Action disconnect, Action do_poll)
        {
            logger.Trace("SmartDataPoller: Created");
            connect_ = connect;
            disconnect_ = disconnect;
            do_poll_ = do_poll;
            pollingTimer_ = new Timer(2000);
            pollingTimer_.Elapsed += Poll;
            // One-shot mode keeps cycles from overlapping: the next interval starts only once
            // Start is called again after the poll and the event.
            pollingTimer_.AutoReset = false;
            pollingTimer_.Start();
        }

        private void Poll(object? source, ElapsedEventArgs eargs)
        {
            // The flag covers an Elapsed callback already queued when stop() ran; stopping the
            // timer alone would not cancel it.
            if (!shouldStop_)
            {
                logger.Trace("SmartDataPoller: Attempting connect");
                bool connected = connect_();
                if (connected)
                {
                    logger.Trace("SmartDataPoller: Connected, polling parser to update variables");
                    do_poll_();
                    SmartDataUpdated?.Invoke(this);
                    pollingTimer_.Start();
                } else
                {
                    // There is no restart on this branch, so no further polls happen until a new
                    // poller is created.
                    logger.Error("SmartDataPoller: Connect not succesful");
                }
            }
        }
        public void stop()
        {
            shouldStop_ = true;
            pollingTimer_.Stop();
            // disconnect_ is called whether or not a connect ever succeeded.
            disconnect_();
        }


        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
