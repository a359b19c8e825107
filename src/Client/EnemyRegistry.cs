/*
 * Gives each HealthManager a SyncedEnemy with an id and key, and each PlayMakerFSM under a group
 * root a slot, and keeps both in lookup maps. Scene enemies are keyed by scene name and their path
 * from the scene root. Spawned trees are keyed under the spawn id. FSMs are registered only after
 * every manager in the scan has been added, so a guard FSM can find its owner. Scene unloads drop
 * entries whose objects Unity has destroyed.
 */
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;

namespace EnemySyncRevamped.Client;

/// <summary>
/// Figures out which health managers are real local enemies: persistent ones have a
/// stable path from the scene root, and runtime-spawned ones inherit a key from the
/// network record that spawned them.
/// </summary>
internal static class EnemyRegistry
{
    private static readonly Dictionary<HealthManager, SyncedEnemy> ByHealthManager = new();
    private static readonly Dictionary<PlayMakerFSM, (EnemyCore root, FsmSlot slot)> ByFsm = new();

    public static void Init()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        try
        {
            RegisterScene(scene);
        }
        catch (System.Exception e) // a scan that blows up must not leave the scene without networking
        {
            Log.ErrorOnce("register-" + scene.name, e);
        }
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        // Destroyed objects compare equal to null, so their entries are collected first and
        // removed after the loop, because a dictionary cannot change while it is enumerated.
        List<HealthManager> dead = null;
        foreach (var pair in ByHealthManager)
        {
            if (pair.Key == null || pair.Value == null)
            {
                dead ??= new List<HealthManager>();
                dead.Add(pair.Key);
            }
        }
        if (dead != null)
        {
            foreach (var hm in dead)
            {
                // The SyncedEnemy may be destroyed while its Core is still held, so the core is
                // unregistered from the client before the entry goes.
                if (ByHealthManager.TryGetValue(hm, out var enemy) && enemy is not null && enemy.Core != null)
                    EnemySync.Client.Unregister(enemy.Core);
                ByHealthManager.Remove(hm);
            }
        }

        List<PlayMakerFSM> deadFsm = null;
        foreach (var pair in ByFsm)
            if (pair.Key == null) (deadFsm ??= new List<PlayMakerFSM>()).Add(pair.Key);
        if (deadFsm != null)
            foreach (var fsm in deadFsm) ByFsm.Remove(fsm);
    }

    /// <summary>Checks a newly active scene for health managers that need network identity.</summary>
    public static void RegisterScene(Scene scene)
    {
        if (!scene.IsValid() || !scene.isLoaded) return;

        // One allocator serves every root in this scan.
        var allocator = new IdAllocator();
        var roots = scene.GetRootGameObjects();
        var newlyRegistered = new List<SyncedEnemy>();

        foreach (var root in roots)
        {
            if (root == null) continue;
            // GetComponentsInChildren lists parents before their children, so FindGroupRoot below
            // finds an ancestor already added. Inactive objects are included.
            var managers = root.GetComponentsInChildren<HealthManager>(true);
            foreach (var hm in managers)
            {
                if (hm == null || ByHealthManager.ContainsKey(hm)) continue;
                var key = BuildKey(scene.name, hm.transform, roots, null);
                var enemy = AddEnemy(hm, allocator.Allocate(key), key, scene.name, FindGroupRoot(hm));
                // Only group roots are kept, because RegisterFsms on a root collects every FSM in
                // its whole tree.
                if (enemy.IsRoot) newlyRegistered.Add(enemy);
            }
        }

        foreach (var enemy in newlyRegistered) RegisterFsms(enemy);

        if (newlyRegistered.Count > 0)
        {
            Log.Verbose("Registered enemies in scene '" + scene.name + "'");
            // The client is asked to replay its early packets only when this scan added something.
            EnemySync.Client.ReplayEarlyPackets();
        }
    }

    /// <summary>Registers a spawned enemy tree; deterministic children are numbered auto-0...</summary>
    public static EnemyCore RegisterHierarchy(HealthManager rootHm, uint id, string key)
    {
        if (rootHm == null || ByHealthManager.ContainsKey(rootHm)) return null;

        var root = AddEnemy(rootHm, id, key, rootHm.gameObject.scene.name, null);
        var allocator = new IdAllocator();
        foreach (var hm in rootHm.GetComponentsInChildren<HealthManager>(true))
        {
            if (hm == null || hm == rootHm || ByHealthManager.ContainsKey(hm)) continue;
            // Child keys are the spawn id as eight hex digits, then the path below the spawned
            // root, so id 26 gives "0000001a/..."; with no registered ancestor group, the spawned
            // root is the group.
            var childKey = id.ToString("x8") + "/" + BuildKey(string.Empty, hm.transform, null, rootHm.transform);
            AddEnemy(hm, allocator.Allocate(childKey), childKey, root.SceneName, FindGroupRoot(hm) ?? root);
        }
        RegisterFsms(root);
        return root.Core;
    }

    private static SyncedEnemy AddEnemy(HealthManager hm, uint id, string key, string sceneName, SyncedEnemy groupRoot)
    {
        var enemy = hm.gameObject.GetComponent<SyncedEnemy>();
        // An existing SyncedEnemy is reused only when it is already bound to this manager;
        // otherwise another one is added.
        if (enemy == null || enemy.Hm != hm) enemy = hm.gameObject.AddComponent<SyncedEnemy>();
        enemy.Init(id, key, sceneName, hm, groupRoot);
        ByHealthManager[hm] = enemy;
        return enemy;
    }

    /// <summary>The nearest already-registered ancestor enemy of hm, if any.</summary>
    private static SyncedEnemy FindGroupRoot(HealthManager hm)
    {
        var parent = hm.transform.parent;
        // The search starts at the parent so hm cannot match itself. The result is the top of that
        // ancestor's group, through Core.Root.Tag, so nested enemies all join one group.
        var parentHm = parent != null ? parent.GetComponentInParent<HealthManager>(true) : null;
        return parentHm != null && ByHealthManager.TryGetValue(parentHm, out var root) && root != null
            ? root.Core.Root.Tag as SyncedEnemy
            : null;
    }

    private static void RegisterFsms(SyncedEnemy root)
    {
        var allocator = new IdAllocator();
        var slots = new List<FsmSlot>();
        var components = new List<PlayMakerFSM>();

        foreach (var fsm in root.GetComponentsInChildren<PlayMakerFSM>(true))
        {
            // Strong hitbox FSMs get no slot. A guard FSM only sets HasHeroGuard on its own enemy
            // and gets no slot either.
            if (fsm == null || IsStrongHitbox(fsm)) continue;

            if (IsHeroGuard(fsm))
            {
                var guardEnemy = Get(fsm.GetComponent<HealthManager>()); // may not be registered yet
                if (guardEnemy != null) guardEnemy.Core.HasHeroGuard = true;
                continue;
            }

            // The key is the path relative to the root plus ":" and the FSM name, so two FSMs on
            // one object stay apart.
            var key = BuildKey(string.Empty, fsm.transform, null, root.transform) + ":" + fsm.FsmName;
            var slot = new FsmSlot(new PlayMakerFsmHandle(fsm), allocator.Allocate(key));
            slots.Add(slot);
            components.Add(fsm);
            ByFsm[fsm] = (root.Core, slot);
        }

        // FsmComponents is kept so Unregister can find this root's entries in ByFsm.
        root.Core.SetFsms(slots.ToArray());
        root.FsmComponents = components.ToArray();
    }

    /// <summary>A boss's weak point follows the hits of its owner boss; never synchronized.</summary>
    private static bool IsHeroGuard(PlayMakerFSM fsm)
    {
        try
        {
            var states = fsm.Fsm?.States;
            if (states == null || states.Length == 0) return false;

            var calls = new List<(string action, string message)>();
            foreach (var state in states)
            {
                var data = state?.ActionData;
                // A single state without action data means the whole FSM is not a guard.
                if (data == null) return false;
                var parameters = data.functionCallParams;
                var paramIndex = 0;
                foreach (var typeName in data.ActionNames)
                {
                    // Keeps the short action name after the last dot: "A.B.SendMessage" gives
                    // "SendMessage".
                    var action = typeName.Substring(typeName.LastIndexOf('.') + 1);
                    string message = null;
                    if (action == "SendMessage")
                        message = parameters != null && paramIndex < parameters.Count ? parameters[paramIndex++]?.FunctionName : null;
                    calls.Add((action, message));
                }
            }
            return HeroGuards.IsHeroGuard(calls);
        }
        catch (System.Exception e)
        {
            // An FSM that cannot be read counts as no guard, so it is still synced.
            Log.Verbose("Could not read FSM '" + fsm.FsmName + "': " + e.Message);
            return false;
        }
    }

    public static bool IsStrongHitbox(PlayMakerFSM fsm)
    {
        // Judged by the template's name
        var template = fsm.FsmTemplate;
        return template != null && HeroAttacks.IsStrongHitbox(template.name);
    }

    /// <summary>Path suffix from target up to (but excluding) stopAt, or to the scene root.</summary>
    public static string BuildKey(string prefix, Transform target, GameObject[] sceneRoots, Transform stopAt)
    {
        var segments = new List<string>();
        var current = target;
        // Walks up until stopAt, which is left out, or past the top, then reverses the segments so
        // the key reads from the outer object down to the target.
        while (current != null && current != stopAt)
        {
            segments.Add(EntityKeys.Segment(current.name, SameNameIndex(current, sceneRoots)));
            current = current.parent;
        }

        segments.Reverse();
        return EntityKeys.Key(prefix, segments);
    }

    /// <summary>
    /// Counts earlier siblings with the same name, so the third "Bat" under one parent gets 2. A
    /// top-level object counts earlier scene roots instead, or gets 0 when no roots are given.
    /// </summary>
    private static int SameNameIndex(Transform t, GameObject[] sceneRoots)
    {
        var index = 0;
        var name = t.name;
        var parent = t.parent;

        if (parent == null)
        {
            if (sceneRoots == null) return 0;
            foreach (var root in sceneRoots)
            {
                if (root == null) continue;
                if (root.transform == t) break;
                if (root.name == name) index++;
            }
            return index;
        }

        var siblingIndex = t.GetSiblingIndex();
        for (var i = 0; i < siblingIndex; i++)
            if (parent.GetChild(i).name == name) index++;
        return index;
    }

    /// <summary>
    /// An entry whose Core has been cleared counts as unregistered.
    /// </summary>
    public static SyncedEnemy Get(HealthManager hm) =>
        hm != null && ByHealthManager.TryGetValue(hm, out var enemy) && enemy != null && enemy.Core != null
            ? enemy
            : null;

    public static bool IsRegistered(HealthManager hm) => Get(hm) != null;

    public static bool TryGetFsm(PlayMakerFSM fsm, out EnemyCore root, out FsmSlot slot)
    {
        root = null; slot = null;
        if (fsm == null || !ByFsm.TryGetValue(fsm, out var entry)) return false;
        root = entry.root; slot = entry.slot;
        return true;
    }

    public static void Unregister(SyncedEnemy enemy)
    {
        if (enemy.Hm != null && ByHealthManager.TryGetValue(enemy.Hm, out var cached) && cached == enemy)
            ByHealthManager.Remove(enemy.Hm);

        var core = enemy.Core;
        if (core == null) return;
        // Only a root owns ByFsm entries, and only entries still pointing at this core are
        // removed.
        if (core.IsRoot)
            foreach (var fsm in enemy.FsmComponents)
                if (fsm != null && ByFsm.TryGetValue(fsm, out var entry) && entry.root == core)
                    ByFsm.Remove(fsm);
        EnemySync.Client.Unregister(core);
    }

    /// <summary>Spawn handlers call this before a server-confirmed owner is applied.</summary>
    public static void UnregisterAllRuntime()
    {
        // The loop runs over a copy so the client's root collection can change while groups are
        // removed.
        foreach (var core in new List<EnemyCore>(EnemySync.Client.Roots))
        {
            if (!core.IsRuntimeSpawn) continue;
            if (core.Tag is SyncedEnemy root && root != null) UnregisterRuntimeGroup(root);
        }
    }

    /// <summary>
    /// Runtime parent and children share one lifetime. Removing a whole spawn must also remove a
    /// synchronized child that happens to live in another scene.
    /// </summary>
    public static void UnregisterRuntimeGroup(SyncedEnemy root)
    {
        if (root.Core == null || !root.Core.IsRoot) return;
        // Children are unregistered and have their Core cleared before the root, over a copy of
        // Members.
        foreach (var core in root.Core.Members.ToArray())
        {
            if (core.Tag is SyncedEnemy enemy && enemy != root)
            {
                Unregister(enemy);
                enemy.Core = null;
            }
        }
        Unregister(root);
        root.Core = null;
    }
}
