using System.Collections.Generic;
using System.Linq;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using driver_config_common.src.DriverInterfaces.NFC;

namespace driver_config_common.src.Driver.IO
{
    /// <summary>
    /// What a script needs besides its variables: the logical control gear its hardware steps go
    /// to and the parameter map of that gear, whose entries scripts name as "Name.DaliBank" and
    /// "Name.DaliAddress".
    /// </summary>
    public class DaliParameterOperator
    {
        private readonly Dictionary<string, ParameterMapEntry> entries;

        public DaliParameterOperator(IDaliEndpoint endpoint, ParameterMap map, NFCBuffer nfcBuffer = null)
        {
            Endpoint = endpoint;
            NfcBuffer = nfcBuffer;
            entries = new Dictionary<string, ParameterMapEntry>();
            foreach (ParameterMapEntry entry in map?.Parameters ?? new List<ParameterMapEntry>())
            {
                entries[entry.Name] = entry;
            }
        }

        public IDaliEndpoint Endpoint { get; }
        // the tag memory the NFC scripts act on; null on DALI
        public NFCBuffer NfcBuffer { get; }

        /// <summary>
        /// Resolves "Name.DaliBank" or "Name.DaliAddress" of a map entry.
        /// </summary>
        public bool TryGetMapValue(string text, out long value)
        {
            value = 0;
            int dot = text.LastIndexOf('.');
            if (dot <= 0 || !entries.TryGetValue(text.Substring(0, dot), out ParameterMapEntry entry))
            {
                return false;
            }
            string field = text.Substring(dot + 1);
            long? found = null;
            if (field == "DaliBank")
            {
                found = entry.DaliBank;
            }
            else if (field == "DaliAddress")
            {
                found = entry.DaliAddress;
            }
            if (found == null)
            {
                return false;
            }
            value = found.Value;
            return true;
        }
    }

    public static class InstanceMappedParameterOperatorCreator
    {
        /// <summary>
        /// The operator for instance: its logical control gear's endpoint, or the device's tag,
        /// and the part of map that belongs to it. Throws KeyNotFoundException when the instance
        /// has neither. The callers pass false for logSteps.
        /// </summary>
        public static (DaliParameterOperator, IDaliEndpoint) Create(HardwareInterfaces interfaces, ParameterMap map, bool logSteps, GroupInstance instance)
        {
            if (interfaces.NfcTag != null)
            {
                ParameterMap tagMap = new ParameterMapFilter().GetMapForGroupInstance(instance, map ?? new ParameterMap());
                return (new DaliParameterOperator(null, tagMap, interfaces.NfcBuffer), null);
            }
            IDaliEndpoint endpoint = FindEndpoint(interfaces, instance);
            if (endpoint == null)
            {
                throw new KeyNotFoundException("No DALI endpoint for instance " + instance);
            }
            ParameterMap instanceMap = new ParameterMapFilter().GetMapForGroupInstance(instance, map ?? new ParameterMap());
            return (new DaliParameterOperator(endpoint, instanceMap), endpoint);
        }

        /// <summary>
        /// A channel instance uses the endpoint stored under its name; a device-wide instance uses
        /// the endpoint of the first logical control gear (Channel1, or else the first one there
        /// is). Null when there is none.
        /// </summary>
        public static IDaliEndpoint FindEndpoint(HardwareInterfaces interfaces, GroupInstance instance)
        {
            Dictionary<string, IDaliEndpoint> endpoints = interfaces.DaliEndpoints;
            if (endpoints == null || endpoints.Count == 0)
            {
                return null;
            }
            if (endpoints.TryGetValue(instance.ToString(), out IDaliEndpoint own))
            {
                return own;
            }
            if (IsChannel(instance))
            {
                return null;
            }
            if (endpoints.TryGetValue(GroupInstance.Channel1.ToString(), out IDaliEndpoint first))
            {
                return first;
            }
            return endpoints.Values.First();
        }

        /// <summary>
        /// Whether the hardware reaches instance: through the device's tag, or a DALI endpoint.
        /// </summary>
        public static bool Reaches(HardwareInterfaces interfaces, GroupInstance instance)
        {
            return interfaces.NfcTag != null || FindEndpoint(interfaces, instance) != null;
        }

        public static bool IsChannel(GroupInstance instance)
        {
            return instance == GroupInstance.Channel1 || instance == GroupInstance.Channel2;
        }
    }
}
