/*
 * Extension method that maps the first two group instances to "Channel 1" and "Channel 2"; any
 * other instance falls back to its enum name.
 */
using driver_config_common.src.Driver;

namespace FenviNor {
    static class GroupInstanceToChannelStringConverter {
        public static string ToChannelString(this GroupInstance instance) {
            if (instance == GroupInstance.Instance_0)
            {
                return "Channel 1";
            }
            else if (instance == GroupInstance.Instance_1)
            {
                return "Channel 2";
            }
            return instance.ToString();
        }
    }
}
