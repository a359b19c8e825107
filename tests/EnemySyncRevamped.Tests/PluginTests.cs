/*
 * Loads the plug-in once for the whole class, capturing console output during the load, then
 * creates Net, a GameManager and the hero. Room loads a scene holding one Crawler with a
 * HealthManager and an FSM with Idle and Grab states, welcomes player 1, registers the scene,
 * starts the FSM and assigns the given owner. The tests share the hero, client and time scale, so
 * each test restores what it changes, such as control and Time.timeScale.
 */
using System;
using System.IO;
using EnemySyncRevamped;
using EnemySyncRevamped.Client;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Protocol;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace EnemySyncRevamped.Tests;

/// <summary>The plug-in loaded once in the stand-in engine, connected and welcomed as player 1.</summary>
public class PluginTests
{
    private static readonly string LoadLog;

    /// <summary>
    /// The static constructor runs once before the first test, so every test sees the same load log
    /// and loaded plug-in.
    /// </summary>
    static PluginTests() { LoadLog = Load(); }

    private static string Load()
    {
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // Console output is redirected only while the plug-in component is added; finally restores
        // it even if that throws.
        Console.SetOut(log);
        try { new GameObject("BepInEx").AddComponent<EnemySyncRevampedPlugin>(); }
        finally { Console.SetOut(console); }
        Net.Init(null, () => true);
        new GameObject("_GameManager").AddComponent<GameManager>();
        new GameObject("Hero_Hornet").AddComponent<HeroController>();
        return log.ToString();
    }

    /// <summary>A state that takes the hero: its control, its silk and a hit.</summary>
    private sealed class Grab : FsmStateAction
    {
        /// <summary>
        /// Takes control, takes one silk and deals one damage to the hero, so a test can see
        /// whether the state's actions ran against the local hero.
        /// </summary>
        public override void OnEnter()
        {
            HeroController hero = HeroController.instance;
            hero.RelinquishControl();
            hero.TakeSilk(1);
            hero.TakeDamage(Owner, GlobalEnums.CollisionSide.other, 1, GlobalEnums.HazardType.NONE, GlobalEnums.DamagePropertyFlags.None);
            Finish();
        }
    }

    /// <summary>Enters a new room with one enemy that player <paramref name="owner"/> owns.</summary>
    private static (HealthManager Enemy, SyncedEnemy Synced) Room(string name, ushort owner)
    {
        SceneManager.Load(name);
        var enemy = new GameObject("Crawler");
        HealthManager hm = enemy.AddComponent<HealthManager>();
        PlayMakerFSM fsm = enemy.AddComponent<PlayMakerFSM>();
        fsm.Fsm.AddState("Idle");
        fsm.Fsm.AddState("Grab", new Grab());
        // The welcome comes before registering the scene, and the FSM starts after registration;
        // the owner packet is addressed by the registered enemy's core id.
        EnemySync.Client.OnWelcome(new WelcomePacket { PlayerId = 1 }, name);
        EnemyRegistry.RegisterScene(SceneManager.GetActiveScene());
        fsm.Fsm.Start();
        SyncedEnemy synced = EnemyRegistry.Get(hm);
        EnemySync.Client.OnOwner(new EntityOwnerPacket { GroupId = synced.Core.Id, OwnerId = owner, Epoch = 1 });
        Time.Tick(1);
        return (hm, synced);
    }

    [Fact]
    public void LoadingThePluginAppliesEveryPatchAndRegistersBothAddons()
    {
        // Requires a patch count followed by a line end, no "failed" anywhere, and a line saying
        // the plug-in registered with SSMP.
        Assert.Matches(@"\d+ patches applied\r?\n", LoadLog);
        Assert.DoesNotContain("failed", LoadLog);
        Assert.Contains("registered with SSMP", LoadLog);
    }

    [Fact]
    public void APuppetsMirroredStateLeavesTheHeroAloneAndTheOwnersTakesIt()
    {
        HeroController hero = HeroController.instance;
        PlayerData data = hero.playerData;
        (data.health, data.silk) = (5, 3);
        (HealthManager enemy, SyncedEnemy puppet) = Room("Gates", owner: 2);
        // A puppet told to enter Grab shows Grab on its FSM, but health 5, silk 3 and input stay
        // untouched.
        EnemySync.Client.OnFsmState(new FsmStatePacket { GroupId = puppet.Core.Id, Epoch = 1, FsmId = puppet.Core.Fsms[0].Id, Seq = 1, StateName = "Grab" });
        puppet.Core.Update();
        Assert.Equal("Grab", enemy.GetComponent<PlayMakerFSM>().ActiveStateName);
        Assert.Equal((5, 3, true), (data.health, data.silk, hero.acceptingInput));

        // After ownership moves to player 1 and the HeroLockOutSeconds have passed, re-entering
        // Grab through Idle runs it on the hero: health 4, silk 2, input off. Control is given
        // back at the end so later tests start with it.
        EnemySync.Client.OnOwner(new EntityOwnerPacket { GroupId = puppet.Core.Id, OwnerId = 1, Epoch = 2 });
        Time.Tick((float)EnemySyncRevamped.Core.Client.EnemySyncClient.HeroLockOutSeconds);
        enemy.GetComponent<PlayMakerFSM>().Fsm.SetState("Idle");
        enemy.GetComponent<PlayMakerFSM>().Fsm.SetState("Grab");
        Assert.Equal((4, 2, false), (data.health, data.silk, hero.acceptingInput));
        hero.RegainControl();
    }

    [Fact]
    public void AnOwnersTagShowsOnThePuppetWithoutDamageAndDamagesWhereItIsOwn()
    {
        var venom = new DamageTag { name = "Venom", TotalHitLimit = 2 };
        (HealthManager enemy, SyncedEnemy puppet) = Room("Tags", owner: 2);
        TagDamageTaker taker = enemy.tagDamageTaker = enemy.gameObject.AddComponent<TagDamageTaker>();
        taker.owner = enemy;

        // The effect is named by the Fnv1a hash of "Venom"; on a puppet it adds the tag, but two
        // Updates leave hp at 10.
        EnemySync.Client.OnDamageEffect(new DamageEffectPacket { EntityId = puppet.Core.Id, Effect = Fnv1a.Hash("Venom"), Ticks = 2 });
        Assert.True(taker.TaggedDamage.ContainsKey(venom));
        taker.Call("Update");
        taker.Call("Update");
        Assert.Equal(10, enemy.hp);

        EnemySync.Client.OnOwner(new EntityOwnerPacket { GroupId = puppet.Core.Id, OwnerId = 1, Epoch = 2 });
        // Once this player owns the enemy, the same tag deals damage on one Update, taking hp from
        // 10 to 9.
        taker.AddDamageTagToStack(venom);
        taker.Call("Update");
        Assert.Equal(9, enemy.hp);
    }

    [Fact]
    public void TimeStuckNearZeroIsStartedAgainAndSlowMotionIsLeftAlone()
    {
        // Runs 80 frames of 0.1 seconds, copying the manager's scale into Time.timeScale each
        // frame before GamePace.Update.
        void Play(float scale)
        {
            TimeManager.TimeScale = scale;
            for (int frame = 0; frame < 80; frame++)
            {
                Time.timeScale = TimeManager.TimeScale;
                Time.Tick(0.1f);
                GamePace.Update();
            }
        }
        // A scale of 0.3 is kept, while 0.01 is put back to 1; Time.timeScale is then reset for
        // the other tests.
        Play(0.3f);
        Assert.Equal(0.3f, TimeManager.TimeScale);
        Play(0.01f);
        Assert.Equal(1f, TimeManager.TimeScale);
        Time.timeScale = 1f;
    }
}
