/*
 * Extension methods that read each parameter control's IDataErrorInfo validation for its "Value"
 * property. One reports whether any control fails. The other lists the group name, label and
 * current value text of each failing control. Controls that don't implement IDataErrorInfo are
 * skipped by both.
 */
using driver_config_common.src.Driver;
using PELTATIA;
using FenviNor.ViewModels.Controls;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace FenviNor
{
    internal static class UIExtensions
    {
        public static bool HasValidationErrors(this IEnumerable<ParameterUIEntry> parameters)
        {

            foreach (ParameterUIEntry param in parameters)
            {
                if (param.control is IDataErrorInfo validation)
                {
                    // Any indexer result other than string.Empty, null included, counts as an
                    // error.
                    if (validation["Value"] != string.Empty)
                    {

                        // Stops at the first error found without checking the rest.
                        return true;
                    }
                }
            }

            return false;
        }


        public static List<(string, string, string)> GetValidationErrors(this IEnumerable<ParameterUIEntry> parameters)
        {
            var result = new List<(string, string, string)>();

            foreach (ParameterUIEntry param in parameters)
            {
                if (param.control is IDataErrorInfo validation)
                {
                    if (validation["Value"] != string.Empty)
                    {
                        // Controls that are neither integer nor double models report the literal
                        // "unknown" as their value.
                        string value = "unknown";
                        if (param.control is IntegerControlModel int_parameter)
                        {
                            value = int_parameter.ValueToString();
                        }
                        else if(param.control is DoubleControlModel double_parameter)
                        {
                            value = double_parameter.ValueToString();
                        }

                        // The tuple order is (group name, control label, value text), in the order
                        // the parameters are enumerated.
                        result.Add((param.group_model.Name, param.control.Label, value));
                    }
                }
            }

            return result;
        }

    }
}
