/*
 * Holds the SSMP sender and a connection test, both set by Init, and routes every outgoing packet
 * through a PacedQueue timed by a stopwatch that starts when the class loads. Send only enqueues a
 * closure. Flush runs the queue while connected and empties it when offline.
 */
using System;
using System.Diagnostics;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Protocol;
using SSMP.Api.Client.Networking;

namespace EnemySyncRevamped.Client
{
    /// <summary>
    /// Sending, paced through a queue that is flushed while connected and cleared otherwise.
    /// </summary>
    internal static class Net
    {
        private static IClientAddonNetworkSender<PacketId> _sender;
        private static Func<bool> _isConnected;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly PacedQueue Queue = new PacedQueue(() => Clock.Elapsed.TotalSeconds);

        public static void Init(IClientAddonNetworkSender<PacketId> sender, Func<bool> isConnected)
        {
            _sender = sender;
            _isConnected = isConnected;
        }

        public static bool IsConnected => _isConnected != null && _isConnected();

        public static void Send<T>(PacketId id, T packet) where T : SSMP.Networking.Packet.IPacketData, new()
        {
            // Packets are dropped, not queued, before Init or while disconnected.
            if (_sender == null || !IsConnected) return;

            Queue.Add(packet, () => SendNow(id, packet));
        }

        public static void Flush()
        {
            if (IsConnected) Queue.Flush();
            else Queue.Clear();
        }

        private static void SendNow<T>(PacketId id, T packet) where T : SSMP.Networking.Packet.IPacketData, new()
        {
            // An exception is logged once per packet id and then swallowed, so it never escapes
            // into the queue's flush.
            try
            {
                _sender.SendCollectionData(id, packet);
            }
            catch (Exception e)
            {
                Log.WarnOnce("send-" + id, "Could not send " + id + ": " + e.Message);
            }
        }
    }
}
