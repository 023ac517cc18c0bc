using System.Collections.Generic;

namespace FenviNor.SmartParameters
{
    /// <summary>
    /// Finds where in the DALI memory banks a parameter lives.
    /// </summary>
    internal interface IDaliInfoRetriever
    {
        (long? DaliBank, long? DaliAddress) GetDaliInfo(IEnumerable<string> parameterMapIds);
    }
}
