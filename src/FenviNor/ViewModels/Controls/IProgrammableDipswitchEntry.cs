using System.Collections.Generic;

namespace FenviNor.ViewModels.Controls
{
	/// <summary>
	/// One row of a dip-switch current table: the switch positions and the current they select.
	/// </summary>
	public interface IProgrammableDipswitchEntry
	{
		IEnumerable<uint> DipswitchPositions { get; }
		long Current_mA { get; }
	}
}
