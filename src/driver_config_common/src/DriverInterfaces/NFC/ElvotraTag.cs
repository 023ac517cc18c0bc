/*
 * Pairs a tag's memory with the identity read from it. It gives the whole memory as an NFCBuffer
 * and writes blocks back with a read-back check.
 */
using System.Collections.Generic;
using System.Linq;
using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    internal class ElvotraTag : IElvotraTag
    {
        const int BLOCK_SIZE = 4;

        private readonly ITagMemory memory;

        public ElvotraTag(ITagMemory memory, NFCIdentity identity)
        {
            this.memory = memory;
            Identity = identity;
        }

        public NFCIdentity Identity { get; }

        public NFCBuffer GetFullBuffer()
        {
            return new NFCBuffer(memory.Read());
        }

        /// <summary>
        /// Writes the blocks, then reads the tag again and compares them.
        /// </summary>
        public bool WriteFullBuffer(Dictionary<uint, byte[]> blocks)
        {
            foreach (var block in blocks)
            {
                memory.WriteBlock(block.Key, block.Value);
            }
            List<byte> read = memory.Read();
            // Keys count 4-byte blocks, so block 5 is compared with bytes 20 onward; a block past
            // the end of what was read compares as empty and fails.
            return blocks.All(b => read.Skip((int)b.Key * BLOCK_SIZE).Take(b.Value.Length).SequenceEqual(b.Value));
        }
    }
}
