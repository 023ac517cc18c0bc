namespace FenviNor.ViewModels.Controls
{
	/// <summary>
	/// A row of a two-switch current table; setting UiCurrent_mA clamps and stores the current.
	/// </summary>
	public interface IDualDipswitchCurrentTableEntry
	{
		uint Sw1 { get; }
		uint Sw2 { get; }
		long? UiCurrent_mA { get; set; }
	}
}
