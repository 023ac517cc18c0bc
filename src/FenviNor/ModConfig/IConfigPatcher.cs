using System;
using System.Collections.Generic;
using PELTATIA;

namespace FenviNor.ModConfig
{
    internal interface IConfigPatcher
    {
        /// <summary>
        /// Applies the changes in order, each to a freshly built control tree; null on success.
        /// </summary>
        ProgramReturnCodes? ApplyChanges(IEnumerable<ModConfigChange> changes, Func<ParameterUIEntry[]> reCreateUITree);
    }
}
