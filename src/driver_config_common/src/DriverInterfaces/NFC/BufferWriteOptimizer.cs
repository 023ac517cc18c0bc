using System;
using System.Collections.Generic;
using System.Linq;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    /// <summary>
    /// Cuts a tag buffer into the blocks a tag is written in, keyed by block number.
    /// </summary>
    public class BufferWriteOptimizer
    {
        private readonly int blockSize;

        public BufferWriteOptimizer(int blockSize)
        {
            this.blockSize = blockSize;
        }

        /// <summary>
        /// Every block of the buffer.
        /// </summary>
        public Dictionary<uint, byte[]> CalculateBlocksToWrite(List<byte> buffer)
        {
            return CalculateBlocks(buffer, null);
        }

        /// <summary>
        /// The blocks whose bytes differ from the buffer as it was read.
        /// </summary>
        public Dictionary<uint, byte[]> CalculateBlocksToWrite(NFCBuffer buffer)
        {
            return CalculateBlocks(buffer.GetFullBuffer(), buffer.GetFullOriginalBuffer());
        }

        private Dictionary<uint, byte[]> CalculateBlocks(List<byte> buffer, List<byte> original)
        {
            var blocks = new Dictionary<uint, byte[]>();
            for (int start = 0; start < buffer.Count; start += blockSize)
            {
                byte[] block = buffer.Skip(start).Take(blockSize).ToArray();
                if (original == null || !block.SequenceEqual(original.Skip(start).Take(blockSize)))
                {
                    blocks[(uint)(start / blockSize)] = block;
                }
            }
            return blocks;
        }
    }
}
