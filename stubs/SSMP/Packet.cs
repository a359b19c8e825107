/*
 * Stand-in for SSMP's packet layer (SSMP.Networking.Packet): the byte packet that addon data is
 * written into and read back from, the data interface the add-on's packets implement, and the
 * collection that carries one or more instances of a packet class under one id. Numbers are
 * little-endian; a string is a ushort byte count followed by its UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SSMP.Networking.Packet
{
    public interface IPacket
    {
        void Write(byte value);
        void Write(bool value);
        void Write(ushort value);
        void Write(uint value);
        void Write(int value);
        void Write(float value);
        void Write(string value);
        byte ReadByte();
        bool ReadBool();
        ushort ReadUShort();
        uint ReadUInt();
        int ReadInt();
        float ReadFloat();
        string ReadString();
    }

    public interface IPacketData
    {
        bool IsReliable { get; }
        bool DropReliableDataIfNewerExists { get; }
        void WriteData(IPacket packet);
        void ReadData(IPacket packet);
    }

    /// <summary>A packet that writes into a growing byte buffer, or reads from given bytes.</summary>
    public class Packet : IPacket
    {
        private readonly List<byte> _bytes = new List<byte>();
        private int _read;

        public Packet() { }
        public Packet(byte[] data) { _bytes.AddRange(data); }

        public byte[] ToArray() => _bytes.ToArray();

        public void Write(byte value) => _bytes.Add(value);
        public void Write(bool value) => _bytes.Add(value ? (byte)1 : (byte)0);
        public void Write(ushort value) => _bytes.AddRange(BitConverter.GetBytes(value));
        public void Write(uint value) => _bytes.AddRange(BitConverter.GetBytes(value));
        public void Write(int value) => _bytes.AddRange(BitConverter.GetBytes(value));
        public void Write(float value) => _bytes.AddRange(BitConverter.GetBytes(value));
        public void Write(string value)
        {
            byte[] text = Encoding.UTF8.GetBytes(value ?? string.Empty);
            Write((ushort)text.Length);
            _bytes.AddRange(text);
        }

        private byte[] Take(int count)
        {
            if (_read + count > _bytes.Count) throw new InvalidOperationException("Read past the end of the packet");
            byte[] taken = _bytes.GetRange(_read, count).ToArray();
            _read += count;
            return taken;
        }

        public byte ReadByte() => Take(1)[0];
        public bool ReadBool() => Take(1)[0] != 0;
        public ushort ReadUShort() => BitConverter.ToUInt16(Take(2), 0);
        public uint ReadUInt() => BitConverter.ToUInt32(Take(4), 0);
        public int ReadInt() => BitConverter.ToInt32(Take(4), 0);
        public float ReadFloat() => BitConverter.ToSingle(Take(4), 0);
        public string ReadString() => Encoding.UTF8.GetString(Take(ReadUShort()));
    }
}

namespace SSMP.Networking.Packet.Data
{
    /// <summary>Instances of one packet class sent under one id: a count, then each instance.</summary>
    public class PacketDataCollection<T> : IPacketData where T : IPacketData, new()
    {
        public List<IPacketData> DataInstances { get; } = new List<IPacketData>();

        public bool IsReliable => DataInstances.Count == 0 || DataInstances[0].IsReliable;
        public bool DropReliableDataIfNewerExists => false;

        public void WriteData(IPacket packet)
        {
            packet.Write((ushort)DataInstances.Count);
            foreach (IPacketData data in DataInstances) data.WriteData(packet);
        }

        public void ReadData(IPacket packet)
        {
            DataInstances.Clear();
            for (int count = packet.ReadUShort(); count > 0; count--)
            {
                T data = new T();
                data.ReadData(packet);
                DataInstances.Add(data);
            }
        }
    }
}
