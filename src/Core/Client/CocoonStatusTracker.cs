/*
 * Tracks other players' cocoon status from incoming packets. A per-player last sequence drops
 * older packets. Only non-standing players are stored, so a missing entry means standing. Apply
 * reports what changed: stood up, newly downed, struck or merely updated, so callers can react to
 * each.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Protocol;

namespace EnemySyncRevamped.Core.Client
{
    public sealed class CocoonStatusTracker
    {
        public enum Change { Ignored, StoodUp, Downed, Struck, Updated }

        private readonly Dictionary<ushort, (CocoonStatus Status, ushort Hp, ushort Max)> _states
            = new Dictionary<ushort, (CocoonStatus, ushort, ushort)>();
        private readonly Dictionary<ushort, uint> _lastSeq = new Dictionary<ushort, uint>();

        public Change Apply(CocoonStatePacket packet, ushort localId)
        {
            ushort id = packet.PlayerId;
            // Packets about the local player, or with the id 65535, are ignored.
            if (id == localId || id == ushort.MaxValue) return Change.Ignored;

            uint seen;
            // Only strictly older packets are dropped. An equal sequence is applied again. When
            // sequences restart, call ForgetSequences, or new packets stay ignored.
            if (_lastSeq.TryGetValue(id, out seen) && packet.Seq < seen) return Change.Ignored;
            _lastSeq[id] = packet.Seq;

            (CocoonStatus Status, ushort Hp, ushort Max) previous;
            bool had = _states.TryGetValue(id, out previous);

            if (packet.Status == CocoonStatus.Standing)
            {
                _states.Remove(id);
                // StoodUp for any stored entry, including a dead one. A player with no entry gives
                // Updated.
                return had ? Change.StoodUp : Change.Updated;
            }

            _states[id] = (packet.Status, packet.Hp, packet.MaxHp);

            // Dead and other non-cocooned statuses are stored but reported only as Updated.
            if (packet.Status != CocoonStatus.Cocooned) return Change.Updated;
            if (!had || previous.Status != CocoonStatus.Cocooned) return Change.Downed;
            // Struck needs an HP drop, such as 5 to 3. Equal or higher HP is Updated.
            return packet.Hp < previous.Hp ? Change.Struck : Change.Updated;
        }

        public CocoonStatus GetStatus(ushort id)
        {
            // Unknown players read as Standing.
            return _states.TryGetValue(id, out var state) ? state.Status : CocoonStatus.Standing;
        }

        /// <summary>True only for a cocooned player.</summary>
        public bool TryGetCocoon(ushort id, out ushort hp, out ushort maxHp)
        {
            hp = maxHp = 0;
            if (!_states.TryGetValue(id, out var state) || state.Status != CocoonStatus.Cocooned)
                return false;
            hp = state.Hp;
            maxHp = state.Max;
            return true;
        }

        /// <summary>Ids of players currently cocooned.</summary>
        public IEnumerable<ushort> CocoonedPlayers
        {
            get
            {
                foreach (var kv in _states)
                    if (kv.Value.Status == CocoonStatus.Cocooned) yield return kv.Key;
            }
        }

        public int CocoonedCount
        {
            get
            {
                int count = 0;
                foreach (var state in _states.Values)
                    if (state.Status == CocoonStatus.Cocooned) count++;
                return count;
            }
        }

        /// <summary>
        /// Keeps the player's last sequence, so older packets stay ignored.
        /// </summary>
        public void Forget(ushort id) { _states.Remove(id); }
        public void ClearStates() { _states.Clear(); }

        /// <summary>Drops ordering state when sequence numbers restart.</summary>
        public void ForgetSequences() { _lastSeq.Clear(); }
    }
}
