/*
 * Harmony prefixes on PlayMaker's Fsm. While sync is active, DoTransition is cancelled in two
 * cases: when FsmGate blocks it, after which FsmStateEnd is told of the refusal, or when HeroGate
 * refuses the event. Otherwise the original runs. EnterState always pushes the FSM for
 * RuntimeSpawns. A synced FSM also reports the entry to the client, opens a random-entry scope and
 * marks entering. Synced FSMs and sub-FSMs get a HeroStandIn scope. The Finalizer closes whatever
 * was opened and pops, even when the original throws.
 */
using System;
using EnemySyncRevamped.Client;
using HarmonyLib;
using HutongGames.PlayMaker;

namespace EnemySyncRevamped.Patches;

[HarmonyPatch(typeof(Fsm), "DoTransition")]
internal static class Patch_Fsm_DoTransition
{
    private static bool Prefix(Fsm __instance, FsmTransition transition, ref bool __result)
    {
        if (!EnemySync.Active)
            return true;
        // The transition is cancelled in place.

        if (FsmGate.ShouldBlock(__instance, transition))
        {
            FsmStateEnd.OnRefused(__instance);
        }
        else if (!HeroGate.RefusesEvent(__instance, transition))
        {
            return true;
        }

        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Fsm), "EnterState")]
internal static class Patch_Fsm_EnterState
{
    private static void Prefix(Fsm __instance, FsmState state, out FsmScope __state)
    {
        RuntimeSpawns.PushFsm(__instance);
        // Starting from default leaves every flag false, so when sync is off the Finalizer only
        // pops the FSM that was pushed above.
        __state = default;
        if (!EnemySync.Active || state == null)
            return;

        if (FsmGate.TryGetSynced(__instance, out var core, out var slot))
        {
            uint id = EnemySync.Client.OnFsmEnteringState(core, slot, state.Name);
            EnemySync.Client.Random.BeginEntry(slot, id);
            __state.Random = true;
            __state.PreviousEntering = FsmStateEnd.BeginEntering(__instance);
            __state.Entering = true;
        }
        else if (!__instance.IsSubFsm)
        {
            return;
        }

        __state.Hero = HeroStandIn.Begin(__instance, state, true);
    }

    private static Exception Finalizer(Exception __exception, FsmScope __state)
    {
        HeroStandIn.End(__state.Hero);
        if (__state.Random)
            EnemySync.Client.Random.EndEntry();
        if (__state.Entering)
            FsmStateEnd.EndEntering(__state.PreviousEntering);
        RuntimeSpawns.PopFsm();
        return __exception;
    }
}
