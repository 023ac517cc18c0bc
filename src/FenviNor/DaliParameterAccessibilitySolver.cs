/*
 * Classifies a DALI bus item's addressing. More than one entry in endPoints gives access to both
 * channels, and exactly one logical endpoint gives one-channel access. Anything else, such as zero
 * logical endpoints, is flagged as a missing address with Undefined accessibility.
 */
using Elvotra;
using driver_config_common.src.Driver;

namespace FenviNor
{
	public class DaliParameterAccessibilitySolver{

		/// <summary>
		/// Returns (missing_address, parameter_accessibility)
		/// </summary>
		/// <param name="currentDevice"></param>
		/// <returns></returns>
		public static (bool, ParameterAccessibility) GetDaliDriverAccessibility(DisplayableDaliBusItem currentDevice)
		{
			if (currentDevice.endPoints.Count > 1)
			{
				return (false, ParameterAccessibility.Both);
			}
			else if (currentDevice.LogicalEndPointCount == 1)
			{
				return (false, ParameterAccessibility.OneChannelOnly);
			}
			else
			{
				return (true, ParameterAccessibility.Undefined);
			}
		}
	}
}
