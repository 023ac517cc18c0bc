/*
 * One requested change: the group name and control label that locate the target control, plus the
 * action to apply to it. All three keys are required in the JSON.
 */
using Newtonsoft.Json;

namespace FenviNor.ModConfig
{
    class ModConfigChange
    {
        [JsonProperty("group", Required = Required.Always)]
        public string PathGroup { get; set; } = string.Empty;

        [JsonProperty("control", Required = Required.Always)]
        public string PathControl { get; set; } = string.Empty;

        [JsonProperty("action", Required = Required.Always)]
        public ModConfigAction Action { get; set; } = new();
    }
}
