/*
 * Control that hosts a dipswitch current table. Label, position and enabled state are fixed at
 * construction, while the table view model is assigned afterwards through its setter.
 */
namespace FenviNor.ViewModels.Controls
{
	public interface ITableIntegerParameterViewControlModel
	{
		/// <summary>
		/// Is the control enabled or greyed out
		/// </summary>
		bool IsEnabled { get; }
		/// <summary>
		/// Abstract table whose entries are readable through CommonDipswitchEntries.
		/// </summary>
		DipSwCurrentViewModel DipSwCurrentTableViewModel { get; }
	}

	internal class TableIntegerParameterViewControlModel : ITableIntegerParameterViewControlModel, IControlModel
	{
		public bool Visible { get; } = true;

		public TableIntegerParameterViewControlModel(string label, string tooltip, int x, int y, bool is_enabled)
		{
			this.Label = label;
			this.ToolTip = tooltip;
			this.X = x;
			this.Y = y;
			this.IsEnabled = is_enabled;
		}

		public DipSwCurrentViewModel DipSwCurrentTableViewModel { get; set; }

		public bool IsEnabled { get; }

		public string Label { get; }

		public string ToolTip { get; }	

		public int X { get; }

		public int Y { get; }
	}
}
