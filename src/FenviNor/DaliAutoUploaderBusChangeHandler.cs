using PELTATIA;
using NLog;
using System.Threading;

namespace FenviNor
{
	/// <summary>
	/// Repeats automatic uploads while each call reports a bus change.
	/// </summary>
	internal class DaliAutoUploaderBusChangeHandler
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly IDaliAutomaticUploader daliAutomaticUploader;

		public DaliAutoUploaderBusChangeHandler(IDaliAutomaticUploader daliAutomaticUploader)
		{
			this.daliAutomaticUploader = daliAutomaticUploader;
		}

		/// <summary>
		/// Handle successive calls to DaliAutomaticUploader.
		/// After uploading to a device in the dali scan, the driver might reboot, which means the bus has to be re-scanned to get updated LogicalUID data.
		/// Therefore DaliAutomaticUploader might upload to the same driver twice in a row if changing driver config energizes the previously un-energized driver, and it can cause duplicate calls to DaliBusChange.
		/// If the bus was updated, wait for the driver to reboot then call into DaliAutomaticUploader again.
		/// </summary>
		/// <returns></returns>
		public ProgramReturnCodes AutoUploadHandleBusUpdates()
		{
			var retval = daliAutomaticUploader.AutoUpload();

			bool bus_updated = retval.Item1;
			// A null num_tries makes the comparison false, so no retry is made.
			uint? num_tries = retval.Item2;
			ProgramReturnCodes exitcode = retval.Item3;

			if (bus_updated)
			{
				logger.Debug("Bus updated, waiting for driver reboot");
				// Gives the driver one second to reboot before the bus is scanned again.
				Thread.Sleep(1000);

				int n = 0;

				// At most num_tries extra calls; if the bus still changes on the last one, that
				// call's exit code is returned.
				while (n < num_tries)
				{
					(bus_updated, _, exitcode) = daliAutomaticUploader.AutoUpload();

					if (!bus_updated)
					{
						logger.Debug("AutoUpload succesfully completed with result {}", exitcode);

						return exitcode;
					}
					else
					{
						logger.Debug("Bus updated, waiting for driver reboot");
						Thread.Sleep(1000);

						n++;
					}

				}
			}

			logger.Debug("Bus not updated, finished with result {}", exitcode);
			return exitcode;
		}
	}
}
