/*
 * Wire ids and constants shared by client and server. PacketId values count from zero in the order
 * they are declared, so reordering them changes the ids sent.
 */
using System;
using SSMP.Networking.Packet;
namespace EnemySyncRevamped.Protocol;
public enum ClaimReason : byte { Proximity, Damage, Stimulus, Death }
public enum PacketId : byte
{
    Hello, Welcome, SceneEnter, EntityOwner, Claim, Release, EntityState, FsmState,
    Damage, HitEffect, EntityDeath, EntityHp, CocoonState, CocoonHit, SpawnNotice,
    DamageEffect, Tool, Visitor, ToolSound,
}
public enum CocoonStatus : byte { Standing, Cocooned, Dead }
public static class ProtocolInfo
{
    public const byte Version = 5;
    /// <summary>
    /// The largest ushort serves as the marker for no player.
    /// </summary>
    public const ushort NoPlayer = ushort.MaxValue;
}
