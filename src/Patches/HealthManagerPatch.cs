/*
 * Lets the sync client decide, hit by hit, whether an enemy's own damage handling runs, whether
 * the hit goes to other players, whether its hit effect is shared, and whether it is scaled. The
 * TakeDamage prefix asks the client for a plan, sends packets built from the hit, and may scale
 * the hit's multiplier. The postfix reports back whether scaling happened, and the finalizer
 * closes the Enter/Exit bracket that the prefix opens first. All three Die overloads pass through
 * one gate so a death can be held back, and every enabled HealthManager is reported for runtime
 * spawn tracking.
 */
using System;
using EnemySyncRevamped.Client;
using EnemySyncRevamped.Core.Client;
using EnemySyncRevamped.Protocol;
using HarmonyLib;
using UnityEngine;

namespace EnemySyncRevamped.Patches;

[HarmonyPatch(typeof(HealthManager), nameof(HealthManager.TakeDamage))]
internal static class Patch_HealthManager_TakeDamage
{
    private static bool Prefix(HealthManager __instance, ref HitInstance hitInstance, out bool __state)
    {
        __state = false;
        EnemySyncClient client = EnemySync.Client;

        // Enter is called before any early return, and the finalizer always calls Exit. The pair
        // stays balanced even when the plan skips the original or the original throws.
        client.EnterTakeDamage();

        if (!client.Active)
        {
            return true;
        }

        // Null for anything we have not registered, and Core is what the client speaks in.
        EnemyCore core = EnemyRegistry.Get(__instance)?.Core;

        // A teammate's object as source marks the hit as a bystander hit. A hit counts as ours if
        // it is hero damage, carries a tool, or comes from the local hero.
        bool bystanderHit = Players.IsRemotePlayerObject(hitInstance.Source);

        bool byOurGear = hitInstance.IsHeroDamage
            || hitInstance.RepresentingTool != null
            || Players.IsLocalHeroObject(hitInstance.Source);

        // Core may be null here for unregistered enemies, so the send step below checks it again.
        HitPlan plan = client.PlanHit(core, bystanderHit, byOurGear);

        // Returning false skips the game's TakeDamage. Harmony still runs the postfix, with
        // __state left false.
        if (!plan.RunNative)
        {
            return false;
        }

        // The packet is built before the scaling step below, so it carries the unscaled
        // Multiplier.
        if (plan.Forward && core is not null && client.SendsHit(core, BlockedByOwnPosition(__instance, in hitInstance)))
        {
            client.SendHit(core, ToPacket(in hitInstance, __instance));
        }

        if (client.SharesHitEffect(core) && HasHitEffect(__instance, in hitInstance))
        {
            client.ShareHitEffect(core, ToEffect(in hitInstance, __instance.transform), byOurGear);
        }

        // Because hitInstance is passed by ref, the game's TakeDamage uses the scaled multiplier.
        // For example, a factor of 0.5 turns a multiplier of 1 into 0.5. __state tells the postfix
        // that scaling was applied.
        if (plan.Scale)
        {
            hitInstance.Multiplier *= client.ScaleFactor();
            __state = true;
        }

        return true;
    }

    /// <summary>
    /// Receives the prefix's __state, so it reports scaling only when the prefix actually changed
    /// the multiplier.
    /// </summary>
    private static void Postfix(HealthManager __instance, bool __state)
    {
        EnemySync.Client.AfterHit(EnemyRegistry.Get(__instance)?.Core, __state);
    }

    /// <summary>
    /// Runs even if the prefix or TakeDamage threw. Returning the exception unchanged lets it
    /// propagate as before.
    /// </summary>
    private static Exception? Finalizer(Exception? __exception)
    {
        EnemySync.Client.ExitTakeDamage();
        return __exception;
    }

    /// <summary>
    /// True only for a nail hit on an enemy flagged as immune to nail attacks.
    /// </summary>
    private static bool BlockedByOwnPosition(HealthManager hm, in HitInstance hit)
    {
        return hit.AttackType == AttackTypes.Nail && hm.immuneToNailAttacks;
    }

    /// <summary>
    /// Hazard and spike hits never share an effect. A hit with no damage still counts only when its
    /// effect type is WeakHit. Every other hit then depends on the enemy's immunity check.
    /// </summary>
    private static bool HasHitEffect(HealthManager hm, in HitInstance hit)
    {
        if (hit.AttackType is AttackTypes.Hazard or AttackTypes.Spikes)
        {
            return false;
        }

        if (hit.DamageDealt <= 0 && hit.HitEffectsType != EnemyHitEffectsProfile.EffectsTypes.WeakHit)
        {
            return false;
        }

        return !hm.IsImmuneTo(hit);
    }

    /// <summary>
    /// Enums are narrowed to bytes for the packet. SlashImpact stays false for weak hits, even
    /// among the four slash attack types.
    /// </summary>
    private static HitEffectPacket ToEffect(in HitInstance hit, Transform target)
    {
        bool slashType = hit.AttackType is AttackTypes.Nail or AttackTypes.Heavy
            or AttackTypes.NailBeam or AttackTypes.SharpShadow;

        return new HitEffectPacket
        {
            Direction = hit.GetActualDirection(target),
            AttackType = (byte)hit.AttackType,
            NailElement = (byte)hit.NailElement,
            EffectsType = (byte)hit.HitEffectsType,
            SlashImpact = slashType && hit.HitEffectsType != EnemyHitEffectsProfile.EffectsTypes.WeakHit,
            RageHit = hit.RageHit,
        };
    }

    /// <summary>
    /// Amount comes from the enemy's own damage scaling of the hit rather than the raw DamageDealt.
    /// Multiplier is the hit's value before the prefix applies any scale factor.
    /// </summary>
    private static DamagePacket ToPacket(in HitInstance hit, HealthManager hm)
    {
        return new DamagePacket
        {
            Amount = hm.ApplyDamageScaling(hit).DamageDealt,
            Direction = hit.GetActualDirection(hm.transform),
            Multiplier = hit.Multiplier,
            MagnitudeMultiplier = hit.MagnitudeMultiplier,
            StunDamage = hit.StunDamage,
            AttackType = (byte)hit.AttackType,
            NailElement = (byte)hit.NailElement,
            SpecialType = (ushort)hit.SpecialType,
            EffectsType = (byte)hit.HitEffectsType,
            CanWeakHit = hit.CanWeakHit,
            CriticalHit = hit.CriticalHit,
            NonLethal = hit.NonLethal,
        };
    }
}

/// <summary>
/// Shared by the three Die patches so every overload asks the client the same question; a false
/// result skips the death. Core is null for enemies the registry does not know.
/// </summary>
internal static class DeathGate
{
    public static bool AllowDie(HealthManager hm, float? direction, AttackTypes attackType,
        NailElements element)
    {
        EnemyCore? core = EnemyRegistry.Get(hm)?.Core;
        return EnemySync.Client.AllowDie(core, direction, (byte)attackType, (byte)element);
    }
}

[HarmonyPatch(typeof(HealthManager), nameof(HealthManager.Die), new[]
{
    typeof(float?), typeof(AttackTypes), typeof(NailElements), typeof(GameObject),
    typeof(bool), typeof(float), typeof(bool), typeof(bool)
})]
internal static class Patch_HealthManager_Die_Full
{
    private static bool Prefix(HealthManager __instance, float? attackDirection,
        AttackTypes attackType, NailElements nailElement)
        => DeathGate.AllowDie(__instance, attackDirection, attackType, nailElement);
}

[HarmonyPatch(typeof(HealthManager), nameof(HealthManager.Die), new[]
{
    typeof(float?), typeof(AttackTypes), typeof(bool)
})]
internal static class Patch_HealthManager_Die_Short
{
    // This overload takes no nail element, so None is forwarded.
    private static bool Prefix(HealthManager __instance, float? attackDirection,
        AttackTypes attackType)
        => DeathGate.AllowDie(__instance, attackDirection, attackType, NailElements.None);
}

[HarmonyPatch(typeof(HealthManager), nameof(HealthManager.Die), new[]
{
    typeof(float?), typeof(AttackTypes), typeof(bool), typeof(float)
})]
internal static class Patch_HealthManager_Die_Fling
{
    // Same as the short overload: no nail element is available, so None is sent.
    private static bool Prefix(HealthManager __instance, float? attackDirection,
        AttackTypes attackType)
        => DeathGate.AllowDie(__instance, attackDirection, attackType, NailElements.None);
}

[HarmonyPatch(typeof(HealthManager), "OnEnable")]
internal static class Patch_HealthManager_OnEnable
{
    /// <summary>
    /// Every HealthManager that becomes enabled, including ones activated after the scene loads, is
    /// handed to RuntimeSpawns.
    /// </summary>
    private static void Postfix(HealthManager __instance)
    {
        RuntimeSpawns.OnHealthManagerEnabled(__instance);
    }
}
