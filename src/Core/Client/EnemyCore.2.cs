/*
 * Declares what the client core needs from the game and what it drives through the game. The host
 * gives the clock, connection state, hero and player positions, and packet sending. It also makes
 * spawned enemies and copies of other players' tools. The other interfaces each cover one part: an
 * enemy's body, a PlayMaker-style state machine, the game's random state and a spawned copy.
 */
using EnemySyncRevamped.Protocol;
namespace EnemySyncRevamped.Core.Client;
public interface IClientHost
{
    double Now { get; }
    bool IsConnected { get; }
    int RemotePlayersInRoom { get; }
    bool HeroCanFight { get; }

    bool TryGetHeroPosition(out float x, out float y);
    bool TryGetPlayerPosition(ushort player, out float x, out float y);
    CocoonStatus GetPlayerStatus(ushort player);
    /// <summary>
    /// Only SSMP packet data types with a parameterless constructor can be sent.
    /// </summary>
    void Send<T>(PacketId id, T packet) where T : global::SSMP.Networking.Packet.IPacketData, new();
    IGameRandom GameRandom { get; }
    // A copy of an enemy spawned at runtime. Null where its prefab cannot be found.
    ISpawnedEnemy? CreateSpawn(uint prefabHash, float x, float y);

    // A copy of another player's carried tool.
    IToolCopy CreateToolCopy(ushort player, uint prefab, bool poisoned);
    // Plays a tool sound another player sent.
    void PlayToolSound(ToolSoundPacket sound);
    // The visitor roaming this room.
    IVisitor Visitor { get; }
    void OnOwnerFrame(EnemyCore root);
    void OnStopOwning(EnemyCore root);
    void Log(string message);
    void Verbose(string message);
}
/// <summary>
/// A snapshot of how an enemy looks and moves at one moment.
/// </summary>
public struct EnemyPose
{
    public float X;
    public float Y;
    public float ScaleX;
    public float Rotation;
    public float VelX;
    public float VelY;
    public int ClipHash;
    public bool Visible;
    public bool Solid;
}
public interface IEnemyBody
{
    int Hp { get; set; }
    bool IsDead { get; }
    bool IsActive { get; }
    EnemyPose Pose { get; }

    void SetPuppetPhysics(bool puppet);
    void SnapTo(float x, float y);
    void Die(float? direction, byte attackType, byte nailElement);
    void TakeHit(DamagePacket hit, float multiplier, ushort attackerId);
    void PlayHitEffect(HitEffectPacket hit);
    void ShowDamageEffect(uint effect, int ticks);
}
public interface IFsmHandle
{
    string Name { get; }
    bool IsReady { get; }
    string ActiveState { get; }
    bool StateFinished { get; }

    bool HasState(string state);
    void EnterMirroredState(string state);
    void SendEvent(string eventName);
}
public interface IGameRandom
{
    /// <summary>
    /// Capture returns an opaque state that is meant to be handed back to Restore.
    /// </summary>
    object Capture();
    void Restore(object state);
    void Seed(uint seed);
}
public interface ISpawnedEnemy
{
    bool IsValid { get; }

    /// <summary>
    /// Turns the spawned copy into a tracked enemy under the given id and key.
    /// </summary>
    EnemyCore Register(uint id, string key);
    void Discard();
}
