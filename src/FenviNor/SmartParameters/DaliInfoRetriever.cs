/*
 * Finds the DaliBank and DaliAddress for a list of parameter map IDs, using the first ID that
 * names a parameter in the map.
 */
using driver_config_common.src.Driver.DeviceParameterMaps;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor.SmartParameters
{
    class DaliInfoRetriever : IDaliInfoRetriever
    {
        private readonly ParameterMap parameterMap;

        public DaliInfoRetriever(ParameterMap parameterMap)
        {
            this.parameterMap = parameterMap;
        }

        /// <summary>
        /// Later IDs are tried only when earlier ones match nothing. The pair found may itself hold
        /// nulls, and (null, null) comes back when no ID matches.
        /// </summary>
        public (long? DaliBank, long? DaliAddress) GetDaliInfo(IEnumerable<string> parameterMapIds)
        {
            foreach (var parameterMapId in parameterMapIds)
            {
                var pm = parameterMap.Parameters.Where(a=>a.Name == parameterMapId).FirstOrDefault();

                if (pm != null)
                    return (pm.DaliBank, pm.DaliAddress);
            }

            return (null, null);
        }
    }
}
