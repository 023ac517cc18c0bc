/*
 * Table view models for dipswitch current entries with two or three switches. Each keeps its typed
 * list and exposes it through the abstract CommonDipswitchEntries as IProgrammableDipswitchEntry,
 * so consumers can treat both layouts alike.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenviNor.ViewModels.Controls
{
	public class TripleDipSwCurrentViewModel : DipSwCurrentViewModel
	{
		public List<TripleDipswitchCurrentTableEntry> DipswitchEntries { get; }

		public override IEnumerable<IProgrammableDipswitchEntry> CommonDipswitchEntries
			=> DipswitchEntries.Cast<IProgrammableDipswitchEntry>();

		public TripleDipSwCurrentViewModel(List<TripleDipswitchCurrentTableEntry> entries)
		{
			this.DipswitchEntries = entries;
		}
	}

	public class DualDipSwCurrentViewModel : DipSwCurrentViewModel
	{
		public List<IDualDipswitchCurrentTableEntry> DipswitchEntries { get; }

		public DualDipSwCurrentViewModel(List<IDualDipswitchCurrentTableEntry> entries)
		{
			this.DipswitchEntries = entries;
		}

		public override IEnumerable<IProgrammableDipswitchEntry> CommonDipswitchEntries
			=> DipswitchEntries.Cast<IProgrammableDipswitchEntry>();
	}

	public abstract class DipSwCurrentViewModel
	{
		public abstract IEnumerable<IProgrammableDipswitchEntry> CommonDipswitchEntries { get; }
	}
}
