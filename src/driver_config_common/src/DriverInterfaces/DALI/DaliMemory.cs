using System.Collections.Generic;

namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// The memory banks read from one control gear.
    /// </summary>
    public class DaliMemory
    {
        public List<DaliMemoryBank> banks;
    }

    /// <summary>
    /// One memory bank: content[i] is location i (content[0] the last location), null where the
    /// gear gave no answer.
    /// </summary>
    public class DaliMemoryBank
    {
        public byte bank;
        public List<byte?> content;
    }
}
