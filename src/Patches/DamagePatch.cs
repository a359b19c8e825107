/*
 * Keeps hits dealt by teammates' objects from acting on the local hero, and forwards local tool
 * spawns and sounds to LocalTools. A flag set while a teammate's damage buffer is processed blocks
 * the local hero's recoil. A teammate's damager also loses its link to the local hero's damage
 * FSM. Pool spawns are bracketed by begin and end calls, SSMP tool effects play only when players
 * may hurt each other, and tag damage is reported to DamageEffects, which can also skip it for an
 * enemy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EnemySyncRevamped.Client;
using EnemySyncRevamped.Protocol;
using HarmonyLib;
using UnityEngine;

namespace EnemySyncRevamped.Patches;

[HarmonyPatch(typeof(DamageEnemies), nameof(DamageEnemies.ProcessDamageBuffer))]
internal static class Patch_DamageEnemies_ProcessDamageBuffer
{
    /// <summary>
    /// While a teammate's hit buffer is being processed.
    /// </summary>
    public static bool FromTeammate { get; private set; }

    /// <summary>
    /// The previous flag value travels in __state and the finalizer puts it back. A nested buffer
    /// run therefore restores the outer value, and an exception cannot leave the flag stuck. An
    /// empty buffer leaves the flag as it was.
    /// </summary>
    private static void Prefix(DamageEnemies __instance, List<DamageEnemies.HitResponse> ___currentDamageBuffer,
        out bool __state)
    {
        __state = FromTeammate;
        if (___currentDamageBuffer.Count == 0)
        {
            return;
        }

        FromTeammate = Players.IsRemotePlayerObject(__instance.gameObject);
    }

    private static Exception? Finalizer(Exception? __exception, bool __state)
    {
        FromTeammate = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(HeroController), nameof(HeroController.CanRecoil))]
internal static class Patch_HeroController_CanRecoil
{
    /// <summary>
    /// Forces the answer to false only during a teammate's buffer; otherwise the game's result
    /// stands.
    /// </summary>
    private static void Postfix(ref bool __result)
    {
        if (Patch_DamageEnemies_ProcessDamageBuffer.FromTeammate)
        {
            __result = false;
        }
    }
}

/*
 * RecoilDown is reached directly by DamageHeroDirectly on FSM hits, which
 * skips CanRecoil - bouncing a hit that was never allowed to knockback.
 */
[HarmonyPatch(typeof(HeroController), nameof(HeroController.RecoilDown))]
internal static class Patch_HeroController_RecoilDown
{
    private static bool Prefix() => !Patch_DamageEnemies_ProcessDamageBuffer.FromTeammate;
}

[HarmonyPatch(typeof(DamageEnemies), nameof(DamageEnemies.DoDamage), new[]
{
    typeof(GameObject), typeof(bool)
})]
internal static class Patch_DamageEnemies_DoDamage
{
    // When a remote player's damager points at an FSM on the local hero, the reference is cleared
    // before the original runs, so the original runs with no dealt-damage FSM. Other damagers keep
    // theirs.
    private static void Prefix(DamageEnemies __instance)
    {
        PlayMakerFSM? fsm = __instance.dealtDamageFSM;
        if (fsm == null || !Players.IsLocalHeroObject(fsm.gameObject))
        {
            return;
        }

        if (Players.IsRemotePlayerObject(__instance.gameObject))
        {
            __instance.dealtDamageFSM = null;
        }
    }
}

[HarmonyPatch(typeof(ObjectPool), nameof(ObjectPool.Spawn), new[]
{
    typeof(GameObject), typeof(Transform), typeof(Vector3), typeof(Quaternion), typeof(bool)
})]
internal static class Patch_ObjectPool_Spawn
{
    // __state is true only when BeginMaking both ran and returned true, so EndMaking is never
    // called without a matching begin.
    private static void Prefix(GameObject prefab, out bool __state)
    {
        __state = false;
        if (!EnemySync.Active || prefab == null)
        {
            return;
        }

        try
        {
            __state = LocalTools.BeginMaking(prefab);
        }
        catch (Exception error)
        {
            Log.ErrorOnce("tool-spawn", error);
        }
    }

    // Harmony runs the finalizer after the postfix, so OnSpawned is called while the begin/end
    // bracket is still open. The finalizer also runs when Spawn throws.
    private static Exception? Finalizer(Exception? __exception, bool __state)
    {
        if (__state)
        {
            LocalTools.EndMaking();
        }

        return __exception;
    }

    // Needs the spawned instance, so a null result is ignored. Errors share the tool-spawn log key
    // with the prefix.
    private static void Postfix(GameObject prefab, GameObject? __result)
    {
        if (!EnemySync.Active || prefab == null || __result == null)
        {
            return;
        }

        try
        {
            LocalTools.OnSpawned(prefab, __result);
        }
        catch (Exception error)
        {
            Log.ErrorOnce("tool-spawn", error);
        }
    }
}

[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[]
{
    typeof(AudioClip), typeof(float)
})]
internal static class Patch_AudioSource_PlayOneShot
{
    // Reports each one-shot sound while sync is active. A failure is logged once, and the sound
    // still plays.
    private static void Prefix(AudioSource __instance, AudioClip clip, float volumeScale)
    {
        if (!EnemySync.Active || __instance == null || clip == null)
        {
            return;
        }

        try
        {
            LocalTools.OnSound(__instance, clip, volumeScale);
        }
        catch (Exception error)
        {
            Log.ErrorOnce("tool-sound", error);
        }
    }
}

[HarmonyPatch]
internal static class Patch_Ssmp_Tools
{
    /// <summary>
    /// Type names looked up under SSMP's tool effect namespace; any that are missing are skipped.
    /// </summary>
    private static readonly string[] Effects =
    {
        "StraightPin", "ThreefoldPin", "Longpin", "Tacks",
    };

    /// <summary>
    /// When none of the types exist, Prepare returns false and Harmony skips this patch class
    /// altogether.
    /// </summary>
    private static bool Prepare() => Find().Count > 0;

    private static IEnumerable<MethodBase> TargetMethods() => Find();

    private static List<MethodBase> Find()
    {
        List<MethodBase> found = new();

        foreach (string name in Effects)
        {
            System.Type? type = AccessTools.TypeByName("SSMP.Animation.Effects.Tools." + name);
            MethodInfo? play = type?.GetMethod("Play");
            if (play != null)
            {
                found.Add(play);
            }
        }

        return found;
    }

    /// <summary>
    /// Skips the effect's Play while sync is active and players cannot hurt each other.
    /// </summary>
    private static bool Prefix() => !EnemySync.Active || Players.CanHurtEachOther;
}

[HarmonyPatch(typeof(TagDamageTaker), nameof(TagDamageTaker.AddDamageTagToStack))]
internal static class Patch_TagDamageTaker_Add
{
    private static void Postfix(TagDamageTaker __instance, DamageTag damageTag)
    {
        // Null tags are ignored.
        if (damageTag != null)
        {
            DamageEffects.OnAdded(__instance, damageTag);
        }
    }
}

[HarmonyPatch(typeof(DamageTag), nameof(DamageTag.OnHit))]
internal static class Patch_DamageTag_OnHit
{
    private static void Prefix(DamageTag __instance, ITagDamageTakerOwner owner) =>
        DamageEffects.BeforeHit(__instance, owner);

    /// <summary>
    /// AfterHit sits in the finalizer so it always follows BeforeHit, even if OnHit throws.
    /// </summary>
    private static Exception? Finalizer(Exception? __exception)
    {
        DamageEffects.AfterHit();
        return __exception;
    }
}

[HarmonyPatch(typeof(HealthManager), nameof(HealthManager.ApplyTagDamage))]
internal static class Patch_HealthManager_ApplyTagDamage
{
    /// <summary>
    /// For an enemy that DamageEffects reports as only shown, tag damage is skipped. The result is
    /// true while the enemy is alive and false once it is dead.
    /// </summary>
    private static bool Prefix(HealthManager __instance, ref bool __result)
    {
        if (!DamageEffects.IsOnlyShown(__instance))
        {
            return true;
        }

        __result = !__instance.GetIsDead();
        return false;
    }
}
