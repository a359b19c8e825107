/*
 * Sends outgoing packets against a byte budget that refills at BytesPerSecond and is capped at
 * Burst. Add measures each packet by writing it into a length-counting packet. It then files the
 * packet as an urgent packet, a refresh, or a latest-wins state keyed by entity or tool, and sends
 * whatever is due. Urgent packets go first. Refreshes and states take turns. All queue access and
 * every send callback run under one lock, from Add or Flush.
 */
using System;
using System.Collections.Generic;
using SSMP.Networking.Packet;

namespace EnemySyncRevamped.Core
{
    /// <summary>Outgoing packets paced to one budget; most recent state wins.</summary>
    public sealed class PacedQueue
    {
        public const int Burst = 350;
        public const int BytesPerSecond = 12000;

        private sealed class Item
        {
            public int Size;
            public Action Send = delegate { };
        }

        private readonly object _lock = new object();
        private readonly Queue<Item> _urgent = new Queue<Item>();
        private readonly Queue<Item> _refreshes = new Queue<Item>();
        /// <summary>
        /// Keys in first-queued order. _states holds only the newest item for each key, so a
        /// replaced state keeps its place in line.
        /// </summary>
        private readonly Queue<ulong> _stateTurns = new Queue<ulong>();
        private readonly Dictionary<ulong, Item> _states = new Dictionary<ulong, Item>();
        /// <summary>
        /// Set after a state send, so the next pick goes to a refresh when one waits.
        /// </summary>
        private bool _refreshNext;
        private double _budget = Burst;
        /// <summary>
        /// NaN makes the first SendDue skip refilling.
        /// </summary>
        private double _lastTime = double.NaN;
        private readonly Func<double> _clock;
        private readonly LengthCountingPacket _counter = new LengthCountingPacket();

        public PacedQueue(Func<double> clock) { _clock = clock; }

        public bool IsEmpty { get { lock (_lock) { return Empty; } } }
        private bool Empty { get { return _urgent.Count == 0 && _refreshes.Count == 0 && _stateTurns.Count == 0; } }

        public void Add(IPacketData packet, Action send)
        {
            lock (_lock)
            {
                _counter.Reset();
                packet.WriteData(_counter);
                var item = new Item { Size = _counter.Length, Send = send };
                var state = packet as EnemySyncRevamped.Protocol.EntityStatePacket;
                // A tool key sets bit 32 and packs player and tool, so player 3 with tool 5 gives
                // 0x1_0003_0005.
                if (state != null) AddState(state.EntityId, item);
                else if (packet is EnemySyncRevamped.Protocol.ToolPacket tool)
                    AddState(0x0001_0000_0000UL | ((ulong)tool.PlayerId << 16) | tool.ToolId, item);
                else if (packet is EnemySyncRevamped.Protocol.FsmStatePacket fsm && fsm.IsRefresh)
                    _refreshes.Enqueue(item);
                else _urgent.Enqueue(item);
                SendDue();
            }
        }

        private void AddState(ulong key, Item item)
        {
            // Only a new key gets a turn. An update replaces the item and is sent once.
            if (!_states.ContainsKey(key)) _stateTurns.Enqueue(key);
            _states[key] = item;
        }

        /// <summary>Sends queued packets that are currently due.</summary>
        public void Flush()
        {
            lock (_lock) SendDue();
        }

        /// <summary>Drops unsent packets without changing the refill budget.</summary>
        public void Clear()
        {
            lock (_lock)
            {
                _urgent.Clear();
                _refreshes.Clear();
                _stateTurns.Clear();
                _states.Clear();
            }
        }

        private void SendDue()
        {
            double now = _clock();
            // A clock that stands still or goes backwards adds no budget.
            if (!double.IsNaN(_lastTime) && now > _lastTime)
                _budget = Math.Min(Burst, _budget + (now - _lastTime) * BytesPerSecond);
            _lastTime = now;

            while (!Empty)
            {
                Queue<Item> queue = NextQueue();
                Item item = queue?.Peek() ?? _states[_stateTurns.Peek()];
                // An item is sent even if it exceeds the budget, as long as the budget is full.
                // With 350 available and a 500-byte item, it is sent and the budget drops to -150.
                // About 42 ms of refill is needed to get back to 350.
                if (item.Size > _budget && _budget < Burst) return;
                // A null queue means a state turn, so the key leaves both the turn queue and the
                // map.
                if (queue != null) queue.Dequeue(); else _states.Remove(_stateTurns.Dequeue());
                _refreshNext = queue == null;
                _budget -= item.Size;
                item.Send();
            }
        }

        private Queue<Item> NextQueue()
        {
            if (_urgent.Count > 0) return _urgent;
            // Refreshes go when the previous send was a state or when no state is waiting.
            if (_refreshes.Count > 0 && (_refreshNext || _stateTurns.Count == 0)) return _refreshes;
            return null;
        }
    }
}
