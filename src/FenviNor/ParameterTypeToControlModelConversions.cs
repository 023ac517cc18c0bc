/*
 * Maps a parameter's type string to the kind of control model that represents it, by exact,
 * case-sensitive comparison with one fixed string per kind. The checks are independent, so an
 * unknown string matches none of them.
 */
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using FenviNor.ViewModels.Controls;

namespace FenviNor
{
    /// <summary>
    /// Helper methods to determine how to convert a string parameter type
    /// to a control model.
    /// </summary>
    public class ParameterTypeToControlModelConversions
    {
        public bool CanConvertToIntegerControlModel(string type)
        {
            return type == "integer";
        }
        public bool CanConvertToDoubleControlModel(string type)
        {
            return type == "double";
        }
        public bool CanConvertToBooleanControlModel(string type)
        {
            return type == "boolean";
        }

        public bool CanConvertToDropdownControlModel(string type)
        {
            return type == "dropdown";
        }

        /// <summary>
        /// Matches the cells that are gathered into one shared table control instead of getting a
        /// control each.
        /// </summary>
        internal bool CanConvertToTableIntegerControlViewModel(string type)
        {
            return type == "table_integer";
        }
    }
}
