namespace FenviNor.ViewModels.Controls
{
	/// <summary>
	/// What every parameter control shows: label, tooltip, position on the group's grid and state.
	/// </summary>
	public interface IControlModel
	{
		string Label { get; }
		string ToolTip { get; }
		int X { get; }
		int Y { get; }
		bool Visible { get; }
		bool IsEnabled { get; }
	}
}
