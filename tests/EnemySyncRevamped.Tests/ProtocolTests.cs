/*
 * Checks that a welcome packet written by one collection from PacketFactory reads back field for
 * field in a second collection, and that the factory refuses an id it does not map.
 */
using System;
using EnemySyncRevamped.Protocol;
using SSMP.Networking.Packet;
using SSMP.Networking.Packet.Data;
using Xunit;

namespace EnemySyncRevamped.Tests;

public class ProtocolTests
{
    [Fact]
    public void PacketSurvivesRoundTripThroughFactory()
    {
        var sent = (PacketDataCollection<WelcomePacket>)PacketFactory.CreateCollection(PacketId.Welcome);
        sent.DataInstances.Add(new WelcomePacket { PlayerId = 3, Luck = 99, Settings = new SyncSettings { CocoonHealth = 7, RandomSync = true } });
        var wire = new Packet();
        sent.WriteData(wire);

        var read = PacketFactory.CreateCollection(PacketId.Welcome);
        // Reading goes through a new Packet built from the written bytes, so only what WriteData
        // put on the wire can reach the second collection.
        read.ReadData(new Packet(wire.ToArray()));
        var welcome = (WelcomePacket)Assert.Single(((PacketDataCollection<WelcomePacket>)read).DataInstances);
        Assert.Equal((3, 99u, 7, true), (welcome.PlayerId, welcome.Luck, welcome.Settings.CocoonHealth, welcome.Settings.RandomSync));

        // Id 200 is cast, not declared, and the factory is expected to throw instead of handing
        // back a collection.
        Assert.Throws<ArgumentOutOfRangeException>(() => PacketFactory.CreateCollection((PacketId)200));
    }
}
