/*
 * Holds one client FSM's handle, id, send-rate bucket and outgoing sequence counter, plus mutable
 * fields for refused events, the last entered state and seed, an armed state and random state.
 */
namespace EnemySyncRevamped.Core.Client
{
    /// <summary>One FSM on the client, with its own send-rate limit.</summary>
    public sealed class FsmSlot
    {
        public readonly IFsmHandle Handle;
        public readonly uint Id;
        /// <summary>
        /// Allows a burst of 60 sends, then 40 per second.
        /// </summary>
        public readonly TokenBucket Bucket = new TokenBucket(60f, 40f);
        public uint SeqOut;
        public bool Dirty;
        public string RefusedEvent;
        public string RefusedInState;
        public string LastEntryState;
        public uint LastEntrySeed;
        public string ArmedState;
        public uint ArmedSeed;
        public object StateRandom;
        public int RandomEntry;

        public FsmSlot(IFsmHandle handle, uint id) { Handle = handle; Id = id; }
    }
}
