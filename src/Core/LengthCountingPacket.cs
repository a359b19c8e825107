/*
 * A packet that keeps no bytes: it only counts how many a packet's WriteData writes, so the pacer
 * can charge each send against its byte budget. Strings count as a two-byte length and their UTF-8
 * bytes.
 */
using System;
using System.Text;
using SSMP.Networking.Packet;

namespace EnemySyncRevamped.Core
{
    public sealed class LengthCountingPacket : IPacket
    {
        public int Length { get; private set; }

        public void Reset() => Length = 0;

        public void Write(byte value) => Length += 1;
        public void Write(bool value) => Length += 1;
        public void Write(ushort value) => Length += 2;
        public void Write(uint value) => Length += 4;
        public void Write(int value) => Length += 4;
        public void Write(float value) => Length += 4;
        public void Write(string value) => Length += 2 + Encoding.UTF8.GetByteCount(value ?? string.Empty);

        public byte ReadByte() => throw new NotSupportedException();
        public bool ReadBool() => throw new NotSupportedException();
        public ushort ReadUShort() => throw new NotSupportedException();
        public uint ReadUInt() => throw new NotSupportedException();
        public int ReadInt() => throw new NotSupportedException();
        public float ReadFloat() => throw new NotSupportedException();
        public string ReadString() => throw new NotSupportedException();
    }
}
