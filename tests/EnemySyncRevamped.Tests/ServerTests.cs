/*
 * Drives EnemySyncServer through its Handle methods with a hand-moved clock and a table of player
 * positions, then checks what each player would receive once the pacer flushes into a recording
 * outbox. The tests cover ownership moving by claim, release, hand-over and scene change, reset,
 * relay of entity state within a scene, and cocoon strikes. xUnit builds a new instance for each
 * test, so each test starts with an empty server and an empty wire.
 */
using System.Collections.Generic;
using System.Linq;
using EnemySyncRevamped.Protocol;
using EnemySyncRevamped.Server;
using SSMP.Networking.Packet;
using Xunit;

namespace EnemySyncRevamped.Tests;

/// <summary>EnemySyncServer behind a PacedOutbox, as ServerAddon joins them, over an outbox that
/// records what would go on the wire.</summary>
public class ServerTests
{
    private sealed class RecordingOutbox : IServerOutbox
    {
        /// <summary>
        /// Packets accumulate for the whole test and are never cleared, so Received filters them by
        /// recipient and id each time.
        /// </summary>
        public readonly List<(PacketId Id, IPacketData Packet, ushort To)> Sent = new();
        public void Send<T>(PacketId id, T packet, ushort recipient) where T : IPacketData, new() => Sent.Add((id, packet, recipient));
    }

    private readonly RecordingOutbox _wire = new();
    private readonly PacedOutbox _outbox;
    private readonly EnemySyncServer _server;
    /// <summary>
    /// Players left out of this table make the position lookup return null.
    /// </summary>
    private readonly Dictionary<ushort, (float X, float Y)> _positions = new();
    /// <summary>
    /// The outbox and the server share this clock; it moves only when Received adds one to it.
    /// </summary>
    private double _now = 1;

    public ServerTests()
    {
        _outbox = new PacedOutbox(_wire, () => _now);
        // Every test runs with a default SyncSettings.
        _server = new EnemySyncServer(_outbox, () => _now,
            id => _positions.TryGetValue(id, out var p) ? p : null, () => new SyncSettings());
    }

    /// <summary>
    /// Hello comes before the scene enter, which is the order every test here uses.
    /// </summary>
    private void Enter(ushort player, string scene)
    {
        _server.HandleHello(player, new HelloPacket());
        _server.HandleSceneEnter(player, new SceneEnterPacket { Scene = scene });
    }

    private List<T> Received<T>(ushort player, PacketId id)
    {
        // Moving the clock before Flush lets the pacer release packets it was holding; each call
        // moves it again.
        _now += 1;
        _outbox.Flush();
        return _wire.Sent.Where(s => s.To == player && s.Id == id).Select(s => s.Packet).OfType<T>().ToList();
    }

    [Fact]
    public void PlayerEnteringSceneIsToldWhoOwnsItsEnemies()
    {
        Enter(1, "Bone_01");
        _server.HandleClaim(1, new ClaimPacket { GroupId = 7 });
        Enter(2, "Bone_01");

        // Player 2 arrived after player 1's claim, so player 2 should be sent the existing owner
        // on entry.
        var owner = Assert.Single(Received<EntityOwnerPacket>(2, PacketId.EntityOwner));
        Assert.Equal((7u, (ushort)1), (owner.GroupId, owner.OwnerId));
    }

    [Fact]
    public void ResetForgetsTheOwnersOfTheLastSession()
    {
        Enter(1, "Bone_01");
        _server.HandleClaim(1, new ClaimPacket { GroupId = 7 });
        _server.Reset();
        Enter(2, "Bone_01");

        // With the owner table cleared by Reset, the same entry sends no owner packet.
        Assert.Empty(Received<EntityOwnerPacket>(2, PacketId.EntityOwner));
    }

    [Fact]
    public void ClaimAndReleaseMoveOwnership()
    {
        Enter(1, "Bone_01");
        Enter(2, "Bone_01");
        _server.HandleClaim(1, new ClaimPacket { GroupId = 7 });
        Assert.Equal(1, _server.GetOwner("Bone_01", 7));

        // Player 2 cannot take an enemy from an owner that is active and near.
        _server.HandleEntityState(1, new EntityStatePacket { EntityId = 7, GroupId = 7, Epoch = 1 });
        // The entity state from player 1 just before this claim is what keeps player 1 counted as
        // active.
        _server.HandleClaim(2, new ClaimPacket { GroupId = 7 });
        Assert.Equal(1, _server.GetOwner("Bone_01", 7));

        // A release for a stale epoch is ignored; the current one frees the group for player 2.
        _server.HandleRelease(1, new ReleasePacket { GroupId = 7, Epoch = 0 });
        Assert.Equal(1, _server.GetOwner("Bone_01", 7));
        _server.HandleRelease(1, new ReleasePacket { GroupId = 7, Epoch = 1 });
        Assert.Equal(EnemySyncServer.NoOwner, _server.GetOwner("Bone_01", 7));
        _server.HandleClaim(2, new ClaimPacket { GroupId = 7 });
        Assert.Equal(2, _server.GetOwner("Bone_01", 7));
        // The release that matched epoch 1 shows the first claim's epoch was 1; the release and
        // player 2's claim are expected to bring it to 3.
        Assert.Contains(Received<EntityOwnerPacket>(1, PacketId.EntityOwner), p => p.OwnerId == 2 && p.Epoch == 3);
    }

    [Fact]
    public void HandOverGoesToNearestStandingMemberAndLeavingRehomes()
    {
        // Player 3 at distance 2 is nearer than player 2 at distance 5, but player 3 is cocooned,
        // so the hand-over should skip player 3 and pick player 2.
        _positions[1] = (0, 0);
        _positions[2] = (5, 0);
        _positions[3] = (2, 0);
        Enter(1, "Bone_01");
        Enter(2, "Bone_01");
        Enter(3, "Bone_01");
        _server.HandleCocoonState(3, new CocoonStatePacket { PlayerId = 3, Status = CocoonStatus.Cocooned, Seq = 1 });
        _server.HandleClaim(1, new ClaimPacket { GroupId = 7 });
        _server.HandleRelease(1, new ReleasePacket { GroupId = 7, Epoch = 1, HandOver = true });
        Assert.Equal(2, _server.GetOwner("Bone_01", 7));

        // Leaving the scene counts as giving up the group, which goes to player 1, the only other
        // member not cocooned.
        _server.HandleSceneEnter(2, new SceneEnterPacket { Scene = "Bone_02" });
        Assert.Equal(1, _server.GetOwner("Bone_01", 7));
    }

    [Fact]
    public void EntityStateFromOwnerReachesOthersInSceneOnly()
    {
        Enter(1, "Bone_01");
        Enter(2, "Bone_01");
        Enter(3, "Bone_02");
        _server.HandleClaim(1, new ClaimPacket { GroupId = 7 });
        _server.HandleEntityState(1, new EntityStatePacket { EntityId = 7, GroupId = 7, Epoch = 1, X = 4 });
        // A player who does not own the group is not relayed.
        _server.HandleEntityState(2, new EntityStatePacket { EntityId = 7, GroupId = 7, Epoch = 1, X = 9 });

        // Only player 1's state, with X = 4, is relayed; the sender gets no echo, and player 3 in
        // Bone_02 gets nothing.
        Assert.Equal(4, Assert.Single(Received<EntityStatePacket>(2, PacketId.EntityState)).X);
        Assert.Empty(Received<EntityStatePacket>(1, PacketId.EntityState));
        Assert.Empty(Received<EntityStatePacket>(3, PacketId.EntityState));
    }

    [Fact]
    public void StrikeReachesATeammateOnlyWhileCocoonedInTheSameRoom()
    {
        Enter(1, "Bone_01");
        Enter(2, "Bone_01");
        Enter(3, "Bone_02");
        var strike = new CocoonHitPacket { TargetPlayerId = 2, Damage = 5 };
        // Player 2 is not yet cocooned, so this strike is dropped.
        _server.HandleCocoonHit(1, strike);
        Assert.Empty(Received<CocoonHitPacket>(2, PacketId.CocoonHit));

        _server.HandleCocoonState(2, new CocoonStatePacket { Status = CocoonStatus.Cocooned, Seq = 1 });
        // Player 3 is in Bone_02, so only player 1's strike should arrive.
        _server.HandleCocoonHit(3, strike);
        _server.HandleCocoonHit(1, strike);
        var hit = Assert.Single(Received<CocoonHitPacket>(2, PacketId.CocoonHit));
        Assert.Equal((1, 5), (hit.AttackerId, hit.Damage));
        // The cocoon state sent at the top of the test set no PlayerId, yet the relayed copy is
        // expected to carry 2, the sender.
        Assert.Contains(Received<CocoonStatePacket>(1, PacketId.CocoonState), p => p.PlayerId == 2 && p.Status == CocoonStatus.Cocooned);
    }
}
