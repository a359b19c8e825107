/*
 * Turns the one shared luck number into seeds for separate decisions. Each decision is named by a
 * string that is hashed and mixed with the number, so equal names give equal seeds on every
 * machine holding the same number. SceneLuck adds a per-picker call count to the seed, and
 * MazeLuck builds the name from the room and the way it was entered.
 */
using System;
using System.Runtime.CompilerServices;

namespace EnemySyncRevamped.Core.Client
{
    /// <summary>
    /// The part of the scene seed that belongs to one place in a room and to how often it has been
    /// asked before.
    /// </summary>
    public sealed class SceneLuck
    {
        readonly SharedLuck _luck;
        /// <summary>
        /// A weak table, so a picker's count lives only as long as the picker object does.
        /// </summary>
        readonly ConditionalWeakTable<object, Count> _picks = new ConditionalWeakTable<object, Count>();

        sealed class Count { public int Value; }

        public SceneLuck(SharedLuck luck) { _luck = luck; }

        /// <summary>
        /// A generator built for one decision, counted per picker. Null unless random sync is
        /// switched on or when no room is given.
        /// </summary>
        public Random For(object picker, string room, string place)
        {
            if (!_luck.Active || string.IsNullOrEmpty(room)) return null;
            // Each call uses the picker's current count and then raises it: the first call gets
            // turn 0 and the second gets turn 1. Repeated picks therefore differ, yet repeat on
            // every machine that makes the same calls.
            var turn = _picks.GetOrCreateValue(picker).Value++;
            return new Random((int)_luck.Seed("room/" + room + "/" + place, turn));
        }
    }

    /// <summary>
    /// The seed a maze draws from: the room alone for a start room, otherwise the room together with
    /// the way it was reached.
    /// </summary>
    public static class MazeLuck
    {
        public static uint Seed(SharedLuck luck, string room, bool startRoom, string cameFrom, string leftBy, string enteredBy)
        {
            // Returns 0, meaning no seed, when luck is off or the room is empty; SharedLuck.Seed
            // never returns 0 otherwise.
            if (!luck.Active || string.IsNullOrEmpty(room)) return 0;
            return luck.Seed(startRoom
                ? "maze/" + room
                : "maze/" + room + "/" + cameFrom + "/" + leftBy + "/" + enteredBy);
        }
    }

    /// <summary>
    /// One number the whole room draws from, and the conversion from it to seeds and picks.
    /// Each name is folded with the number rather than sharing a counter, so no draw depends on
    /// how many draws another one took. Zero means no luck is active.
    /// </summary>
    public sealed class SharedLuck
    {
        uint _number;

        /// <summary>
        /// The number is zero after Set(0) on disconnect or when a welcome has random sync off.
        /// </summary>
        public bool Active => _number != 0;

        public void Set(uint number) { _number = number; }

        /// <summary>
        /// A seed for the generator one decision should use. Never zero.
        /// </summary>
        public uint Seed(string what, int turn = 0)
        {
            // Each input is mixed on its own before the XOR, and the result is mixed again. A
            // result of 0 becomes 1, so that 0 can keep meaning none.
            var s = Mix(Fnv1a.Hash(what) ^ Mix(_number) ^ Mix(unchecked((uint)(turn + 0x9E3779B9))));
            return s != 0 ? s : 1;
        }

        /// <summary>
        /// A whole number in <c>[min, max]</c>. Modulo bias is ignored.
        /// </summary>
        public int Pick(string what, int min, int max) => min + (int)(Seed(what) % (uint)(max - min + 1));

        static uint Mix(uint x)
        {
            // murmur3 finaliser.
            x ^= x >> 16;
            x *= 0x85ebca6b;
            x ^= x >> 13;
            x *= 0xc2b2ae35;
            return x ^ (x >> 16);
        }
    }
}
