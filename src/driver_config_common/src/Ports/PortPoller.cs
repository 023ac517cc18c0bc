using System;
using System.IO;
using System.Linq;
using System.Threading;
using driver_config_common.Ports;
using driver_config_common.src.DriverInterfaces.DALI;
using NLog;

namespace driver_config_common.src.Ports
{
    /// <summary>
    /// The DALI logger's source: opens a port, switches the adapter's bus logging on and hands
    /// each frame it reports to the callback, on a thread of its own, until stopped.
    /// </summary>
    public class PortPoller
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        const int IDLE_MS = 10;

        private readonly ICompatibleDaliPort port;
        private readonly IDaliActivityPort activityPort;
        private readonly DaliActivityCallback callback;
        private readonly Thread thread;
        private volatile bool stopped;

        /// <summary>
        /// Throws TimeoutException when the adapter does not answer, NotSupportedException for an
        /// adapter without bus logging.
        /// </summary>
        public PortPoller(ICompatibleDaliPort port, DaliActivityCallback callback)
        {
            this.port = port;
            this.callback = callback;
            activityPort = port as IDaliActivityPort ?? throw new NotSupportedException(port.GetName() + " does not report bus activity");
            if (!port.Open())
            {
                throw new TimeoutException("No answer from " + port.GetName());
            }
            activityPort.SetLogging(true);
            thread = new Thread(Poll) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Ends the polling, switches logging off and closes the port.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            thread.Join();
            try
            {
                activityPort.SetLogging(false);
            }
            catch (Exception e) when (e is TimeoutException || e is IOException || e is InvalidOperationException)
            {
                logger.Warn(e, "Switching bus logging off failed");
            }
            port.Close();
        }

        private void Poll()
        {
            while (!stopped)
            {
                byte[] packet;
                try
                {
                    packet = activityPort.RecvActivity();
                }
                catch (Exception e)
                {
                    // The port went away (closed, unplugged): the log ends here
                    logger.Error(e, "Reading bus activity from " + port.GetName() + " failed");
                    return;
                }
                if (packet == null || packet.Length < 3)
                {
                    Thread.Sleep(IDLE_MS);
                    continue;
                }
                callback(new DaliActivityCallbackArgs
                {
                    direction = (DaliActivityCallbackArgs.Direction)packet[1],
                    data = packet.Skip(2).ToArray(),
                });
            }
        }
    }
}
