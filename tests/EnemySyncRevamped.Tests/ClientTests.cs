/*
 * Runs EnemySyncClient instances against an in-memory Host that answers each query with a fixed
 * value and appends every sent packet, created tool copy and log line to lists. Most tests welcome
 * two clients as players 1 and 2, create enemy 7 with the same key on both, and give both the same
 * owner packet. A packet taken from one host's Sent list can then be passed to the other client's
 * On handlers as if it had arrived over the network. Time moves only when a test raises Host.Now,
 * and that is how delays, turns and frames are stepped.
 */
using System.Collections.Generic;
using System.Linq;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;
using EnemySyncRevamped.Protocol;
using SSMP.Networking.Packet;
using Xunit;

namespace EnemySyncRevamped.Tests;

/// <summary>EnemySyncClient over a host that records what it sends and the tool copies it makes.</summary>
public class ClientTests
{
    /// <summary>
    /// One object serves as the client host, its game random source and its visitor. GameRandom and
    /// Visitor therefore return this, so a test can set Possible or read Coming on the same
    /// instance the client uses.
    /// </summary>
    private sealed class Host : IClientHost, IGameRandom, IVisitor
    {
        public readonly List<(PacketId Id, IPacketData Packet)> Sent = new();
        public readonly List<(ushort Player, Copy Copy)> Copies = new();
        public readonly List<string> Logs = new();
        /// <summary>
        /// Must be set before CreateSpawn is used, because each Spawn registers its enemy through
        /// this client; Welcomed sets it right after constructing the client.
        /// </summary>
        public EnemySyncClient Client;
        /// <summary>
        /// The clock the client reads, starting at 1; it changes only when a test assigns it.
        /// </summary>
        public double Now { get; set; } = 1;
        public bool IsConnected => true;
        public int RemotePlayersInRoom => 1;
        public bool HeroCanFight => true;
        public bool TryGetHeroPosition(out float x, out float y) { x = y = 0; return true; }
        public bool TryGetPlayerPosition(ushort player, out float x, out float y) { x = y = 0; return true; }
        public CocoonStatus GetPlayerStatus(ushort player) => CocoonStatus.Standing;
        /// <summary>
        /// Appends in send order, so Sent&lt;T&gt; picks the most recent packet of a type and
        /// Assert.Single can check that exactly one packet went out.
        /// </summary>
        public void Send<T>(PacketId id, T packet) where T : IPacketData, new() => Sent.Add((id, packet));
        public IGameRandom GameRandom => this;
        public ISpawnedEnemy CreateSpawn(uint prefabHash, float x, float y) => new Spawn { Client = Client };
        /// <summary>
        /// Each copy is recorded together with the player it was made for, so the tool test can
        /// check the owner and read the copy's pose and removal.
        /// </summary>
        public IToolCopy CreateToolCopy(ushort player, uint prefab, bool poisoned) { var copy = new Copy(); Copies.Add((player, copy)); return copy; }
        public void PlayToolSound(ToolSoundPacket sound) { }
        public IVisitor Visitor => this;
        public void OnOwnerFrame(EnemyCore root) { }
        public void OnStopOwning(EnemyCore root) { }
        public void Log(string message) => Logs.Add(message);
        public void Verbose(string message) { }
        public object Capture() => null;
        public void Restore(object state) { }
        public void Seed(uint seed) { }
        public bool Possible { get; set; }
        public bool Coming { get; set; }
        public bool Started => false;
        public bool InHisRoom => false;
    }

    /// <summary>
    /// Keeps the last pose passed to Move and whether Remove was called; the look bytes are
    /// ignored.
    /// </summary>
    private sealed class Copy : IToolCopy
    {
        public ToolPose Pose;
        public bool Removed;
        public void Move(in ToolPose pose) => Pose = pose;
        public void SetLook(byte[] look) { }
        public void Remove() => Removed = true;
    }

    /// <summary>
    /// Core stays null until Register runs, which lets the spawn test tell whether a spawn has been
    /// matched; Register creates the enemy in Client with a fresh Body and keeps the returned core.
    /// </summary>
    private sealed class Spawn : ISpawnedEnemy
    {
        public EnemySyncClient Client;
        public EnemyCore Core;
        public bool IsValid => true;
        public EnemyCore Register(uint id, string key) => Core = Client.CreateEnemy(id, key, new Body(), null, false);
        public void Discard() { }
    }

    /// <summary>
    /// An FSM named Control that only knows the states Idle and Walk; EnterMirroredState just
    /// records the state, so a test can read what the client mirrored.
    /// </summary>
    private sealed class Machine : IFsmHandle
    {
        public string Name => "Control";
        public bool IsReady => true;
        public string ActiveState { get; set; } = "Idle";
        public bool StateFinished => false;
        public bool HasState(string state) => state is "Idle" or "Walk";
        public void EnterMirroredState(string state) => ActiveState = state;
        public void SendEvent(string eventName) { }
    }

    /// <summary>
    /// Hp starts at 10, and TakeHit subtracts Amount times multiplier truncated to int, e.g. Amount
    /// 3 with multiplier 1 leaves 7. It also serves as a tool source, whose pose comes from the
    /// settable ToolPose field through the explicit interface member.
    /// </summary>
    private sealed class Body : IEnemyBody, IToolSource
    {
        public int Hp { get; set; } = 10;
        public bool IsDead { get; set; }
        public bool IsActive { get; set; } = true;
        public EnemyPose Pose => default;
        public void SetPuppetPhysics(bool puppet) { }
        public void SnapTo(float x, float y) { }
        public void Die(float? direction, byte attackType, byte nailElement) => IsDead = true;
        public void TakeHit(DamagePacket hit, float multiplier, ushort attackerId) => Hp -= (int)(hit.Amount * multiplier);
        public void PlayHitEffect(HitEffectPacket hit) { }
        public void ShowDamageEffect(uint effect, int ticks) { }
        public ToolPose ToolPose;
        ToolPose IToolSource.Pose => ToolPose;
        public byte[] Look => new byte[0];
    }

    /// <summary>
    /// Builds a host and client, links them both ways, then welcomes the client into scene Bone_01
    /// with the given id, luck and random-sync setting; the first test checks that this sends a
    /// SceneEnterPacket.
    /// </summary>
    private static (EnemySyncClient Client, Host Host) Welcomed(ushort id, uint luck = 99, bool randomSync = true)
    {
        var host = new Host();
        var client = host.Client = new EnemySyncClient(host, 5);
        client.OnWelcome(new WelcomePacket { PlayerId = id, Luck = luck, Settings = new SyncSettings { RandomSync = randomSync } }, "Bone_01");
        return (client, host);
    }

    /// <summary>Two welcomed players with one enemy 7 that the first owns and the second puppets.</summary>
    private static (EnemySyncClient Owner, Host OwnerHost, EnemyCore OwnerCore, EnemySyncClient Puppet, Host PuppetHost, EnemyCore PuppetCore) Pair()
    {
        var (owner, ownerHost) = Welcomed(1);
        var (puppet, puppetHost) = Welcomed(2);
        // The same id and key on both clients is what lets packets about enemy 7 from one side
        // find the matching core on the other.
        EnemyCore ownerCore = owner.CreateEnemy(7, "Bone_01/Crawler", new Body(), null, isLarge: false);
        EnemyCore puppetCore = puppet.CreateEnemy(7, "Bone_01/Crawler", new Body(), null, isLarge: false);
        owner.OnOwner(new EntityOwnerPacket { GroupId = 7, OwnerId = 1, Epoch = 1 });
        puppet.OnOwner(new EntityOwnerPacket { GroupId = 7, OwnerId = 1, Epoch = 1 });
        // Clearing after setup leaves only the packets caused by the test body itself.
        ownerHost.Sent.Clear();
        puppetHost.Sent.Clear();
        return (owner, ownerHost, ownerCore, puppet, puppetHost, puppetCore);
    }

    /// <summary>
    /// Enumerable.Last throws if no packet of type T was sent, so a missing packet fails the test
    /// here.
    /// </summary>
    private static T Sent<T>(Host host) => host.Sent.Select(s => s.Packet).OfType<T>().Last();

    [Fact]
    public void WelcomeOfThisProtocolTurnsSyncOnAndAnotherVersionLeavesItOff()
    {
        var (client, host) = Welcomed(3);
        Assert.True(client.Active);
        Assert.Equal(3, client.LocalId);
        Assert.Equal("Bone_01", Sent<SceneEnterPacket>(host).Scene);

        var oldHost = new Host();
        var old = new EnemySyncClient(oldHost, 5);
        // A welcome naming protocol 4 is refused: the client stays inactive, logs a line
        // containing the version and "disabled", and sends nothing, not even a scene enter.
        old.OnWelcome(new WelcomePacket { PlayerId = 3, ProtocolVersion = 4 }, "Bone_01");
        Assert.False(old.Active);
        Assert.Contains(oldHost.Logs, line => line.Contains("protocol 4") && line.Contains("disabled"));
        Assert.Empty(oldHost.Sent);
    }

    [Fact]
    public void OwnersFsmStateMovesThePuppetsAndThePuppetsOwnPickNeitherGoesOutNorStands()
    {
        var (owner, ownerHost, ownerCore, puppet, puppetHost, puppetCore) = Pair();
        var ownerSlot = new FsmSlot(new Machine(), 0);
        var machine = new Machine();
        var puppetSlot = new FsmSlot(machine, 0);
        ownerCore.SetFsms(new[] { ownerSlot });
        puppetCore.SetFsms(new[] { puppetSlot });

        // The owner's move to Walk produces an FsmStatePacket; the puppet applies it only on its
        // next Update after its clock has moved on by 1.
        owner.OnFsmEnteringState(ownerCore, ownerSlot, "Walk");
        puppet.OnFsmState(Sent<FsmStatePacket>(ownerHost));
        puppetHost.Now += 1;
        puppetCore.Update();
        Assert.Equal("Walk", machine.ActiveState);

        // On the puppet the IDLE transition is blocked and a local entry into Idle sends no state
        // packet, while the owner's own transition is not blocked.
        Assert.True(puppet.ShouldBlockTransition(puppetCore, puppetSlot, "IDLE"));
        puppet.OnFsmEnteringState(puppetCore, puppetSlot, "Idle");
        Assert.DoesNotContain(puppetHost.Sent, s => s.Packet is FsmStatePacket);
        Assert.False(owner.ShouldBlockTransition(ownerCore, ownerSlot, "IDLE"));
    }

    [Fact]
    public void PuppetsHitGoesToTheOwnerAndTheOwnersDeathKillsThePuppet()
    {
        var (owner, ownerHost, ownerCore, puppet, puppetHost, puppetCore) = Pair();
        // A hero hit on a puppet is planned for forwarding, and SendHit emits exactly one packet,
        // a Damage packet.
        HitPlan plan = puppet.PlanHit(puppetCore, fromRemoteAvatar: false, heroHit: true);
        Assert.True(plan.Forward);
        puppet.SendHit(puppetCore, new DamagePacket { Amount = 4 });
        var (id, hit) = Assert.Single(puppetHost.Sent);
        Assert.Equal(PacketId.Damage, id);

        owner.OnDamage((DamagePacket)hit);
        // Only checks that Hp dropped from 10 and did not reach 0.
        Assert.InRange(ownerCore.Body.Hp, 1, 9);
        // AllowDie on the owner is expected to send an EntityDeathPacket, which the puppet then
        // applies to kill its body.
        Assert.True(owner.AllowDie(ownerCore, null, 0, 0));
        puppet.OnDeath(Sent<EntityDeathPacket>(ownerHost));
        Assert.True(puppetCore.Body.IsDead);
    }

    [Fact]
    public void OwnersOwnHitsAreNotSentAgainWhenOwnershipMoves()
    {
        var (owner, ownerHost, ownerCore, _, _, _) = Pair();
        // The owner's own hit takes Hp from 10 to 7 and is reported through AfterHit before
        // ownership moves to player 2 with epoch 2.
        ownerCore.Body.TakeHit(new DamagePacket { Amount = 3 }, 1, 1);
        owner.AfterHit(ownerCore, heroHit: true);
        owner.OnOwner(new EntityOwnerPacket { GroupId = 7, OwnerId = 2, Epoch = 2 });
        ownerHost.Sent.Clear();

        // After the handover, Update must neither send that earlier hit as Damage nor apply it
        // again, so Hp stays at 7.
        ownerCore.Update();
        Assert.DoesNotContain(ownerHost.Sent, s => s.Id == PacketId.Damage);
        Assert.Equal(7, ownerCore.Body.Hp);
    }

    [Fact]
    public void SpawnsMatchAcrossGamesAndOneOnlyTheOwnerHasIsCreatedFromItsNotice()
    {
        // The names only relabel Pair's results: the spawner values are the two cores of enemy 7.
        var (owner, ownerHost, ownerSpawner, replica, replicaHost, replicaSpawner) = Pair();
        var mine = new Spawn { Client = owner };
        var theirs = new Spawn { Client = replica };
        owner.Spawns.OnSpawned(7, ownerSpawner, "Crawler", mine);
        // The replica's spawn is not registered when it reports it; it gets a core only once the
        // owner's SpawnNoticePacket arrives, and then key and id match the owner's.
        replica.Spawns.OnSpawned(7, replicaSpawner, "Crawler", theirs);
        Assert.Null(theirs.Core);
        replica.Spawns.OnNotice(Sent<SpawnNoticePacket>(ownerHost));
        Assert.Equal(mine.Core.Key, theirs.Core.Key);
        Assert.Equal(mine.Core.Id, theirs.Core.Id);

        // This spawn is reported only by the owner, so the notice finds nothing on the replica to
        // match. The replica creates the enemy only when its spawn tracker is updated at the
        // notice time plus SpawnTracker.CreateDelay.
        var onlyOwners = new Spawn { Client = owner };
        owner.Spawns.OnSpawned(7, ownerSpawner, "Crawler", onlyOwners);
        SpawnNoticePacket notice = Sent<SpawnNoticePacket>(ownerHost);
        Assert.Equal(onlyOwners.Core.Id, notice.SpawnId);
        replica.Spawns.OnNotice(notice);
        Assert.Null(replica.Get(notice.SpawnId));
        replica.Spawns.Update(replicaHost.Now + SpawnTracker.CreateDelay);
        Assert.NotNull(replica.Get(notice.SpawnId));
    }

    [Fact]
    public void TeammatesVisitorComesHereUntilTheyClearIt()
    {
        var (client, host) = Welcomed(1);
        // With a visit possible, a teammate's packet with seq 1 and Coming true sets host.Coming,
        // and seq 2 with Coming false clears it. The client sends no visitor packet of its own in
        // reply.
        host.Possible = true;
        client.Visitor.OnTeammates(new VisitorPacket { Seq = 1, Coming = true });
        Assert.True(host.Coming);
        client.Visitor.OnTeammates(new VisitorPacket { Seq = 2, Coming = false });
        Assert.False(host.Coming);
        Assert.DoesNotContain(host.Sent, s => s.Packet is VisitorPacket);
    }

    [Fact]
    public void ThrownToolShowsAsACopyOnTeammateUntilGone()
    {
        var (thrower, throwerHost) = Welcomed(1);
        var (teammate, teammateHost) = Welcomed(2);
        var pin = new Body { ToolPose = new ToolPose { X = 3, Y = 4, ScaleX = 1, ScaleY = 1 } };
        // Tracks the pin body as a tool with prefab 42, not poisoned.
        thrower.Tools.Track(pin, 42, false);

        void Carry()
        {
            thrower.Tools.Update();
            // Each forwarded packet is stamped with the thrower's id 1 before delivery, and that
            // is the player the copy is then recorded under.
            foreach (ToolPacket packet in throwerHost.Sent.Select(s => s.Packet).OfType<ToolPacket>()) { packet.PlayerId = 1; teammate.Tools.OnTool(packet); }
            throwerHost.Sent.Clear();
        }
        Carry();
        var (player, copy) = Assert.Single(teammateHost.Copies);
        Assert.Equal((1, 3f, 4f), (player, copy.Pose.X, copy.Pose.Y));

        // Once the pin is inactive, both clocks advance 0.1 per frame for at most 20 frames (2
        // seconds) until the teammate's copy is removed.
        pin.IsActive = false;
        for (int frame = 0; frame < 20 && !copy.Removed; frame++)
        {
            throwerHost.Now = teammateHost.Now += 0.1;
            Carry();
            teammate.Tools.Update();
        }
        Assert.True(copy.Removed);
    }

    [Fact]
    public void PlayersWithTheSameLuckDrawTheSameRoomChoicesAndEachTurnDiffers()
    {
        var (a, _) = Welcomed(1);
        var (b, _) = Welcomed(2);
        var (other, _) = Welcomed(3, luck: 7);
        var picker = new object();
        // Asks the same client three times in a row, so the array also shows whether successive
        // draws differ.
        int[] Draws(EnemySyncClient client) =>
            Enumerable.Range(0, 3).Select(_ => client.SceneLuck.For(picker, "Bone_01", "Spawner").Next(1000)).ToArray();

        int[] first = Draws(a);
        // Players 1 and 2 share the default luck 99 and draw the same sequence, luck 7 draws a
        // different one, and with random sync off For returns null.
        Assert.Equal(first, Draws(b));
        Assert.NotEqual(first, Draws(other));
        Assert.True(first.Distinct().Count() > 1);
        Assert.Null(Welcomed(4, randomSync: false).Client.SceneLuck.For(picker, "Bone_01", "Spawner"));
    }

    [Fact]
    public void BossChasesItsOwnerForATurnThenHandsOver()
    {
        var (client, host) = Welcomed(1);
        EnemyCore boss = client.CreateEnemy(7, "Bone_01/Boss", new Body(), null, isLarge: true);
        client.OnOwner(new EntityOwnerPacket { GroupId = 7, OwnerId = 1, Epoch = 1 });

        client.UpdateBossTurn(boss, othersNear: 1, heroFree: true);
        Assert.Equal(1, boss.TargetId);
        // Now is 1, so the first turn must end between 13 and 31.
        Assert.InRange(boss.TurnEndsAt, host.Now + 12, host.Now + 30);

        // Nobody else near: no turn is running.
        client.UpdateBossTurn(boss, othersNear: 0, heroFree: true);
        // UpdateBossTurn with othersNear 0 resets the target to ushort.MaxValue and the end time
        // to 0.
        Assert.Equal((ushort.MaxValue, 0d), (boss.TargetId, boss.TurnEndsAt));

        // A turn that ends while the hero is busy waits; once free the boss either keeps the
        // player for another turn or hands the group over.
        client.UpdateBossTurn(boss, othersNear: 1, heroFree: true);
        host.Now = boss.TurnEndsAt;
        client.UpdateBossTurn(boss, othersNear: 1, heroFree: false);
        Assert.Equal(1, boss.TargetId);
        // Each pass jumps to the end of the current turn; within 50 turns the boss must drop
        // player 1 and send a hand-over ReleasePacket for group 7.
        for (int turn = 0; turn < 50 && boss.TargetId == 1; turn++)
        {
            host.Now = boss.TurnEndsAt;
            client.UpdateBossTurn(boss, othersNear: 1, heroFree: true);
        }
        Assert.Equal(ushort.MaxValue, boss.TargetId);
        Assert.Contains(host.Sent, s => s.Packet is ReleasePacket { GroupId: 7, HandOver: true });
    }

    [Fact]
    public void OwnerSendsEnemyHpAndPuppetTakesOnlyTheNewest()
    {
        var (owner, ownerHost) = Welcomed(1);
        var (puppet, _) = Welcomed(2);
        var ownerBody = new Body();
        var puppetBody = new Body();
        EnemyCore crawler = owner.CreateEnemy(7, "Bone_01/Crawler", ownerBody, null, isLarge: false);
        puppet.CreateEnemy(7, "Bone_01/Crawler", puppetBody, null, isLarge: false);
        owner.OnOwner(new EntityOwnerPacket { GroupId = 7, OwnerId = 1, Epoch = 1 });
        puppet.OnOwner(new EntityOwnerPacket { GroupId = 7, OwnerId = 1, Epoch = 1 });

        // Sent is never cleared here, so the list holds every HP packet so far; the second call's
        // Last is therefore the one carrying 4.
        List<EntityHpPacket> HpSent(int hp)
        {
            ownerBody.Hp = hp;
            ownerHost.Now += 1;
            crawler.Update();
            return ownerHost.Sent.Select(s => s.Packet).OfType<EntityHpPacket>().ToList();
        }
        EntityHpPacket first = Assert.Single(HpSent(7));
        EntityHpPacket second = HpSent(4).Last();
        // The newer packet arrives first and the older one after it; the puppet must ignore the
        // older one and keep 4.
        puppet.OnHp(second);
        puppet.OnHp(first);
        Assert.Equal(4, puppetBody.Hp);
    }
}
