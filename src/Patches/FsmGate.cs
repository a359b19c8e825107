/*
 * FsmUpdateScope is shared by the UpdateState, FixedUpdateState and LateUpdateState patches. Begin
 * pushes the FSM for RuntimeSpawns. For a synced FSM it opens a random update scope, and for
 * synced FSMs and sub-FSMs it also opens a HeroStandIn scope. End runs as a Harmony Finalizer, so
 * it closes these scopes and pops even when the original throws. A separate transpiler rewrites
 * ActivateActions and CheckAllActionsFinished so that their state-change check calls
 * FsmStateEnd.SwitchingOrEnded.
 */
using System;
using EnemySyncRevamped.Client;
using EnemySyncRevamped.Core.Client;
using HarmonyLib;
using HutongGames.PlayMaker;

namespace EnemySyncRevamped.Patches;

internal static class FsmUpdateScope
{
    public static void Begin(Fsm fsm, FsmState state, out FsmScope scope)
    {
        // The push comes before any early return, so the PopFsm in End always has a matching
        // entry.
        RuntimeSpawns.PushFsm(fsm);
        // A default scope makes End close only what Begin actually opened.
        scope = default;
        if (!EnemySync.Active)
            return;
        if (FsmGate.TryGetSynced(fsm, out _, out var slot))
        {
            EnemySync.Client.Random.BeginUpdate(slot);
            scope.Random = true;
        }
        else if (!fsm.IsSubFsm)
        {
            return;
        }

        scope.Hero = HeroStandIn.Begin(fsm, state, false);
    }

    /// <summary>
    /// Returning the received exception lets Harmony rethrow it unchanged, or continue normally
    /// when it is null.
    /// </summary>
    public static Exception End(Exception exception, FsmScope scope)
    {
        HeroStandIn.End(scope.Hero);
        if (scope.Random)
            EnemySync.Client.Random.EndUpdate();
        RuntimeSpawns.PopFsm();
        return exception;
    }
}

[HarmonyPatch(typeof(Fsm), "UpdateState")]
internal static class Patch_Fsm_UpdateState
{
    private static void Prefix(Fsm __instance, FsmState state, out FsmScope __state) =>
        FsmUpdateScope.Begin(__instance, state, out __state);

    private static Exception Finalizer(Exception __exception, FsmScope __state) =>
        FsmUpdateScope.End(__exception, __state);
}

[HarmonyPatch(typeof(Fsm), "FixedUpdateState")]
internal static class Patch_Fsm_FixedUpdateState
{
    private static void Prefix(Fsm __instance, FsmState state, out FsmScope __state) =>
        FsmUpdateScope.Begin(__instance, state, out __state);

    private static Exception Finalizer(Exception __exception, FsmScope __state) =>
        FsmUpdateScope.End(__exception, __state);
}

[HarmonyPatch(typeof(Fsm), "LateUpdateState")]
internal static class Patch_Fsm_LateUpdateState
{
    private static void Prefix(Fsm __instance, FsmState state, out FsmScope __state) =>
        FsmUpdateScope.Begin(__instance, state, out __state);

    private static Exception Finalizer(Exception __exception, FsmScope __state) =>
        FsmUpdateScope.End(__exception, __state);
}

[HarmonyPatch]
internal static class Patch_FsmState_StopsWhereTheOwnerLeft
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(FsmState), "ActivateActions");
        yield return AccessTools.Method(typeof(FsmState), "CheckAllActionsFinished");
    }

    // Replaces the state-change check with FsmStateEnd.SwitchingOrEnded and
    // leaves the rest of the method untouched.
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
        System.Reflection.MethodBase __originalMethod)
    {
        var leaving = AccessTools.PropertyGetter(typeof(Fsm), "IsSwitchingState");
        var orEnded = AccessTools.Method(typeof(FsmStateEnd), nameof(FsmStateEnd.SwitchingOrEnded));
        int replaced = 0;
        foreach (var instruction in instructions)
        {
            if ((instruction.opcode == System.Reflection.Emit.OpCodes.Call
                 || instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt)
                && instruction.operand is System.Reflection.MethodInfo target
                && target == leaving)
            {
                // The Fsm reference pushed for the getter stays on the stack as the argument to
                // the static replacement, which is why the opcode is forced to Call.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = orEnded;
                replaced++;
            }
            yield return instruction;
        }

        // The rewrite is kept either way. For example, two matches are both replaced and then this
        // warning is logged.
        if (replaced != 1)
            Log.Warn($"FsmState.{__originalMethod.Name}: expected one state-change check, found {replaced}");
    }
}
