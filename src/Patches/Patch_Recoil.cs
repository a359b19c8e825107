/*
 * Lets the sync client veto enemy knockback. All three recoil entry points share one check: it
 * always allows recoil while sync is inactive, and otherwise asks the client, passing the enemy's
 * registered core or null when there is none.
 */
using EnemySyncRevamped.Client;
using HarmonyLib;
using UnityEngine;

namespace EnemySyncRevamped.Patches;

[HarmonyPatch(typeof(Recoil))]
internal static class Patch_Recoil
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(Recoil.RecoilByDirection))]
    private static bool ByDirection(Recoil __instance) => Allow(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Recoil.RecoilByDamage))]
    private static bool ByDamage(Recoil __instance) => Allow(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Recoil.RecoilDirectly))]
    private static bool Directly(Recoil __instance) => Allow(__instance);

    private static bool Allow(Recoil recoil)
    {
        if (!EnemySync.Active)
        {
            return true;
        }

        return EnemySync.Client.AllowKnockback(EnemyRegistry.Get(recoil.GetComponent<HealthManager>())?.Core);
    }
}
