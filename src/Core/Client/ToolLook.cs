/*
 * Packs the look of a held tool's parts into bytes and back against a shared part list. Encode and
 * TryDecode walk parts in the same order, skip parts under an inactive ancestor, and write or read
 * an Active bit followed by the fields chosen by each part's ToolPartKind flags, so both sides
 * need identical part lists. TryDecode copies into looks only when the bytes are consumed exactly.
 */
using System;
using System.Collections.Generic;

namespace EnemySyncRevamped.Core.Client
{
    // One part of a held tool: the index of its parent part (negative for none) and what about
    // it is recorded.
    public readonly struct ToolPart
    {
        public readonly int Parent;
        public readonly ToolPartKind Kind;

        public ToolPart(int parent, ToolPartKind kind)
        {
            Parent = parent;
            Kind = kind;
        }

        /// <summary>
        /// Kind holds flags; this is true when any bit of kind is set, so one part can carry
        /// several fields.
        /// </summary>
        public bool Is(ToolPartKind kind) => (Kind & kind) != 0;
    }

    // Encodes a tool's look as a bitfield written in part order, each flag before the values
    // it gates. A look longer than MaxBytes is not sent.
    public static class ToolLook
    {
        /// <summary>
        /// 255, the largest value a byte can hold.
        /// </summary>
        public const int MaxBytes = byte.MaxValue;

        public static byte[] Encode(IReadOnlyList<ToolPart> parts, ToolPartLook[] looks)
        {
            var writer = new BitWriter();

            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];

                // A part under a hidden parent is left out; the reader skips it the same way.
                if (part.Parent >= 0 && !IsShown(parts, looks, part.Parent))
                    continue;

                // The reader agrees with this only when each parent comes before its children in
                // parts, since it judges a parent from looks it has already read.
                var look = looks[i];

                // An inactive part costs one bit and nothing more.
                writer.Write(look.Active ? 1u : 0u, 1);
                if (!look.Active)
                    continue;

                if (part.Is(ToolPartKind.Picture))
                    writer.Write(look.Visible ? 1u : 0u, 1);
                if (part.Is(ToolPartKind.Particles))
                    writer.Write(look.Emitting ? 1u : 0u, 1);
                if (part.Is(ToolPartKind.Sound))
                    writer.Write(look.Sounding ? 1u : 0u, 1);
                if (part.Is(ToolPartKind.Clips))
                    writer.Write(look.Clip, 16);
                if (part.Is(ToolPartKind.Animator))
                    writer.Write((uint)look.AnimatorState, 32);
                if (part.Is(ToolPartKind.Tinted))
                {
                    // Two bits hold the tint kind; the value follows only when the kind is not
                    // None, keeping its low 24 bits.
                    writer.Write((byte)look.Tint, 2);
                    if (look.Tint != ToolTint.None)
                        writer.Write((uint)look.TintValue & 0xFFFFFF, 24);
                }
                // Example: an active part with Picture and Turns, visible and with Turn 0, writes
                // 1, 1, 0, which fills one byte with the value 3.
                if (part.Is(ToolPartKind.Turns))
                {
                    writer.Write(look.Turn != 0 ? 1u : 0u, 1);
                    if (look.Turn != 0)
                        writer.Write(look.Turn, 8);
                }
                if (part.Is(ToolPartKind.Moves))
                {
                    writer.Write(look.Moved ? 1u : 0u, 1);
                    if (look.Moved)
                    {
                        // Casting to ushort keeps the low 16 bits; the reader casts back to short,
                        // so -1 goes out as 65535 and comes back as -1.
                        writer.Write((ushort)look.X, 16);
                        writer.Write((ushort)look.Y, 16);
                        writer.Write((ushort)look.ScaleX, 16);
                        writer.Write((ushort)look.ScaleY, 16);
                    }
                }
            }

            var bytes = writer.ToArray();
            // An over-long look is replaced by an empty array.
            return bytes.Length > MaxBytes ? Array.Empty<byte>() : bytes;
        }

        public static bool TryDecode(IReadOnlyList<ToolPart> parts, byte[] bytes, ToolPartLook[] looks)
        {
            // Decoded into a fresh array first, so a failed read leaves looks as it was.
            var decoded = new ToolPartLook[parts.Count];
            var reader = new BitReader(bytes);

            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];

                if (part.Parent >= 0 && !IsShown(parts, decoded, part.Parent))
                    continue;

                ref var look = ref decoded[i];

                look.Active = reader.Read(1) != 0;
                if (!look.Active)
                    continue;

                if (part.Is(ToolPartKind.Picture))
                    look.Visible = reader.Read(1) != 0;
                if (part.Is(ToolPartKind.Particles))
                    look.Emitting = reader.Read(1) != 0;
                if (part.Is(ToolPartKind.Sound))
                    look.Sounding = reader.Read(1) != 0;
                if (part.Is(ToolPartKind.Clips))
                    look.Clip = (ushort)reader.Read(16);
                if (part.Is(ToolPartKind.Animator))
                    look.AnimatorState = (int)reader.Read(32);
                if (part.Is(ToolPartKind.Tinted))
                {
                    look.Tint = (ToolTint)(byte)reader.Read(2);
                    if (look.Tint != ToolTint.None)
                        look.TintValue = (int)reader.Read(24);
                }
                // A clear flag leaves Turn at 0, matching the writer, which sets the flag only
                // when Turn is not 0.
                if (part.Is(ToolPartKind.Turns) && reader.Read(1) != 0)
                    look.Turn = (byte)reader.Read(8);
                if (part.Is(ToolPartKind.Moves) && reader.Read(1) != 0)
                {
                    look.Moved = true;
                    look.X = (short)reader.Read(16);
                    look.Y = (short)reader.Read(16);
                    look.ScaleX = (short)reader.Read(16);
                    look.ScaleY = (short)reader.Read(16);
                }
            }

            // Rejects both short and long input: reading 3 bits from one byte passes, since (3 +
            // 7) / 8 is 1, but reading 9 bits from one byte or 3 bits from two bytes fails.
            if (!reader.FullyRead)
                return false;

            // looks must be at least parts.Count long; entries for skipped parts are reset to
            // their defaults.
            Array.Copy(decoded, looks, decoded.Length);
            return true;
        }

        // Climbs toward the root, so a hidden ancestor hides its whole subtree.
        private static bool IsShown(IReadOnlyList<ToolPart> parts, ToolPartLook[] looks, int index)
        {
            // The given index is checked first, so passing a parent checks that parent and every
            // ancestor above it.
            while (index >= 0)
            {
                if (!looks[index].Active)
                    return false;

                index = parts[index].Parent;
            }

            return true;
        }

        // Least significant bit first.
        private sealed class BitWriter
        {
            private readonly List<byte> _bytes = new();
            /// <summary>
            /// Starting at 8 makes the first written bit open a new byte.
            /// </summary>
            private int _used = 8;

            public void Write(uint value, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    if (_used == 8)
                    {
                        _bytes.Add(0);
                        _used = 0;
                    }

                    // Writing 5 over 3 bits into a fresh byte sets bits 0 and 2, giving the byte
                    // 5.
                    if (((value >> i) & 1) != 0)
                        _bytes[^1] |= (byte)(1 << _used);

                    _used++;
                }
            }

            public byte[] ToArray() => _bytes.ToArray();
        }

        // Read the same way, so trailing bits are padding - unset.
        private sealed class BitReader
        {
            private readonly byte[] _bytes;
            private int _position;

            public BitReader(byte[] bytes)
            {
                _bytes = bytes;
            }

            // Padding in the last byte does not count.
            public bool FullyRead => (_position + 7) / 8 == _bytes.Length;

            public uint Read(int count)
            {
                uint value = 0;

                for (int i = 0; i < count; i++)
                {
                    // Past the end a bit reads as 0 but the position still advances, which
                    // FullyRead then reports.
                    if ((_position / 8) < _bytes.Length && ((_bytes[_position / 8] >> (_position % 8)) & 1) != 0)
                        value |= 1u << i;

                    _position++;
                }

                return value;
            }
        }
    }
}
