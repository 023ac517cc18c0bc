// Stand-in for the DALI bus adapter and its control gear (a device), not the product's code.
// Adapter bus logging: [0x82, 0x02, 0x01] switches it on for a connection, which is then told of
// each frame on the bus as a packet [0x83, direction (0 sent by a host, 1 answered by the gear),
// frame bytes].
using System;
using System.Collections.Generic;

namespace DaliBusSimulator
{
    public partial class Bus
    {
        public const byte LogPacket = 0x83;
        // The frame kinds the adapter reports: a gear's answer, several answers at once
        public const byte LogAnswer = 0x64;
        public const byte LogMultipleAnswers = 0x6C;

        // Frame packets for the connections whose logging is on
        public event Action<byte[]> FrameLogged;

        public static bool IsLoggingSwitch(byte[] payload)
        {
            return payload.Length == 3 && payload[0] == 0x82 && payload[1] == 0x02;
        }

        // A host frame is reported as [request kind with bits 7 (send twice) and 0 cleared,
        // address, opcode], an answer as [0x64, 0x00, answer].
        void LogFrames(byte[] payload, List<int> answers)
        {
            var handler = FrameLogged;
            if (handler == null)
            {
                return;
            }
            var sent = new byte[] { LogPacket, 0, (byte)(payload[0] & 0x7E), payload[1], payload[2] };
            handler(sent);
            // A frame sent twice is on the bus twice.
            if ((payload[0] & 0x80) != 0)
            {
                handler(sent);
            }
            if (answers.Count == 1)
            {
                handler(new byte[] { LogPacket, 1, LogAnswer, 0x00, (byte)answers[0] });
            }
            else if (answers.Count > 1)
            {
                handler(new byte[] { LogPacket, 1, LogMultipleAnswers, 0x00, 0x00 });
            }
        }
    }
}
