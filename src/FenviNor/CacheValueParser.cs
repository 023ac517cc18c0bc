/*
 * Stores and reads per-parameter cached values in the dynamic variables, under an id made by
 * adding a fixed prefix to the parameter id.
 */
using driver_config_common.src.Driver.Config;

namespace FenviNor
{
    class CacheValueParser
    {
        private readonly IDynamicVariables variables;

        public CacheValueParser(IDynamicVariables vars)
        {
            variables = vars;
        }

        public object GetCacheValue(string param_id)
        {
            var cache_id    = GetCacheId(param_id);
            return variables.GetValueNoThrow(cache_id, true);
        }


        private static string GetCacheId(string param_id)
        {
            // Example: the id minLevel is stored as _cache_minLevel, the same key that both
            // methods use.
            return "_cache_" + param_id;
        }


        public void SetCacheValue(string param_id, long value)
        {
            var cache_id = GetCacheId(param_id);
            variables.SetValue(cache_id, value, true);
        }
        
    }
}
