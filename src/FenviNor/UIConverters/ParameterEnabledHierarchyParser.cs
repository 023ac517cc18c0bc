/*
 * Computes an enabled flag for each parameter from its chain of parents. Parameters that no
 * parameter names as a child are roots and are always enabled. From each root, the parser walks
 * the Children lists recursively. At each step it combines the parent's readonly flag, its enabled
 * state and its checked state (obtained through get_checked) with optional reversal flags.
 */
using driver_config_common.src.Driver.Features;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor.UIConverters
{
    public class ParameterEnabledHierarchyParser
    {
        public Dictionary<Parameter, bool> ParseHierarchy(IEnumerable<Parameter> parameters, Func<Parameter, bool> get_checked)
        {
            IEnumerable<Parameter> parent_parameters = GetTopLevelParameters(parameters);

            var results = new Dictionary<Parameter, bool>();

            foreach (var parent_parameter in parent_parameters)
            {
                //All top level are present
                results.Add(parent_parameter, true);

                //Handle reverse enable for each child
                if(parent_parameter.Children != null)
                    SetChildrenIsEnabled(parameters, parent_parameter, true, results, get_checked);
            }

            return results;
        }

        private static void SetChildrenIsEnabled(IEnumerable<Parameter> all_parameters, Parameter root, bool root_enabled, Dictionary<Parameter, bool> results, Func<Parameter, bool> get_checked)
        {
            // Reverse inverts only the checked state. Because ^ binds tighter than &&, the value
            // computed below is writable AND enabled AND (checked XOR Reverse). So a writable,
            // enabled, unchecked root with Reverse set passes true to its children.
            var reverse_bool_root = (root.BoolParameterSettings?.Reverse ?? false);

            //Fold this parameter's readonly state into the effective enabled state of the children
            var root_state_for_children = (!(root.Readonly ?? false)) && root_enabled && get_checked(root) ^ reverse_bool_root;

            foreach (var child_opts in root.Children)
            {
                // Children are matched by Id, so every parameter sharing that Id gets the same
                // result.
                var matching_children = all_parameters.Where(a => a.Id == child_opts.Id);

                // ReverseChildEnable flips the result for this child only, so such a child is
                // enabled exactly when its parent's state is false.
                var effective_child_enabled = root_state_for_children ^ child_opts.ReverseChildEnable;

                foreach (var child in matching_children)
                {
                    // A child that several parents list stays enabled only while each enables it.
                    results[child] = effective_child_enabled && results.GetValueOrDefault(child, true);

                    if(child.Children != null)
                        SetChildrenIsEnabled(all_parameters, child, effective_child_enabled, results, get_checked);
                }
            }
        }

        /// <summary>
        /// A parameter counts as top level when no parameter lists its Id as a child; the input
        /// order is kept.
        /// </summary>
        private IEnumerable<Parameter> GetTopLevelParameters(IEnumerable<Parameter> parameters)
        {
            List<string> are_children = new List<string>();

            foreach (var parameter in parameters)
            {
                if(parameter.Children != null)
                    are_children.AddRange(parameter.Children.Select(a => a.Id));
            }

            List<Parameter> top_level = new List<Parameter>(parameters);
            top_level.RemoveAll(a => are_children.Contains(a.Id));

            return top_level;
        }
    }
}
