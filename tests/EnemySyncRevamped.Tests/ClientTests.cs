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
    private sealed class Host : IClientHost, IGameRandom, IVisitor
    {
        public readonly List<(PacketId Id, IPacketData Packet)> Sent = new();
        public readonly List<(ushort Player, Copy Copy)> Copies = new();
        public double Now { get; set; } = 1;
        public bool IsConnected => true;
        public int RemotePlayersInRoom => 1;
        public bool HeroCanFight => true;
        public bool TryGetHeroPosition(out float x, out float y) { x = y = 0; return true; }
        public bool TryGetPlayerPosition(ushort player, out float x, out float y) { x = y = 0; return true; }
        public CocoonStatus GetPlayerStatus(ushort player) => CocoonStatus.Standing;
        public void Send<T>(PacketId id, T packet) where T : IPacketData, new() => Sent.Add((id, packet));
        public IGameRandom GameRandom => this;
        public ISpawnedEnemy CreateSpawn(uint prefabHash, float x, float y) => null;
        public IToolCopy CreateToolCopy(ushort player, uint prefab, bool poisoned) { var copy = new Copy(); Copies.Add((player, copy)); return copy; }
        public void PlayToolSound(ToolSoundPacket sound) { }
        public IVisitor Visitor => this;
        public void OnOwnerFrame(EnemyCore root) { }
        public void OnStopOwning(EnemyCore root) { }
        public void Log(string message) { }
        public void Verbose(string message) { }
        public object Capture() => null;
        public void Restore(object state) { }
        public void Seed(uint seed) { }
        public bool Possible => false;
        public bool Coming { get; set; }
        public bool Started => false;
        public bool InHisRoom => false;
    }

    private sealed class Copy : IToolCopy
    {
        public ToolPose Pose;
        public bool Removed;
        public void Move(in ToolPose pose) => Pose = pose;
        public void SetLook(byte[] look) { }
        public void Remove() => Removed = true;
    }

    private sealed class Body : IEnemyBody, IToolSource
    {
        public int Hp { get; set; } = 10;
        public bool IsDead => false;
        public bool IsActive { get; set; } = true;
        public EnemyPose Pose => default;
        public void SetPuppetPhysics(bool puppet) { }
        public void SnapTo(float x, float y) { }
        public void Die(float? direction, byte attackType, byte nailElement) { }
        public void TakeHit(DamagePacket hit, float multiplier, ushort attackerId) { }
        public void PlayHitEffect(HitEffectPacket hit) { }
        public void ShowDamageEffect(uint effect, int ticks) { }
        public ToolPose ToolPose;
        ToolPose IToolSource.Pose => ToolPose;
        public byte[] Look => new byte[0];
    }

    private static (EnemySyncClient Client, Host Host) Welcomed(ushort id, uint luck = 99, bool randomSync = true)
    {
        var host = new Host();
        var client = new EnemySyncClient(host, 5);
        client.OnWelcome(new WelcomePacket { PlayerId = id, Luck = luck, Settings = new SyncSettings { RandomSync = randomSync } }, "Bone_01");
        return (client, host);
    }

    [Fact]
    public void ThrownToolShowsAsACopyOnTeammateUntilGone()
    {
        var (thrower, throwerHost) = Welcomed(1);
        var (teammate, teammateHost) = Welcomed(2);
        var pin = new Body { ToolPose = new ToolPose { X = 3, Y = 4, ScaleX = 1, ScaleY = 1 } };
        thrower.Tools.Track(pin, 42, false);

        void Carry()
        {
            thrower.Tools.Update();
            foreach (ToolPacket packet in throwerHost.Sent.Select(s => s.Packet).OfType<ToolPacket>()) { packet.PlayerId = 1; teammate.Tools.OnTool(packet); }
            throwerHost.Sent.Clear();
        }
        Carry();
        var (player, copy) = Assert.Single(teammateHost.Copies);
        Assert.Equal((1, 3f, 4f), (player, copy.Pose.X, copy.Pose.Y));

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
        int[] Draws(EnemySyncClient client) =>
            Enumerable.Range(0, 3).Select(_ => client.SceneLuck.For(picker, "Bone_01", "Spawner").Next(1000)).ToArray();

        int[] first = Draws(a);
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
        Assert.InRange(boss.TurnEndsAt, host.Now + 12, host.Now + 30);

        // Nobody else near: no turn is running.
        client.UpdateBossTurn(boss, othersNear: 0, heroFree: true);
        Assert.Equal((ushort.MaxValue, 0d), (boss.TargetId, boss.TurnEndsAt));

        // A turn that ends while the hero is busy waits; once free the boss either keeps the
        // player for another turn or hands the group over.
        client.UpdateBossTurn(boss, othersNear: 1, heroFree: true);
        host.Now = boss.TurnEndsAt;
        client.UpdateBossTurn(boss, othersNear: 1, heroFree: false);
        Assert.Equal(1, boss.TargetId);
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

        List<EntityHpPacket> HpSent(int hp)
        {
            ownerBody.Hp = hp;
            ownerHost.Now += 1;
            crawler.Update();
            return ownerHost.Sent.Select(s => s.Packet).OfType<EntityHpPacket>().ToList();
        }
        EntityHpPacket first = Assert.Single(HpSent(7));
        EntityHpPacket second = HpSent(4).Last();
        puppet.OnHp(second);
        puppet.OnHp(first);
        Assert.Equal(4, puppetBody.Hp);
    }
}
