/*
 * Looks up per-parameter override and default values by Id in a parameter list. When several
 * parameters share an Id, the first one that has the value wins.
 */
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor
{
    public class CommonParameterInfoParser
    {
        private readonly IEnumerable<Parameter> parameters_;
        private readonly IInstanceConfig config;

        public CommonParameterInfoParser(IEnumerable<Parameter> parameters, IInstanceConfig config)
        {
            parameters_ = parameters;
            this.config = config;
        }

        public long? GetOverrideValue(string Id)
        {
            var paramById = parameters_.Where(a => a.Id == Id);

            if (paramById.Count() == 0) {
                // No parameters with given Id found
                return null;
            }

            var paramHavingOverrideValue = paramById.Where(a => a.OverrideValue.HasValue);
            if (paramHavingOverrideValue.Count() < 1) {
                return null;
            }

            return paramHavingOverrideValue.First().OverrideValue;
        }

        public long? GetDefaultValue(string Id)
        {
            var paramById = parameters_.Where(a => a.Id == Id);
            if (paramById.Count() == 0) {
                // No parameters with given Id found
                return null;
            }

            var paramHavingDefaultValue = paramById.Where(a => a.DefaultValue != null);
            if (paramHavingDefaultValue.Count() < 1) {
                return null;
            }

            var default_val = paramHavingDefaultValue.First().DefaultValue;
            // A default is a string. If it names a key in the instance configuration, that key's
            // value is used; otherwise the string itself is parsed. Example: a default of maxLevel
            // with maxLevel set to 254 gives 254, and a default of 100 gives 100.
            if (((Dictionary<string, object>)config.AsDictionary).TryGetValue(default_val, out var val)) {
                return Convert.ToInt64(val);
            }

            // A string that is neither a config key nor a number makes Convert.ToInt64 throw.
            return Convert.ToInt64(default_val);
        }
    }
}
