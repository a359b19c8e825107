/*
 * Checks CocoonCore with one Hero object acting as both the cocoon host and the hero body, and
 * records each status sent together with its hp. The hero starts with 2 of 5 health and one other
 * standing player, and the settings give a cocoon 25 health and a revive health of 3. The tests
 * cover a lethal hit turning into a cocoon, teammate strikes breaking it, death inside the cocoon,
 * and a lethal hit with nobody left standing.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core.Client;
using EnemySyncRevamped.Protocol;
using Xunit;

namespace EnemySyncRevamped.Tests;

/// <summary>CocoonCore over a hero and host that keep health and record the statuses sent.</summary>
public class CocoonTests
{
    private sealed class Hero : ICocoonHost, IHeroBody
    {
        public readonly List<(CocoonStatus Status, ushort Hp)> Sent = new();
        /// <summary>
        /// Feeds OtherStandingPlayers; the last test sets it to 0.
        /// </summary>
        public int Standing = 1;

        public double Now => 1;
        public bool Active => true;
        public SyncSettings Settings { get; } = new SyncSettings { CocoonHealth = 25, ReviveHealth = 3 };
        public int OtherStandingPlayers => Standing;
        public float GiveUpHoldSeconds => 1;
        public bool GiveUpPressed => false;
        /// <summary>
        /// Keeps only status and hp; maxHp and seq are dropped.
        /// </summary>
        public void SendStatus(CocoonStatus status, ushort hp, ushort maxHp, uint seq) => Sent.Add((status, hp));
        public void ReleaseAllOwnedEnemies() { }
        public void Log(string message) { }

        public bool Exists => true;
        public bool Dead { get; set; }
        public bool OnGround => true;
        public bool OnSafeGround => true;
        public bool Protected => false;
        public bool MaskWillSave => false;
        /// <summary>
        /// Starts at 2, so a hit of 1 is survivable and a hit of 2 is lethal; AddHealth and
        /// TakeHealth change it.
        /// </summary>
        public int Health { get; private set; } = 2;
        public int BlueHealth => 0;
        public int MaxHealth => 5;
        public bool AcceptingInput => true;
        public float X => 0;
        public float Y => 0;
        public void RelinquishControl() { }
        public void RegainControl() { }
        public void AddHealth(int amount) => Health += amount;
        public void TakeHealth(int amount) => Health -= amount;
        public void Teleport(float x, float y) { }
        public void SetFrozen(bool frozen) { }
        public void HoldAt(float x, float y) { }
        public void SetSpriteHidden(bool hidden) { }
        public void ShowCocoon() { }
        public void RemoveCocoon(bool burst) { }
        public void CocoonStruck(float direction, float healthFraction) { }
        public void PlayStrikeFeedback(float direction) { }
        public void PlayBreakFeedback() { }
        public void Kill() { }
        public void ForceDeath() { }
        public bool TryGetHazardRespawn(out float x, out float y) { x = y = 0; return false; }
        public void ReleaseGrab() { }
        public void RestoreBody() { }
    }

    [Fact]
    public void LethalHitCocoonsTheHeroAndTeammateStrikesReviveIt()
    {
        var hero = new Hero();
        var cocoon = new CocoonCore(hero, hero);
        // A non-lethal hit is left to the game, while a lethal one is blocked; the hero counts as
        // cocooned only after LateUpdate.
        Assert.False(cocoon.BlockHeroDamage(false, 1));
        Assert.True(cocoon.BlockHeroDamage(false, 2));
        cocoon.LateUpdate();
        Assert.True(cocoon.IsCocooned);

        // The cocoon has 25 health: a strike of 20 leaves 5 and keeps it up, and a further 5
        // breaks it. The hero then stands with health 3, matching ReviveHealth, and the statuses
        // sent are Cocooned 25, Cocooned 5 and Standing 0.
        cocoon.OnStrike(new CocoonHitPacket { Damage = 20 });
        Assert.True(cocoon.IsCocooned);
        cocoon.OnStrike(new CocoonHitPacket { Damage = 5 });
        Assert.False(cocoon.IsDown);
        Assert.Equal(3, hero.Health);
        Assert.Equal(new[] { (CocoonStatus.Cocooned, (ushort)25), (CocoonStatus.Cocooned, (ushort)5), (CocoonStatus.Standing, (ushort)0) }, hero.Sent);
    }

    [Fact]
    public void HeroThatDiesInTheCocoonStaysDeadToTeammates()
    {
        var hero = new Hero();
        var cocoon = new CocoonCore(hero, hero);
        cocoon.BlockHeroDamage(false, 2);
        cocoon.LateUpdate();
        // A hero that is dead when Update runs is no longer down, and the last status sent is
        // Dead.
        hero.Dead = true;
        cocoon.Update(0);
        Assert.False(cocoon.IsDown);
        Assert.Equal(CocoonStatus.Dead, hero.Sent[^1].Status);
    }

    [Fact]
    public void WithNoTeammateStandingALethalHitIsLeftToTheGame()
    {
        var hero = new Hero { Standing = 0 };
        Assert.False(new CocoonCore(hero, hero).BlockHeroDamage(false, 2));
    }
}
