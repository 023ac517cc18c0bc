using System.Collections.Generic;
using FenviNor.ViewModels.Controls;
using PELTATIA;

namespace FenviNor.ModConfig
{
    internal interface IPatchingTargetGenerator
    {
        /// <summary>
        /// The control the change names by group name and control label.
        /// </summary>
        IControlModel GetTarget(IEnumerable<ParameterUIEntry> entries, ModConfigChange change);
    }
}
