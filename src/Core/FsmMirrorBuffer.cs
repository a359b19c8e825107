/*
 * Buffers remote FSM state changes per FSM id within one epoch. Offer stores each change in
 * sequence order and rejects empty names, older epochs, already applied or duplicate sequences.
 * TryDrain releases a run of consecutive sequences. It waits up to GapWait for a missing sequence,
 * and it collapses a large or old backlog into one refresh. A newer epoch wipes every entry, so
 * sequence tracking restarts. The now values given to Offer and TryDrain must come from the same
 * clock, because wait and staleness are measured against the stored times.
 */
using System;
using System.Collections.Generic;

namespace EnemySyncRevamped.Core
{
    /// <summary>Orders, catches up and recovers remote FSM state changes.</summary>
    public sealed class FsmMirrorBuffer
    {
        /// <summary>
        /// Per-FSM cap: when an insert goes past 32 entries, the lowest pending sequence is
        /// dropped.
        /// </summary>
        public const int MaxPendingPerFsm = 32;
        public const int CatchUpThreshold = 12;
        /// <summary>
        /// Seconds TryDrain holds back while a sequence is missing before it skips over the gap.
        /// </summary>
        public const double GapWait = 1.1;
        /// <summary>
        /// Age in seconds of the oldest pending entry, measured from its Offer time, after which
        /// the backlog is collapsed.
        /// </summary>
        public const double StaleAfter = 2;

        public uint Epoch { get; private set; }
        /// <summary>
        /// Scans every FSM's list on each read, so its cost grows with the number of tracked FSMs.
        /// </summary>
        public bool HasPending
        {
            get
            {
                foreach (var e in _entries.Values) if (e.Pending.Count > 0) return true;
                return false;
            }
        }
        public IEnumerable<uint> FsmIds { get { return _entries.Keys; } }

        private sealed class Entry
        {
            public uint LastAppliedSeq;
            /// <summary>
            /// -1 while no gap is being waited on; otherwise the time a gap first blocked TryDrain.
            /// </summary>
            public double GapSince = -1;
            public readonly List<(uint Seq, string Name, bool Refresh, uint Seed, double Time)> Pending
                = new List<(uint, string, bool, uint, double)>();
        }
        private readonly Dictionary<uint, Entry> _entries = new Dictionary<uint, Entry>();

        /// <summary>False when the packet should be dropped.</summary>
        public bool Offer(uint epoch, uint fsmId, uint seq, string stateName,
                          bool isRefresh, uint seed = 0, double now = 0)
        {
            if (string.IsNullOrEmpty(stateName)) return false;
            if (epoch < Epoch) return false;
            // A newer epoch clears all entries, including LastAppliedSeq, before this packet is
            // stored.
            if (epoch > Epoch) AdvanceEpoch(epoch);

            Entry e;
            if (!_entries.TryGetValue(fsmId, out e))
            {
                e = new Entry();
                _entries[fsmId] = e;
            }

            // LastAppliedSeq starts at 0 for a new entry, so a sequence of 0 is always rejected
            // and numbering must start at 1.
            if (seq <= e.LastAppliedSeq) return false;

            // Insert while keeping send order.
            var pending = e.Pending;
            // Walks back from the end. With pending 3, 5, 7 and seq 6, i stops at 2 and pending[1]
            // is 5, so 6 goes before 7.
            int i = pending.Count;
            while (i > 0 && pending[i - 1].Seq > seq) i--;
            if (i > 0 && pending[i - 1].Seq == seq) return false; // duplicate

            pending.Insert(i, (seq, stateName, isRefresh, seed, now));
            // Overflow drops index 0, the lowest sequence, not the new entry.
            if (pending.Count > MaxPendingPerFsm) pending.RemoveAt(0);
            return true;
        }

        public void AdvanceEpoch(uint epoch)
        {
            if (epoch <= Epoch) return;
            Epoch = epoch;
            _entries.Clear();
        }

        /// <summary>True when output has at least one state to apply.</summary>
        public bool TryDrain(uint fsmId, bool latestOnly, int maxCount,
                             List<MirroredState> output, double now)
        {
            Entry e;
            if (!_entries.TryGetValue(fsmId, out e)) return false;
            var pending = e.Pending;
            if (pending.Count == 0) return false;

            // Replace large or stale backlogs with one current state.
            if (latestOnly || pending.Count > CatchUpThreshold ||
                now - pending[0].Time > StaleAfter)
            {
                // Only the newest state is emitted, always flagged as a refresh. Intermediate
                // states are skipped, and LastAppliedSeq jumps to the newest sequence.
                var last = pending[pending.Count - 1];
                output.Add(new MirroredState(fsmId, last.Name, true, last.Seed));
                e.LastAppliedSeq = last.Seq;
                e.GapSince = -1;
                pending.Clear();
                return true;
            }

            // Wait briefly for a missing sequence before skipping it.
            if (pending[0].Seq > e.LastAppliedSeq + 1 && !pending[0].Refresh)
            {
                // Example: LastAppliedSeq 4, head 6, first blocked drain at t=10. Drains return
                // false until t reaches 11.1, then 6 is applied and 5 is skipped. A refresh at the
                // head bypasses the wait.
                if (e.GapSince < 0) e.GapSince = now;
                if (now - e.GapSince < GapWait) return false;   // wait
            }
            e.GapSince = -1;

            // A maxCount of zero or less still takes one entry.
            int take = Math.Min(Math.Max(1, maxCount), pending.Count);
            // Counts a consecutive run from the head. With pending 5, 6, 8 and maxCount 5, count
            // is 2: 5 and 6 are emitted, and 8 stays behind to wait for 7.
            int count = 1;
            while (count < take && pending[count].Seq == pending[count - 1].Seq + 1) count++;

            for (int i = 0; i < count; i++)
                output.Add(new MirroredState(fsmId, pending[i].Name, pending[i].Refresh,
                                             pending[i].Seed));
            e.LastAppliedSeq = pending[count - 1].Seq;
            pending.RemoveRange(0, count);
            return true;
        }

        /// <summary>Drops every target's pending mirror data.</summary>
        public void Clear()
        {
            // Keeps Epoch, so packets from older epochs are still rejected afterwards.
            _entries.Clear();
        }

        /// <summary>Clears every target and resets the epoch.</summary>
        public void Reset()
        {
            // With Epoch back at 0, a packet from any epoch is accepted.
            _entries.Clear();
            Epoch = 0;
        }
    }
}
