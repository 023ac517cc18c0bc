/*
 * Event data carrying the ids of the parameters whose values were updated.
 */
using System;

namespace FenviNor.ViewModels
{
    public class ParameterGroupUpdatedArgs : EventArgs
    {
        public string[] parameter_ids_updated { get; set; }

        public ParameterGroupUpdatedArgs()
        {

        }
    }

}
