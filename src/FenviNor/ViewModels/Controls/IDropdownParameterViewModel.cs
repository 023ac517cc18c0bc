/*
 * A dropdown view model exposes its option list and a selected option that can be both read and
 * set.
 */
using System.Collections.Generic;
using driver_config_common.src.Driver.Features;

namespace FenviNor.ViewModels.Controls
{
	public interface IDropdownParameterViewModel
	{
		List<DropdownOption> Items { get; }
		DropdownOption SelectedItem { get; set; }
	}
}
