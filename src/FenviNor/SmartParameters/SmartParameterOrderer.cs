/*
 * Sorts smart-parameter entries so that AutoSmartDataParameter entries come first, ordered by
 * DaliBank and then DaliAddress, both looked up through the injected IDaliInfoRetriever.
 */
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.Features;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor.SmartParameters
{
    class SmartParameterOrderer
    {
        private readonly IDaliInfoRetriever retriever;

        public SmartParameterOrderer(IDaliInfoRetriever retriever)
        {
            this.retriever = retriever;
        }

        public IEnumerable<(string groupName, string name, object value, ISmartParameter smartParameter)> OrderSmartParameters(IEnumerable<(string groupName, string name, object value, ISmartParameter smartParameter)> spEntries)
        {
            // OrderByDescending on a bool puts true first. Other entries get null keys and keep
            // their input order, because LINQ ordering is stable. Among auto entries, a null bank
            // or address sorts before any number. The sort is deferred, so the retriever is
            // queried only when the result is enumerated.
            return spEntries.OrderByDescending(a => a.smartParameter is AutoSmartDataParameter)
                .ThenBy(a =>
                {
                    //Order by bank
                    var smtDataParam = a.smartParameter as AutoSmartDataParameter;

                    if (smtDataParam == null) return (long?)null;

                    return retriever.GetDaliInfo(smtDataParam.PmIds).DaliBank;
                })
                .ThenBy(a =>
                {
                    //Order by address
                    var smtDataParam = a.smartParameter as AutoSmartDataParameter;

                    if (smtDataParam == null) return (long?)null;

                    return retriever.GetDaliInfo(smtDataParam.PmIds).DaliAddress;
                });
        }
    }
}
