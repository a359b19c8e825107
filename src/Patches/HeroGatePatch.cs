/*
 * Keeps teammates' actions from affecting the local hero. While HeroGate.BlocksNow is true,
 * HeroController methods that take control, lock the hero, drain silk or geo, or deal damage are
 * skipped. Several gates skip only the restricting direction, so the hero can always be released.
 * Silk gain is dropped while the client applies remote damage, and LocalCocoon gets the final say
 * over health loss, hero damage and regaining control.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EnemySyncRevamped.Client;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace EnemySyncRevamped.Patches;

[HarmonyPatch]
internal static class Patch_Hero_NoSilkFromTeammateHits
{
    /// <summary>
    /// Collects every AddSilk and SilkGain overload declared on HeroController itself, public or
    /// not, so one prefix covers them all. Inherited methods are skipped, and so are open generic
    /// definitions, which Harmony cannot patch.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (MethodInfo method in typeof(HeroController).GetMethods(
                     BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
        {
            if (method.DeclaringType != typeof(HeroController) || method.IsGenericMethodDefinition)
            {
                continue;
            }

            if (method.Name is "AddSilk" or "SilkGain")
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// Silk from these overloads is dropped only while the client is applying remote damage; at all
    /// other times the original runs.
    /// </summary>
    private static bool Prefix() => !EnemySync.Client.ApplyingRemoteDamage;
}

[HarmonyPatch(typeof(HeroController), "RelinquishControl")]
internal static class Gate_RelinquishControl
{
    /// <summary>
    /// This gate and each one below skip their method entirely while HeroGate.BlocksNow is true and
    /// run it unchanged otherwise, except where a condition lets one direction through.
    /// </summary>
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "RelinquishControlNotVelocity")]
internal static class Gate_RelinquishControlNotVelocity
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "StopAnimationControl")]
internal static class Gate_StopAnimationControl
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "StopAnimationControlVersioned")]
internal static class Gate_StopAnimationControlVersioned
{
    /// <summary>
    /// Skipping a method that returns a value needs a result, so 0 is handed to callers in place of
    /// the original's.
    /// </summary>
    private static bool Prefix(ref int __result)
    {
        if (!HeroGate.BlocksNow())
        {
            return true;
        }

        __result = 0;
        return false;
    }
}

[HarmonyPatch(typeof(HeroController), "SetHeroParent")]
internal static class Gate_SetHeroParent
{
    /// <summary>
    /// Clearing the parent (null) always goes through; only attaching the hero to a new parent is
    /// blocked.
    /// </summary>
    private static bool Prefix(Transform newParent) => newParent == null || !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "AffectedByGravity")]
internal static class Gate_AffectedByGravity
{
    /// <summary>
    /// Turning gravity back on is never blocked; only turning it off is.
    /// </summary>
    private static bool Prefix(bool gravityApplies) => gravityApplies || !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "AddInputBlocker")]
internal static class Gate_AddInputBlocker
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "StartRoarLock")]
internal static class Gate_StartRoarLock
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "StartRoarLockNoRecoil")]
internal static class Gate_StartRoarLockNoRecoil
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "ShoveOff")]
internal static class Gate_ShoveOff
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "SetSilkRegenBlocked")]
internal static class Gate_SetSilkRegenBlocked
{
    /// <summary>
    /// Unblocking silk regeneration always runs; only setting the block is gated.
    /// </summary>
    private static bool Prefix(bool isBlocked) => !isBlocked || !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "SetIsMaggoted")]
internal static class Gate_SetIsMaggoted
{
    /// <summary>
    /// Clearing the flag always runs; only setting it is gated.
    /// </summary>
    private static bool Prefix(bool value) => !value || !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "TakeSilk", new[] { typeof(int) })]
internal static class Gate_TakeSilk
{
    // Each TakeSilk overload is matched by its exact parameter list, so each needs its own gate.
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "TakeSilk", new[] { typeof(int), typeof(SilkSpool.SilkTakeSource) })]
internal static class Gate_TakeSilkFromSource
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "TakeGeo")]
internal static class Gate_TakeGeo
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "WillDoBellBindHit", new[] { typeof(bool) })]
internal static class Gate_WillDoBellBindHit
{
    // The method still runs; only its event sending is switched off while blocked.
    private static void Prefix(ref bool sendEvent)
    {
        if (sendEvent && HeroGate.BlocksNow())
        {
            sendEvent = false;
        }
    }
}

[HarmonyPatch(typeof(HeroController), "ActivateVoidAcid")]
internal static class Gate_ActivateVoidAcid
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "TakeQuickDamage", new[] { typeof(int), typeof(bool) })]
internal static class Gate_TakeQuickDamage
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "TakeQuickDamage", new[] { typeof(int), typeof(bool), typeof(bool) })]
internal static class Gate_TakeQuickDamageFractured
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "TakeQuickDamageSimple")]
internal static class Gate_TakeQuickDamageSimple
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(HeroController), "TakeChompDamage")]
internal static class Gate_TakeChompDamage
{
    private static bool Prefix() => !HeroGate.BlocksNow();
}

[HarmonyPatch(typeof(DamageHeroDirectly), "OnEnter")]
internal static class Gate_DamageHeroDirectly
{
    /// <summary>
    /// Marks the action finished before skipping OnEnter, so the FSM state is not left waiting on
    /// it.
    /// </summary>
    private static bool Prefix(DamageHeroDirectly __instance)
    {
        if (!HeroGate.BlocksNow())
        {
            return true;
        }

        __instance.Finish();
        return false;
    }
}

[HarmonyPatch(typeof(DamageHeroDirectlyV2), "OnEnter")]
internal static class Gate_DamageHeroDirectlyV2
{
    /// <summary>
    /// Handled the same way as the first version of this action.
    /// </summary>
    private static bool Prefix(DamageHeroDirectlyV2 __instance)
    {
        if (!HeroGate.BlocksNow())
        {
            return true;
        }

        __instance.Finish();
        return false;
    }
}

[HarmonyPatch(typeof(FSMUtility), "SendEventToGameObject", new[]
{
    typeof(GameObject), typeof(string), typeof(bool)
})]
internal static class Gate_RoarEvents
{
    // Null arguments pass straight through. Only events starting with "ROAR " (case-sensitive) are
    // candidates, and ROAR EXIT always passes so a roar can still end.
    private static bool Prefix(GameObject go, string eventName)
    {
        if (go == null || eventName == null
            || !eventName.StartsWith("ROAR ", StringComparison.Ordinal)
            || eventName == "ROAR EXIT")
        {
            return true;
        }

        // SilentInstance can be null, and events aimed at any object other than the hero are never
        // blocked.
        HeroController hero = HeroController.SilentInstance;
        if (hero == null || go != hero.gameObject)
        {
            return true;
        }

        return !HeroGate.BlocksNow();
    }
}

[HarmonyPatch(typeof(PlayerData), "TakeHealth")]
internal static class Patch_PlayerData_TakeHealth
{
    /// <summary>
    /// A true result from LocalCocoon skips the game's TakeHealth for this amount.
    /// </summary>
    private static bool Prefix(int amount) => !LocalCocoon.InterceptHealthLoss(amount);
}

[HarmonyPatch(typeof(HeroController), "TakeDamage")]
internal static class Patch_HeroController_TakeDamage
{
    private static bool Prefix(HeroController __instance, GameObject go, GlobalEnums.HazardType hazardType,
        int damageAmount, GlobalEnums.DamagePropertyFlags damagePropertyFlags)
    {
        // The gate is checked first. Only when it allows the hit does LocalCocoon get to veto it,
        // using the full damage details.
        if (HeroGate.BlocksNow())
        {
            return false;
        }

        return !LocalCocoon.BlockHeroDamage(__instance, go, hazardType, damageAmount, damagePropertyFlags);
    }
}

[HarmonyPatch(typeof(HeroController), "RegainControl", new Type[0])]
internal static class Patch_HeroController_RegainControl
{
    /// <summary>
    /// new Type[0] selects the parameterless overload. Both overloads are held back while
    /// LocalCocoon blocks regaining control.
    /// </summary>
    private static bool Prefix() => !LocalCocoon.BlocksRegainControl;
}

[HarmonyPatch(typeof(HeroController), "RegainControl", new[] { typeof(bool) })]
internal static class Patch_HeroController_RegainControlAllowInput
{
    private static bool Prefix() => !LocalCocoon.BlocksRegainControl;
}
