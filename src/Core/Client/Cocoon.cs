/*
 * Interfaces for the downed, cocooned state. The host gives the time, settings, the number of
 * other standing players and the give-up input. It sends this player's status and can release
 * every enemy this player owns. The hero body is read for health, ground and position, and it is
 * driven to freeze, hide, show or remove the cocoon, teleport or die.
 */
using EnemySyncRevamped.Protocol;
namespace EnemySyncRevamped.Core.Client;
public interface ICocoonHost
{
    double Now { get; }
    bool Active { get; }
    SyncSettings Settings { get; }
    int OtherStandingPlayers { get; }
    float GiveUpHoldSeconds { get; }
    bool GiveUpPressed { get; }

    /// <summary>
    /// Sends the status with current and maximum health and a sequence number.
    /// </summary>
    void SendStatus(CocoonStatus status, ushort hp, ushort maxHp, uint seq);
    void ReleaseAllOwnedEnemies();
    void Log(string message);
}
public interface IHeroBody
{
    bool Exists { get; }
    bool Dead { get; }
    bool OnGround { get; }
    bool OnSafeGround { get; }
    bool Protected { get; }
    bool MaskWillSave { get; }
    int Health { get; }
    int BlueHealth { get; }
    int MaxHealth { get; }
    bool AcceptingInput { get; }
    float X { get; }
    float Y { get; }

    void RelinquishControl();
    void RegainControl();
    void AddHealth(int amount);
    void TakeHealth(int amount);
    void Teleport(float x, float y);
    void SetFrozen(bool frozen);
    void HoldAt(float x, float y);
    void SetSpriteHidden(bool hidden);
    void ShowCocoon();
    void RemoveCocoon(bool burst);
    void CocoonStruck(float direction, float healthFraction);
    void PlayStrikeFeedback(float direction);
    void PlayBreakFeedback();
    void Kill();
    void ForceDeath();
    bool TryGetHazardRespawn(out float x, out float y);
    void ReleaseGrab();
    void RestoreBody();
}
