/*
 * Feeds the game's room randomness from RoomLuck so that players roll the same layouts. Group
 * picks are refreshed when time passes, and the scene's seeded random is replaced when scene
 * references are set. Each random-child or maze routine is wrapped: a prefix opens a RoomLuck
 * scope and a finalizer ends it, so the scope closes even when the wrapped method throws.
 */
using System;
using EnemySyncRevamped.Client;
using HarmonyLib;
using UnityEngine;

namespace EnemySyncRevamped.Patches;

[HarmonyPatch(typeof(GameManager), "TimePasses")]
internal static class Patch_GameManager_TimePasses
{
    private static void Postfix()
    {
        if (!EnemySync.Active)
        {
            return;
        }

        // Groups are picked before the visitor is told of the roll, so OnRolled sees the new
        // picks. Errors are logged once under a single key and kept from reaching the game's
        // caller.
        try
        {
            RoomLuck.PickGroups();
            EnemySync.Client.Visitor.OnRolled();
        }
        catch (Exception error)
        {
            Log.ErrorOnce("time-passes", error);
        }
    }
}

[HarmonyPatch(typeof(GameManager), "SetupSceneRefs")]
internal static class Patch_GameManager_SetupSceneRefs
{
    private static void Postfix(GameManager __instance)
    {
        // A null result leaves the game's own scene random in place.
        System.Random? random = RoomLuck.ForScene(__instance.sceneName);
        if (random != null)
        {
            __instance.SceneSeededRandom = random;
        }
    }
}

[HarmonyPatch(typeof(ActivateRandomChild), "DoActivateRandomChildren")]
internal static class Patch_ActivateRandomChild
{
    private static void Prefix(ActivateRandomChild __instance, out bool __state)
    {
        // Begin reports whether it opened a scope. End is called only in that case, so a declined
        // Begin is never matched by an End.
        __state = RoomLuck.Begin(__instance.transform, null);
    }

    private static Exception? Finalizer(Exception? __exception, bool __state)
    {
        if (__state)
        {
            RoomLuck.End();
        }

        return __exception;
    }
}

[HarmonyPatch(typeof(HutongGames.PlayMaker.Actions.GetRandomChild), "DoGetRandomChild")]
internal static class Patch_GetRandomChild
{
    private static void Prefix(HutongGames.PlayMaker.Actions.GetRandomChild __instance, out bool __state)
    {
        GameObject target = __instance.Fsm.GetOwnerDefaultTarget(__instance.gameObject);
        // A missing owner target means no scope is opened.
        __state = target != null && RoomLuck.Begin(target.transform, __instance.Fsm);
    }

    private static Exception? Finalizer(Exception? __exception, bool __state)
    {
        if (__state)
        {
            RoomLuck.End();
        }

        return __exception;
    }
}

[HarmonyPatch(typeof(ActivateRandomChildren), "OnEnable")]
internal static class Patch_ActivateRandomChildren
{
    private static void Prefix(ActivateRandomChildren __instance, out RoomLuck.Swap? __state)
    {
        // The Swap returned here, possibly null, goes back unchanged to EndScenePick, which runs
        // whether or not the original threw.
        __state = RoomLuck.BeginScenePick(__instance, __instance.transform);
    }

    private static Exception? Finalizer(Exception? __exception, RoomLuck.Swap? __state)
    {
        RoomLuck.EndScenePick(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(HutongGames.PlayMaker.Actions.GetRandomChildSceneSeed), "OnEnter")]
internal static class Patch_GetRandomChildSceneSeed
{
    private static void Prefix(HutongGames.PlayMaker.Actions.GetRandomChildSceneSeed __instance,
        out RoomLuck.Swap? __state)
    {
        GameObject target = __instance.Fsm.GetOwnerDefaultTarget(__instance.Parent);
        // A missing parent target yields null, which EndScenePick still receives.
        __state = target != null ? RoomLuck.BeginScenePick(__instance, target.transform) : null;
    }

    private static Exception? Finalizer(Exception? __exception, RoomLuck.Swap? __state)
    {
        RoomLuck.EndScenePick(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(MazeController), "Activate")]
internal static class Patch_MazeController_Activate
{
    private static void Prefix(MazeController __instance, out bool __state)
    {
        // Uses the same Begin/End pairing as the random-child patches, applied to the maze
        // controller.
        __state = RoomLuck.BeginMaze(__instance);
    }

    private static Exception? Finalizer(Exception? __exception, bool __state)
    {
        if (__state)
        {
            RoomLuck.End();
        }

        return __exception;
    }
}
