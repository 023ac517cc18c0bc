using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using driver_config_common.src.DriverInterfaces.DALI;
using Newtonsoft.Json;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    /// <summary>
    /// An NFC reader whose field holds the files of a folder, each file one tag's memory as the
    /// memory dump writes it (a JSON list of bytes). The tags answer only while the field is on.
    /// </summary>
    public class PortNFCFile : IPortNFC
    {
        private readonly string folder;
        private readonly ElvotraTagFactory tagFactory;
        private bool open;
        private bool fieldOn;

        public PortNFCFile(string folder, ElvotraTagFactory tagFactory)
        {
            this.folder = folder;
            this.tagFactory = tagFactory;
        }

        public string GetName()
        {
            return "NFC file double";
        }

        // The adapter box shows the port by its name
        public override string ToString()
        {
            return GetName();
        }

        public void Open()
        {
            Directory.CreateDirectory(folder);
            open = true;
        }

        public void Close()
        {
            fieldOn = false;
            open = false;
        }

        public void SetRF(bool on)
        {
            fieldOn = on && open;
        }

        public List<IElvotraTag> GetElvotraTags()
        {
            if (!open)
            {
                throw new InvalidOperationException("NFC port is not open");
            }
            fieldOn = true;
            return Directory.GetFiles(folder).OrderBy(f => f)
                .Select(f => tagFactory.Create(new FileTagMemory(f, this)))
                .Where(t => t != null)
                .ToList();
        }

        private class FileTagMemory : ITagMemory
        {
            const int BLOCK_SIZE = 4;

            private readonly string path;
            private readonly PortNFCFile port;

            public FileTagMemory(string path, PortNFCFile port)
            {
                this.path = path;
                this.port = port;
            }

            public List<byte> Read()
            {
                if (!port.fieldOn)
                {
                    throw new IOException("NFC field is off");
                }
                try
                {
                    return JsonConvert.DeserializeObject<List<byte>>(File.ReadAllText(path)) ?? new List<byte>();
                }
                catch (JsonException)
                {
                    // not a tag file: no memory to show
                    return new List<byte>();
                }
            }

            public void WriteBlock(uint block, byte[] data)
            {
                List<byte> bytes = Read();
                for (int i = 0; i < data.Length; i++)
                {
                    bytes[(int)block * BLOCK_SIZE + i] = data[i];
                }
                File.WriteAllText(path, SpecialSerialization.ToFriendlyJson(bytes.ToArray()));
            }
        }
    }
}
