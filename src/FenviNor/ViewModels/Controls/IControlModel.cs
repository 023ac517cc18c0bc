namespace FenviNor.ViewModels.Controls
{
	/// <summary>
	/// What every parameter control shows: label and state.
	/// </summary>
	public interface IControlModel
	{
		string Label { get; }
		bool Visible { get; }
		bool IsEnabled { get; }
	}
}
