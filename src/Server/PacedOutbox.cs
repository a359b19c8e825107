/*
 * Wraps another server outbox so that each outgoing packet goes into a per-recipient PacedQueue,
 * which later sends it through the wrapped outbox with the same id, packet and recipient. Send
 * creates a recipient's queue the first time it is needed. Flush asks every queue to release its
 * next slice and reports whether anything is still waiting, so the caller keeps calling it until
 * it returns false. Forget and Clear throw away queued work for one player or for all of them. The
 * dictionary of queues is shared state guarded by a lock, and the queues' own work runs outside
 * that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Protocol;
using SSMP.Networking.Packet;

namespace EnemySyncRevamped.Server;

/// <summary>Per-recipient pacing of outgoing packets. Each client gets its own
/// PacedQueue, so a large burst arrives as a spread-out stream instead of one
/// lump. Nothing is skipped, only sent later.</summary>
public sealed class PacedOutbox : IServerOutbox
{
    private readonly IServerOutbox _network;
    /// <summary>
    /// Every queue created here gets this same time source.
    /// </summary>
    private readonly Func<double> _clock;
    private readonly Dictionary<ushort, PacedQueue> _queues = new Dictionary<ushort, PacedQueue>();

    public PacedOutbox(IServerOutbox network, Func<double> clock)
    {
        _network = network;
        _clock = clock;
    }

    public void Send<T>(PacketId id, T packet, ushort recipient)
        where T : IPacketData, new()
    {
        PacedQueue queue;
        lock (_queues)
        {
            if (!_queues.TryGetValue(recipient, out queue))
            {
                // The lookup and the insert sit under one lock, so two sends to the same new
                // recipient cannot create two queues.
                _queues[recipient] = queue = new PacedQueue(_clock);
            }
        }

        // Add runs outside the lock. The lambda captures id, packet and recipient, so the deferred
        // send reaches the wrapped outbox unchanged.
        queue.Add(packet, () => _network.Send(id, packet, recipient));
    }

    /// <summary>Releases each player's next slice. Returns true if anything
    /// remains unsent.</summary>
    public bool Flush()
    {
        PacedQueue[] queues;
        lock (_queues)
        {
            // A snapshot lets each queue flush without the lock held, and Send, Forget or Clear on
            // other threads cannot invalidate the enumeration.
            queues = _queues.Values.ToArray();
        }

        foreach (PacedQueue queue in queues)
        {
            queue.Flush();
        }

        // This is checked after flushing. True means some queue still holds items and Flush should
        // run again later.
        return queues.Any(q => !q.IsEmpty);
    }

    /// <summary>Player left: drop their queue.</summary>
    public void Forget(ushort player)
    {
        lock (_queues)
        {
            if (_queues.TryGetValue(player, out PacedQueue queue))
            {
                // The queue is emptied and not sent, so a departed player receives nothing more
                // from it.
                queue.Clear();
            }

            _queues.Remove(player);
        }
    }

    /// <summary>Server stop / scene boundary: whatever is still queued is old.</summary>
    public void Clear()
    {
        lock (_queues)
        {
            foreach (PacedQueue queue in _queues.Values)
            {
                queue.Clear();
            }

            _queues.Clear();
        }
    }
}
