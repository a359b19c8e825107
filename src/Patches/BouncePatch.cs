/*
 * Makes a teammate's nail strikes on bounce objects reach the game as Generic hits instead of Nail
 * hits.
 */
using EnemySyncRevamped.Client;
using HarmonyLib;

namespace EnemySyncRevamped.Patches;

[HarmonyPatch(typeof(BounceBalloon), "Hit")]
internal static class Patch_BounceBalloon_Hit
{
    private static void Prefix(ref HitInstance damageInstance)
    {
        if (damageInstance.AttackType == AttackTypes.Nail && Players.IsRemotePlayerObject(damageInstance.Source))
        {
            damageInstance.AttackType = AttackTypes.Generic;
        }
    }
}

[HarmonyPatch(typeof(BouncePod), "Hit")]
internal static class Patch_BouncePod_Hit
{
    private static bool Prefix(BouncePod __instance, ref HitInstance damageInstance,
        ref IHitResponder.HitResponse __result)
    {
        // Anything that is not a teammate's nail hit runs the original unchanged.
        if (damageInstance.AttackType != AttackTypes.Nail || !Players.IsRemotePlayerObject(damageInstance.Source))
        {
            return true;
        }

        // While the pod is harpoon-hooked, a teammate's nail hit is dropped entirely with a None
        // response instead of being retyped.
        if (__instance.isHarpoonHooked)
        {
            __result = IHitResponder.Response.None;
            return false;
        }

        damageInstance.AttackType = AttackTypes.Generic;
        return true;
    }
}
