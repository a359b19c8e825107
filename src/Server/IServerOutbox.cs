/*
 * The server's way of sending one packet to one recipient.
 */
using EnemySyncRevamped.Protocol;
using SSMP.Networking.Packet;
namespace EnemySyncRevamped.Server;
public interface IServerOutbox
{
    void Send<T>(PacketId id, T packet, ushort recipient) where T : IPacketData, new();
}
