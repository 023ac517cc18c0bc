/*
 * Builds the read-only header for one channel's real-time controls. The header is visible only
 * when a channel id is given, and its text joins that id with the DALI address.
 */
using System;

namespace FenviNor.ViewModels.RealTimeControls
{
    class HeaderViewModel
    {
        private readonly Nullable<uint> channel_ui_id;
        private readonly byte dali_address;

        public HeaderViewModel(Nullable<uint> channelUiId, byte daliAddress)
        {
            channel_ui_id = channelUiId;
            dali_address = daliAddress;
        }


        public bool HeaderVisible => channel_ui_id.HasValue;

        public string HeaderText
        {
            get
            {
                if (channel_ui_id.HasValue)
                {
                    return $"Channel {channel_ui_id}, DALI address {dali_address}";
                }
                else
                {
                    return string.Empty;
                }
            }
        }
    }
}
