/*
 * Three exception types that ConfigPatcher maps to distinct return codes. PatchingException can
 * flag missing mode data, and FeatureGroupConfigurationException keeps a user-facing message
 * separate from the logged one.
 */
using System;

namespace FenviNor.ModConfig
{
    internal class PatchingException : Exception
    {
        public PatchingException(string m, bool mode_data_missing = false) : base(m)
        {
            this.ModeInformationMissing = mode_data_missing;
        }
        public bool ModeInformationMissing { get; }
    }

    internal class MissingPatchingInfoException : Exception
    {
        public MissingPatchingInfoException(string m) : base(m) { }
    }

    internal class FeatureGroupConfigurationException : Exception
    {
        public FeatureGroupConfigurationException(string m, string user_message) : base(m)
        {
            this.UserMessage = user_message;
        }

        public string UserMessage { get; }
    }
}
