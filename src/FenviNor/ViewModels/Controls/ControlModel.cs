/*
 * Immutable label, tooltip and position shared by control view models, which forward these
 * properties to it.
 */
using NLog;

namespace FenviNor.ViewModels.Controls
{
	public class ControlModel
	{
		public ControlModel(string label, string tooltip, int x, int y)
		{
			this.Label = label;
			this.ToolTip = tooltip;
			this.X = x;
			this.Y = y;
		}

		protected static Logger logger = LogManager.GetCurrentClassLogger();

		public string Label { get; }
		public string ToolTip { get; }
		public int X { get; }
		public int Y { get; }
	}
}
