// Stand-in for the DALI bus adapter and its control gear (a device), not the product's code.
// Offers the simulated bus to SolnoTia as one of its adapters, in process: what Send puts on the
// bus comes back through Recv, one reply per call, as the serial adapter would read it.
using System;
using System.Collections.Generic;

namespace DaliBusSimulator
{
    public class SolnoTiaAdapter : SolnoTia.DaliLibrary.Adapter
    {
        readonly Bus _bus;
        readonly string _name;
        readonly Queue<byte[]> _replies = new Queue<byte[]>();
        bool _open;

        public SolnoTiaAdapter(Bus bus, string name = "SIM")
        {
            _bus = bus;
            _name = name;
        }

        public void Send(byte[] bytes)
        {
            if (!_open)
            {
                throw new InvalidOperationException("The port is not open.");
            }
            // The wire carries at most 255 payload bytes after the length byte.
            if (bytes.Length > 255)
            {
                throw new ArgumentException("Payload longer than 255 bytes.");
            }
            foreach (var reply in _bus.Process(bytes))
            {
                _replies.Enqueue(reply);
            }
        }

        public byte[] Recv()
        {
            if (!_open)
            {
                throw new InvalidOperationException("The port is not open.");
            }
            if (_replies.Count == 0)
            {
                // What the serial port does when no reply comes within its read timeout.
                throw new TimeoutException("No reply from the adapter.");
            }
            var reply = _replies.Dequeue();
            // A reply of length 0 reads as null, as AdapterSerial returns it.
            return reply.Length == 0 ? null : reply;
        }

        public string[] ListAvailablePorts()
        {
            return new string[] { _name };
        }

        public bool Open(string port)
        {
            if (port == null || !port.Equals(_name))
            {
                return false;
            }
            _replies.Clear();
            // Switch logging off, as AdapterSerial does on open.
            foreach (var reply in _bus.Process(new byte[] { 0x82, 0x02, 0x00 }))
            {
                _replies.Enqueue(reply);
            }
            _replies.Clear();
            _open = true;
            return true;
        }

        public void Close()
        {
            _open = false;
            _replies.Clear();
        }

        public void Finish()
        {
            Close();
        }
    }
}
