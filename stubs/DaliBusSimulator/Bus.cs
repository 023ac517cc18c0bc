// Stand-in for the DALI bus adapter and its control gear (a device), not the product's code.
// The adapter side: takes request payloads as the serial or USB adapter gets them, puts the
// frames on the simulated bus and gives back the reply payloads.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DaliBusSimulator
{
    public partial class Bus
    {
        public const byte StatusOk = 0x00;
        public const byte StatusNoResponse = 0x6B;
        public const byte StatusMultipleResponse = 0x6C;
        public const byte StatusBusy = 0x74;

        readonly object _lock = new object();
        Random _random;
        int _busyCount;

        public void Prepare()
        {
            _random = Seed.HasValue ? new Random(Seed.Value) : new Random();
            foreach (var gear in Gear)
            {
                gear.Prepare(_random);
            }
        }

        // Answers one request payload [kind, addressByte, opcodeOrData] with the reply payloads
        // the adapter sends back, in order.
        public List<byte[]> Process(byte[] payload)
        {
            lock (_lock)
            {
                var replies = new List<byte[]>();
                if (payload == null || payload.Length < 3)
                {
                    replies.Add(new byte[] { StatusNoResponse });
                    return replies;
                }
                byte kind = payload[0];
                if (kind == 0x82)
                {
                    // Adapter settings such as logging off: taken, nothing goes on the bus.
                    replies.Add(new byte[] { StatusOk });
                    return replies;
                }
                bool query = kind == 0x55 || kind == 0x5D;
                bool forward = kind == 0x51 || kind == 0xD1 || kind == 0x59 || kind == 0xD9;
                if (!query && !forward)
                {
                    replies.Add(new byte[] { StatusNoResponse });
                    return replies;
                }
                if (_busyCount < BusyReplies)
                {
                    _busyCount++;
                    replies.Add(new byte[] { StatusBusy });
                    return replies;
                }
                _busyCount = 0;

                bool bits17 = (kind & 0x08) != 0;
                bool twice = (kind & 0x80) != 0;
                var frame = new Frame(bits17, twice, payload[1], payload[2]);
                var answers = new List<int>();
                foreach (var gear in Gear)
                {
                    int answer = gear.Receive(frame);
                    if (answer != ControlGear.NoAnswer)
                    {
                        answers.Add(answer);
                    }
                }

                LogFrames(payload, answers);
                if (query)
                {
                    replies.Add(BackwardFrame(answers));
                }
                else
                {
                    replies.Add(new byte[] { StatusOk });
                    if (!bits17 && frame.Address == 0xC7)
                    {
                        // WRITE MEMORY LOCATION: the gear that wrote answers with the byte.
                        replies.Add(BackwardFrame(answers));
                    }
                }
                return replies;
            }
        }

        static byte[] BackwardFrame(List<int> answers)
        {
            if (answers.Count == 0)
            {
                return new byte[] { StatusNoResponse };
            }
            if (answers.Count > 1)
            {
                return new byte[] { StatusMultipleResponse };
            }
            return new byte[] { StatusOk, (byte)answers[0] };
        }

        // The gear with this short address (0..63), or null.
        public ControlGear GearAt(int shortAddress)
        {
            return Gear.Find(g => g.ShortAddress == shortAddress);
        }
    }
}
