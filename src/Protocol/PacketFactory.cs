/*
 * Defines every network message the add-on exchanges, plus the factory that gives SSMP a typed
 * collection for each packet id. Each packet class writes its fields into an SSMP packet in one
 * fixed order and reads them back in exactly that order. Nothing on the wire names or sizes a
 * field, so a class's WriteData and ReadData must always change together. Classes deriving from
 * ReliablePacket report reliable delivery, while EntityStatePacket, ToolPacket and ToolSoundPacket
 * implement IPacketData directly and report unreliable delivery. The co-op settings travel inside
 * WelcomePacket, and several packets pack their booleans into one flag byte.
 */
using System;
using SSMP.Networking.Packet;
using SSMP.Networking.Packet.Data;

namespace EnemySyncRevamped.Protocol;

/// <summary>
/// Each packet id needs its own arm mapping it to the matching packet class. An id without one
/// makes CreateCollection throw ArgumentOutOfRangeException, so a new packet type needs both a
/// class and an arm here.
/// </summary>
public static class PacketFactory
{
    /// <summary>Creates the collection type SSMP uses to move this packet
    /// through the (de)serialisation machinery.</summary>
    public static IPacketData CreateCollection(PacketId id) => id switch
    {
        PacketId.Hello => new PacketDataCollection<HelloPacket>(),
        PacketId.Welcome => new PacketDataCollection<WelcomePacket>(),
        PacketId.SceneEnter => new PacketDataCollection<SceneEnterPacket>(),
        PacketId.EntityOwner => new PacketDataCollection<EntityOwnerPacket>(),
        PacketId.Claim => new PacketDataCollection<ClaimPacket>(),
        PacketId.Release => new PacketDataCollection<ReleasePacket>(),
        PacketId.EntityState => new PacketDataCollection<EntityStatePacket>(),
        PacketId.FsmState => new PacketDataCollection<FsmStatePacket>(),
        PacketId.Damage => new PacketDataCollection<DamagePacket>(),
        PacketId.HitEffect => new PacketDataCollection<HitEffectPacket>(),
        PacketId.EntityDeath => new PacketDataCollection<EntityDeathPacket>(),
        PacketId.EntityHp => new PacketDataCollection<EntityHpPacket>(),
        PacketId.CocoonState => new PacketDataCollection<CocoonStatePacket>(),
        PacketId.CocoonHit => new PacketDataCollection<CocoonHitPacket>(),
        PacketId.SpawnNotice => new PacketDataCollection<SpawnNoticePacket>(),
        PacketId.DamageEffect => new PacketDataCollection<DamageEffectPacket>(),
        PacketId.Tool => new PacketDataCollection<ToolPacket>(),
        PacketId.Visitor => new PacketDataCollection<VisitorPacket>(),
        PacketId.ToolSound => new PacketDataCollection<ToolSoundPacket>(),
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown packet ID"),
    };
}

/// <summary>Base for packets that must be delivered in order.</summary>
public abstract class ReliablePacket : IPacketData
{
    /// <summary>
    /// These properties are not virtual, so every subclass reports reliable delivery and false for
    /// DropReliableDataIfNewerExists, and none can change that.
    /// </summary>
    public bool IsReliable => true;
    public bool DropReliableDataIfNewerExists => false;

    /// <summary>
    /// ReadData must consume exactly the bytes WriteData produced, in the same order and widths.
    /// Otherwise every field after the first mismatch is read from the wrong bytes.
    /// </summary>
    public abstract void WriteData(IPacket packet);
    public abstract void ReadData(IPacket packet);
}

public sealed class HelloPacket : ReliablePacket
{
    /// <summary>
    /// Defaults to 5, the same default as WelcomePacket.ProtocolVersion.
    /// </summary>
    public byte ProtocolVersion = ProtocolInfo.Version;

    /// <summary>The connecting client is the server's own host.</summary>
    public bool IsServerHost;

    public override void WriteData(IPacket packet)
    {
        packet.Write(ProtocolVersion);
        packet.Write(IsServerHost);
    }

    public override void ReadData(IPacket packet)
    {
        ProtocolVersion = packet.ReadByte();
        IsServerHost = packet.ReadBool();
    }
}

public sealed class WelcomePacket : ReliablePacket
{
    /// <summary>
    /// Defaults to ushort.MaxValue, like the player, owner, attacker and target ids in the other
    /// packets here.
    /// </summary>
    public ushort PlayerId = ProtocolInfo.NoPlayer;
    public byte ProtocolVersion = ProtocolInfo.Version;

    /// <summary>Host's luck value.</summary>
    public uint Luck;

    public SyncSettings Settings = new SyncSettings();

    public override void WriteData(IPacket packet)
    {
        packet.Write(PlayerId);
        packet.Write(ProtocolVersion);
        // The settings block sits between the version byte and Luck, so ReadData parses it at the
        // same point.
        Settings.Write(packet);
        packet.Write(Luck);
    }

    public override void ReadData(IPacket packet)
    {
        PlayerId = packet.ReadUShort();
        ProtocolVersion = packet.ReadByte();
        // A fresh SyncSettings is created before reading, so a settings object this packet held
        // before is not overwritten in place.
        Settings = new SyncSettings();
        Settings.Read(packet);
        Luck = packet.ReadUInt();
    }
}

/// <summary>A player changed scene.</summary>
public sealed class SceneEnterPacket : ReliablePacket
{
    public string Scene = string.Empty;

    /// <summary>
    /// A null Scene goes out as an empty string, and a null read comes back as empty, so Scene is
    /// not null after either call.
    /// </summary>
    public override void WriteData(IPacket packet) => packet.Write(Scene ?? string.Empty);
    public override void ReadData(IPacket packet) => Scene = packet.ReadString() ?? string.Empty;
}

public sealed class EntityOwnerPacket : ReliablePacket
{
    public uint GroupId;
    public ushort OwnerId = ProtocolInfo.NoPlayer;
    /// <summary>
    /// The same Epoch field also travels in the Release, EntityState, FsmState, EntityHp and
    /// SpawnNotice packets, next to the group id.
    /// </summary>
    public uint Epoch;

    public override void WriteData(IPacket packet)
    {
        packet.Write(GroupId);
        packet.Write(OwnerId);
        packet.Write(Epoch);
    }

    public override void ReadData(IPacket packet)
    {
        GroupId = packet.ReadUInt();
        OwnerId = packet.ReadUShort();
        Epoch = packet.ReadUInt();
    }
}

public sealed class ClaimPacket : ReliablePacket
{
    public uint GroupId;
    public ClaimReason Reason;
    public float X;
    public float Y;

    public override void WriteData(IPacket packet)
    {
        packet.Write(GroupId);
        // Reason goes out as one byte. ReadData casts that byte back without checking that it
        // names a defined ClaimReason member.
        packet.Write((byte)Reason);
        packet.Write(X);
        packet.Write(Y);
    }

    public override void ReadData(IPacket packet)
    {
        GroupId = packet.ReadUInt();
        Reason = (ClaimReason)packet.ReadByte();
        X = packet.ReadFloat();
        Y = packet.ReadFloat();
    }
}

public sealed class ReleasePacket : ReliablePacket
{
    public uint GroupId;
    public uint Epoch;
    public bool HandOver;

    public override void WriteData(IPacket packet)
    {
        packet.Write(GroupId);
        packet.Write(Epoch);
        packet.Write(HandOver);
    }

    public override void ReadData(IPacket packet)
    {
        GroupId = packet.ReadUInt();
        Epoch = packet.ReadUInt();
        HandOver = packet.ReadBool();
    }
}

/// <summary>Unreliable pose/state stream for owned enemy entities.</summary>
public sealed class EntityStatePacket : IPacketData
{
    // per-packet flags
    public const byte FlagVisible = 1 << 0;
    /// <summary>
    /// FlagVisible is bit value 1 and FlagSolid is 2. Both together give 3, the default for Flags.
    /// </summary>
    public const byte FlagSolid = 1 << 1;

    public uint EntityId;
    public uint GroupId;
    public uint Epoch;
    public byte Life;
    public float X;
    public float Y;
    public float ScaleX = 1f;
    public float Rotation;
    public float VelX;
    public float VelY;
    public int Hp;
    public uint HpSeq;
    public int ClipHash;
    public ushort TargetId = ProtocolInfo.NoPlayer;
    /// <summary>Visible | Solid.</summary>
    public byte Flags = FlagVisible | FlagSolid;

    /// <summary>
    /// This pose stream does not derive from ReliablePacket. It implements IPacketData itself and
    /// answers false to both delivery properties.
    /// </summary>
    public bool IsReliable => false;
    public bool DropReliableDataIfNewerExists => false;

    public void WriteData(IPacket packet)
    {
        // Fifteen fields are written in declaration order, with Life and Flags as single bytes and
        // TargetId as a ushort. ReadData below mirrors the order and each width.
        packet.Write(EntityId);
        packet.Write(GroupId);
        packet.Write(Epoch);
        packet.Write(Life);
        packet.Write(X);
        packet.Write(Y);
        packet.Write(ScaleX);
        packet.Write(Rotation);
        packet.Write(VelX);
        packet.Write(VelY);
        packet.Write(Hp);
        packet.Write(HpSeq);
        packet.Write(ClipHash);
        packet.Write(TargetId);
        packet.Write(Flags);
    }

    public void ReadData(IPacket packet)
    {
        EntityId = packet.ReadUInt();
        GroupId = packet.ReadUInt();
        Epoch = packet.ReadUInt();
        Life = packet.ReadByte();
        X = packet.ReadFloat();
        Y = packet.ReadFloat();
        ScaleX = packet.ReadFloat();
        Rotation = packet.ReadFloat();
        VelX = packet.ReadFloat();
        VelY = packet.ReadFloat();
        Hp = packet.ReadInt();
        HpSeq = packet.ReadUInt();
        ClipHash = packet.ReadInt();
        TargetId = packet.ReadUShort();
        Flags = packet.ReadByte();
    }
}

public sealed class FsmStatePacket : ReliablePacket
{
    public uint GroupId;
    public uint Epoch;
    public uint FsmId;
    public uint Seq;
    public bool IsRefresh;
    public string StateName = string.Empty;
    public uint Seed;

    public override void WriteData(IPacket packet)
    {
        packet.Write(GroupId);
        packet.Write(Epoch);
        packet.Write(FsmId);
        packet.Write(Seq);
        packet.Write(IsRefresh);
        // As with SceneEnterPacket, a null StateName is written as empty and read back as empty.
        packet.Write(StateName ?? string.Empty);
        packet.Write(Seed);
    }

    public override void ReadData(IPacket packet)
    {
        GroupId = packet.ReadUInt();
        Epoch = packet.ReadUInt();
        FsmId = packet.ReadUInt();
        Seq = packet.ReadUInt();
        IsRefresh = packet.ReadBool();
        StateName = packet.ReadString() ?? string.Empty;
        Seed = packet.ReadUInt();
    }
}

public sealed class DamagePacket : ReliablePacket
{
    // flag byte
    private const byte FlagCanWeakHit = 1 << 0;
    private const byte FlagCriticalHit = 1 << 1;
    private const byte FlagNonLethal = 1 << 2;

    public uint EntityId;
    public uint GroupId;
    public ushort AttackerId = ProtocolInfo.NoPlayer;
    public bool Raw;
    public int Amount;
    /// <summary>
    /// Multiplier and MagnitudeMultiplier default to 1, the same default as ScaleX, Pitch and
    /// Volume elsewhere.
    /// </summary>
    public float Multiplier = 1f;
    public float Direction;
    public float MagnitudeMultiplier = 1f;
    public float StunDamage;
    public byte AttackType;
    public byte NailElement;
    public ushort SpecialType;
    public byte EffectsType;
    public bool CanWeakHit;
    public bool CriticalHit;
    public bool NonLethal;

    public override void WriteData(IPacket packet)
    {
        packet.Write(EntityId);
        packet.Write(GroupId);
        packet.Write(AttackerId);
        packet.Write(Raw);
        packet.Write(Amount);
        packet.Write(Multiplier);
        packet.Write(Direction);
        packet.Write(MagnitudeMultiplier);
        packet.Write(StunDamage);
        packet.Write(AttackType);
        packet.Write(NailElement);
        packet.Write(SpecialType);
        packet.Write(EffectsType);
        // The three booleans are packed into the last byte. For example, CanWeakHit with NonLethal
        // set gives 1 | 4 = 5.
        byte flags = 0;
        if (CanWeakHit)
        {
            flags |= FlagCanWeakHit;
        }

        if (CriticalHit)
        {
            flags |= FlagCriticalHit;
        }

        if (NonLethal)
        {
            flags |= FlagNonLethal;
        }

        packet.Write(flags);
    }

    public override void ReadData(IPacket packet)
    {
        EntityId = packet.ReadUInt();
        GroupId = packet.ReadUInt();
        AttackerId = packet.ReadUShort();
        Raw = packet.ReadBool();
        Amount = packet.ReadInt();
        Multiplier = packet.ReadFloat();
        Direction = packet.ReadFloat();
        MagnitudeMultiplier = packet.ReadFloat();
        StunDamage = packet.ReadFloat();
        AttackType = packet.ReadByte();
        NailElement = packet.ReadByte();
        SpecialType = packet.ReadUShort();
        EffectsType = packet.ReadByte();
        // Each bit is tested on its own, so any bits beyond the three known ones are ignored.
        byte flags = packet.ReadByte();
        CanWeakHit = (flags & FlagCanWeakHit) != 0;
        CriticalHit = (flags & FlagCriticalHit) != 0;
        NonLethal = (flags & FlagNonLethal) != 0;
    }
}

/// <summary>The presentation side of a hit, besides the damage numbers.</summary>
public sealed class HitEffectPacket : ReliablePacket
{
    /// <summary>
    /// With SlashImpact 1 and RageHit 2, RageHit alone gives a flag byte of 2 and both together
    /// give 3.
    /// </summary>
    private const byte FlagSlashImpact = 1 << 0;
    private const byte FlagRageHit = 1 << 1;

    public uint EntityId;
    public uint GroupId;
    public ushort AttackerId = ProtocolInfo.NoPlayer;
    public float Direction;
    public byte AttackType;
    public byte NailElement;
    public byte EffectsType;
    public bool SlashImpact;
    public bool RageHit;

    public override void WriteData(IPacket packet)
    {
        packet.Write(EntityId);
        packet.Write(GroupId);
        packet.Write(AttackerId);
        packet.Write(Direction);
        packet.Write(AttackType);
        packet.Write(NailElement);
        packet.Write(EffectsType);
        byte flags = 0;
        if (SlashImpact)
        {
            flags |= FlagSlashImpact;
        }

        if (RageHit)
        {
            flags |= FlagRageHit;
        }

        packet.Write(flags);
    }

    public override void ReadData(IPacket packet)
    {
        EntityId = packet.ReadUInt();
        GroupId = packet.ReadUInt();
        AttackerId = packet.ReadUShort();
        Direction = packet.ReadFloat();
        AttackType = packet.ReadByte();
        NailElement = packet.ReadByte();
        EffectsType = packet.ReadByte();
        byte flags = packet.ReadByte();
        SlashImpact = (flags & FlagSlashImpact) != 0;
        RageHit = (flags & FlagRageHit) != 0;
    }
}

public sealed class EntityDeathPacket : ReliablePacket
{
    public uint EntityId;
    public uint GroupId;
    public byte Life;
    /// <summary>
    /// Direction is written whether HasDirection is set or not. The layout stays the same either
    /// way, and the reader uses HasDirection to decide whether to use Direction.
    /// </summary>
    public bool HasDirection;
    public float Direction;
    public byte AttackType;
    public byte NailElement;

    public override void WriteData(IPacket packet)
    {
        packet.Write(EntityId);
        packet.Write(GroupId);
        packet.Write(Life);
        packet.Write(HasDirection);
        packet.Write(Direction);
        packet.Write(AttackType);
        packet.Write(NailElement);
    }

    public override void ReadData(IPacket packet)
    {
        EntityId = packet.ReadUInt();
        GroupId = packet.ReadUInt();
        Life = packet.ReadByte();
        HasDirection = packet.ReadBool();
        Direction = packet.ReadFloat();
        AttackType = packet.ReadByte();
        NailElement = packet.ReadByte();
    }
}

/// <summary>Authoritative health snapshot for one entity. Not a death
/// packet.</summary>
public sealed class EntityHpPacket : ReliablePacket
{
    public uint EntityId;
    public uint GroupId;
    public uint Epoch;
    public byte Life;
    public int Hp;
    public uint HpSeq;

    public override void WriteData(IPacket packet)
    {
        packet.Write(EntityId);
        packet.Write(GroupId);
        packet.Write(Epoch);
        packet.Write(Life);
        packet.Write(Hp);
        packet.Write(HpSeq);
    }

    public override void ReadData(IPacket packet)
    {
        EntityId = packet.ReadUInt();
        GroupId = packet.ReadUInt();
        Epoch = packet.ReadUInt();
        Life = packet.ReadByte();
        Hp = packet.ReadInt();
        HpSeq = packet.ReadUInt();
    }
}

public sealed class CocoonStatePacket : ReliablePacket
{
    public ushort PlayerId = ProtocolInfo.NoPlayer;
    public CocoonStatus Status;
    /// <summary>
    /// Hp and MaxHp are ushorts, so each travels in the range 0 to 65535.
    /// </summary>
    public ushort Hp;
    public ushort MaxHp;
    public uint Seq;

    public override void WriteData(IPacket packet)
    {
        packet.Write(PlayerId);
        // Status goes out as one byte and comes back through an unchecked cast, the same as
        // ClaimReason.
        packet.Write((byte)Status);
        packet.Write(Hp);
        packet.Write(MaxHp);
        packet.Write(Seq);
    }

    public override void ReadData(IPacket packet)
    {
        PlayerId = packet.ReadUShort();
        Status = (CocoonStatus)packet.ReadByte();
        Hp = packet.ReadUShort();
        MaxHp = packet.ReadUShort();
        Seq = packet.ReadUInt();
    }
}

/// <summary>An owned group spawned something at runtime that is not in the
/// shared hierarchy. Observers adopt it as an extra entity. Ordinals are the
/// creation order inside the group.</summary>
public sealed class SpawnNoticePacket : ReliablePacket
{
    /// <summary>Part of a snapshot rather than a delta.</summary>
    public const byte FlagSnapshot = 1 << 0;
    /// <summary>
    /// Flag bits are snapshot 1, removed 2 and floor 4. IsSnapshot, IsRemoved and IsFloor each test
    /// a single bit.
    /// </summary>
    public const byte FlagRemoved = 1 << 1;
    /// <summary>The spawned object starts on the floor.</summary>
    public const byte FlagFloor = 1 << 2;

    public uint GroupId;
    public uint Epoch;
    public uint PrefabHash;
    public uint Ordinal;
    public uint SpawnId;
    public float X;
    public float Y;
    /// <summary>Snapshot | Removed | Floor.</summary>
    public byte Flags;

    public bool IsSnapshot => (Flags & FlagSnapshot) != 0;
    public bool IsFloor => (Flags & FlagFloor) != 0;
    public bool IsRemoved => (Flags & FlagRemoved) != 0;

    /// <summary>
    /// Every field is a value type, so MemberwiseClone gives a fully independent copy.
    /// </summary>
    public SpawnNoticePacket Copy() => (SpawnNoticePacket)MemberwiseClone();

    public override void WriteData(IPacket packet)
    {
        packet.Write(GroupId);
        packet.Write(Epoch);
        packet.Write(PrefabHash);
        packet.Write(Ordinal);
        packet.Write(SpawnId);
        packet.Write(X);
        packet.Write(Y);
        packet.Write(Flags);
    }

    public override void ReadData(IPacket packet)
    {
        GroupId = packet.ReadUInt();
        Epoch = packet.ReadUInt();
        PrefabHash = packet.ReadUInt();
        Ordinal = packet.ReadUInt();
        SpawnId = packet.ReadUInt();
        X = packet.ReadFloat();
        Y = packet.ReadFloat();
        Flags = packet.ReadByte();
    }
}

public sealed class CocoonHitPacket : ReliablePacket
{
    public ushort TargetPlayerId = ProtocolInfo.NoPlayer;
    public ushort AttackerId = ProtocolInfo.NoPlayer;
    /// <summary>
    /// Damage is a ushort here, while DamagePacket.Amount is an int.
    /// </summary>
    public ushort Damage;
    public float Direction;

    public override void WriteData(IPacket packet)
    {
        packet.Write(TargetPlayerId);
        packet.Write(AttackerId);
        packet.Write(Damage);
        packet.Write(Direction);
    }

    public override void ReadData(IPacket packet)
    {
        TargetPlayerId = packet.ReadUShort();
        AttackerId = packet.ReadUShort();
        Damage = packet.ReadUShort();
        Direction = packet.ReadFloat();
    }
}

/// <summary>Damage-over-time effect on an enemy.</summary>
public sealed class DamageEffectPacket : ReliablePacket
{
    public uint EntityId;
    public uint Effect;
    /// <summary>
    /// Ticks is one byte, so it goes from 0 to 255.
    /// </summary>
    public byte Ticks;

    public override void WriteData(IPacket packet)
    {
        packet.Write(EntityId);
        packet.Write(Effect);
        packet.Write(Ticks);
    }

    public override void ReadData(IPacket packet)
    {
        EntityId = packet.ReadUInt();
        Effect = packet.ReadUInt();
        Ticks = packet.ReadByte();
    }
}

/// <summary>One tool activation, broadcast to the other players.</summary>
public sealed class ToolPacket : IPacketData
{
    /// <summary>The tool instance is gone.</summary>
    public const byte FlagGone = 1 << 0;

    /// <summary>
    /// FlagGone is bit value 1 and FlagPoisoned is 2.
    /// </summary>
    public const byte FlagPoisoned = 1 << 1;

    public ushort PlayerId = ProtocolInfo.NoPlayer;
    public ushort ToolId;
    public ushort Seq;

    /// <summary>Scene and prefab, each as a hash.</summary>
    public uint Room;
    public uint Prefab;

    public byte Flags;

    public float X;
    public float Y;
    public float Z;
    public float Rotation;
    public float ScaleX = 1f;
    public float ScaleY = 1f;

    /// <summary>Extra look data; its length goes out as one byte.</summary>
    public byte[] Look = System.Array.Empty<byte>();

    /// <summary>
    /// Unreliable, like EntityStatePacket.
    /// </summary>
    public bool IsReliable => false;
    public bool DropReliableDataIfNewerExists => false;

    public void WriteData(IPacket packet)
    {
        packet.Write(PlayerId);
        packet.Write(ToolId);
        packet.Write(Seq);
        packet.Write(Room);
        packet.Write(Prefab);
        packet.Write(Flags);
        packet.Write(X);
        packet.Write(Y);
        packet.Write(Z);
        packet.Write(Rotation);
        packet.Write(ScaleX);
        packet.Write(ScaleY);
        // The length byte comes first, then one byte per element. ReadData allocates an array of
        // exactly the length it reads, so an empty Look travels as one zero byte and comes back as
        // an empty array.
        packet.Write((byte)Look.Length);
        foreach (byte b in Look)
        {
            packet.Write(b);
        }
    }

    /// <summary>
    /// Fields come back in write order, so Look's length byte is read only after ScaleY.
    /// </summary>
    public void ReadData(IPacket packet)
    {
        PlayerId = packet.ReadUShort();
        ToolId = packet.ReadUShort();
        Seq = packet.ReadUShort();
        Room = packet.ReadUInt();
        Prefab = packet.ReadUInt();
        Flags = packet.ReadByte();
        X = packet.ReadFloat();
        Y = packet.ReadFloat();
        Z = packet.ReadFloat();
        Rotation = packet.ReadFloat();
        ScaleX = packet.ReadFloat();
        ScaleY = packet.ReadFloat();
        Look = new byte[packet.ReadByte()];
        for (int i = 0; i < Look.Length; i++)
        {
            Look[i] = packet.ReadByte();
        }
    }
}

/// <summary>A player's visitor entered (true) or left (false) a room on their
/// client.</summary>
public sealed class VisitorPacket : ReliablePacket
{
    /// <summary>
    /// Seq is a ushort, and Coming is true for entering and false for leaving.
    /// </summary>
    public ushort Seq;
    public bool Coming;

    public override void WriteData(IPacket packet)
    {
        packet.Write(Seq);
        packet.Write(Coming);
    }

    public override void ReadData(IPacket packet)
    {
        Seq = packet.ReadUShort();
        Coming = packet.ReadBool();
    }
}

/// <summary>One tool sound clip played by a player, with its position, pitch
/// and volume.</summary>
public sealed class ToolSoundPacket : IPacketData
{
    public ushort PlayerId = ProtocolInfo.NoPlayer;
    public uint Room;
    public uint Clip;
    public float X;
    public float Y;
    /// <summary>
    /// Pitch and Volume default to 1, and every field always goes out in declaration order.
    /// </summary>
    public float Pitch = 1f;
    public float Volume = 1f;

    /// <summary>
    /// Unreliable, like ToolPacket.
    /// </summary>
    public bool IsReliable => false;
    public bool DropReliableDataIfNewerExists => false;

    public void WriteData(IPacket packet)
    {
        packet.Write(PlayerId);
        packet.Write(Room);
        packet.Write(Clip);
        packet.Write(X);
        packet.Write(Y);
        packet.Write(Pitch);
        packet.Write(Volume);
    }

    public void ReadData(IPacket packet)
    {
        PlayerId = packet.ReadUShort();
        Room = packet.ReadUInt();
        Clip = packet.ReadUInt();
        X = packet.ReadFloat();
        Y = packet.ReadFloat();
        Pitch = packet.ReadFloat();
        Volume = packet.ReadFloat();
    }
}

/// <summary>The co-op gamemode options. Embedded in the welcome packet so the
/// joiner adopts them.</summary>
public sealed class SyncSettings
{
    /// <summary>World enemy/boss HP multiplier per player beyond the first,
    /// applied through <see cref="EnemySyncRevamped.Core.DamageScaling"/>. 0 = vanilla values.</summary>
    public float ExtraEnemyHealthPerPlayer = 1f;

    public bool CocoonEnabled = true;
    public ushort CocoonHealth = 25;
    public byte ReviveHealth = 1;
    public bool BossTargetRotation = true;
    public bool RandomSync = true;

    /// <summary>
    /// Every field is a value type, so the clone is fully independent of the original.
    /// </summary>
    public SyncSettings Clone() => (SyncSettings)MemberwiseClone();

    public void Write(IPacket packet)
    {
        // Six fields go out in this order and Read takes them back in the same order.
        // WelcomePacket embeds this block between its version byte and Luck.
        packet.Write(ExtraEnemyHealthPerPlayer);
        packet.Write(CocoonEnabled);
        packet.Write(CocoonHealth);
        packet.Write(ReviveHealth);
        packet.Write(BossTargetRotation);
        packet.Write(RandomSync);
    }

    public void Read(IPacket packet)
    {
        // The value is read as a raw float. DamageScaling.Factor later treats NaN or negative
        // values as 0.
        ExtraEnemyHealthPerPlayer = packet.ReadFloat();
        CocoonEnabled = packet.ReadBool();
        CocoonHealth = packet.ReadUShort();
        ReviveHealth = packet.ReadByte();
        BossTargetRotation = packet.ReadBool();
        RandomSync = packet.ReadBool();
    }
}
