/*
 * Turns health managers that the game enables at runtime into tracked spawns, and builds local
 * copies of spawns announced by others. PushFsm and PopFsm keep a stack of running FSMs, so
 * OnHealthManagerEnabled can queue each new health manager with the innermost FSM as its source.
 * ProcessQueue later lifts each entry to its topmost unregistered HealthManager ancestor, derives
 * a spawner id and hands the spawn to EnemySync.Client.Spawns. CreateForNetwork reuses an inactive
 * copy in the active scene before cloning a loaded one.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EnemySyncRevamped.Client
{
    /// <summary>
    /// Enemies the game creates while playing. The executing PlayMaker FSMs are kept on a stack
    /// so a health manager that gets enabled can be matched to what spawned it; new ones are
    /// queued and handed to the spawn tracker once their scene is loaded.
    /// </summary>
    internal static class RuntimeSpawns
    {
        private static readonly List<Fsm> ExecutingFsms = new List<Fsm>();
        private static readonly List<(HealthManager Hm, Fsm Source)> Queue = new List<(HealthManager, Fsm)>();
        private static readonly Dictionary<PlayMakerFSM, uint> SceneSpawnerKeys = new Dictionary<PlayMakerFSM, uint>();

        public static IReadOnlyList<Fsm> ExecutingStack => ExecutingFsms;

        public static void PushFsm(Fsm fsm)
        {
            ExecutingFsms.Add(fsm);
        }

        public static void PopFsm()
        {
            // A pop with nothing pushed is ignored rather than throwing.
            if (ExecutingFsms.Count > 0) ExecutingFsms.RemoveAt(ExecutingFsms.Count - 1);
        }

        public static void OnHealthManagerEnabled(HealthManager hm)
        {
            if (!EnemySync.Active || hm == null) return;
            SyncedEnemy existing = EnemyRegistry.Get(hm);
            // An already registered health manager is requeued only when it is a runtime-spawned
            // root that was dead when disabled. Its old group is unregistered first, so it can be
            // matched as a new spawn. Any other registered one is ignored.
            if (existing != null)
            {
                if (existing.Core.IsRuntimeSpawn && existing.Core.IsRoot && existing.Core.WasDeadWhenDisabled)
                    EnemyRegistry.UnregisterRuntimeGroup(existing);
                else
                    return;
            }

            // The top of the stack is the FSM running right now. It is null when the enable
            // happened outside any FSM.
            Fsm source = ExecutingFsms.Count > 0 ? ExecutingFsms[ExecutingFsms.Count - 1] : null;
            Queue.Add((hm, source));
        }

        public static void ProcessQueue()
        {
            if (Queue.Count == 0) return;
            // The queue is copied and cleared first because entries whose scene is not loaded are
            // re-added during the loop and wait for a later call. With sync off, every pending
            // entry is dropped.
            var pending = Queue.ToArray();
            Queue.Clear();
            if (!EnemySync.Active) return;

            foreach ((HealthManager hm, Fsm source) in pending)
            {
                if (hm == null || !hm.gameObject.activeInHierarchy || EnemyRegistry.IsRegistered(hm)) continue;
                if (!hm.gameObject.scene.isLoaded)
                {
                    Queue.Add((hm, source));
                    continue;
                }

                HealthManager root = hm;
                // Walks the whole parent chain, stopping at the first registered ancestor. With A
                // > B > C, where A and C have health managers and C was enabled, the root is A
                // when A is unregistered and C when A is registered.
                for (Transform parent = hm.transform.parent; parent != null; parent = parent.parent)
                {
                    HealthManager parentHm = parent.GetComponent<HealthManager>();
                    if (parentHm == null) continue;
                    if (EnemyRegistry.IsRegistered(parentHm)) break;
                    root = parentHm;
                }
                if (EnemyRegistry.IsRegistered(root)) continue;

                // Id 0 with no owner marks a spawn without a source FSM. An FSM on a registered
                // enemy gives that enemy's id; any other FSM gives a hash of its scene path and
                // name.
                uint id = 0;
                EnemyCore owner = null;
                if (source != null && source.Owner is PlayMakerFSM fsm && fsm != null)
                {
                    if (EnemyRegistry.TryGetFsm(fsm, out owner, out _)) id = owner.Id;
                    else id = SceneSpawnerKey(fsm);
                }

                string prefabName = SpawnTracker.NormalizePrefabName(root.gameObject.name);
                EnemySync.Client.Spawns.OnSpawned(id, owner, prefabName, new Spawned(root));
            }
        }

        private static uint SceneSpawnerKey(PlayMakerFSM fsm)
        {
            if (SceneSpawnerKeys.TryGetValue(fsm, out uint key)) return key;

            Scene scene = fsm.gameObject.scene;
            GameObject[] roots = scene.IsValid() ? scene.GetRootGameObjects() : null;
            key = Fnv1a.Hash(EnemyRegistry.BuildKey(scene.name, fsm.transform, roots, null) + ":" + fsm.FsmName);
            // The cache is emptied whole once it passes 2048 entries, so its size stays bounded.
            if (SceneSpawnerKeys.Count > 2048) SceneSpawnerKeys.Clear();
            SceneSpawnerKeys[fsm] = key;
            return key;
        }

        public static void Reset()
        {
            Queue.Clear();
            SceneSpawnerKeys.Clear();
        }

        /// <summary>
        /// Creates an enemy of the given kind at a position for a spawn announced over the network:
        /// an unused inactive copy in the active scene is taken first, otherwise a loaded one is cloned.
        /// </summary>
        public static ISpawnedEnemy CreateForNetwork(uint prefabHash, float x, float y)
        {
            HealthManager pooled = null;
            HealthManager template = null;
            int templateRank = int.MaxValue;
            Scene active = SceneManager.GetActiveScene();

            // FindObjectsOfTypeAll also returns inactive objects and prefab assets outside any
            // scene. Candidates match by the hash of their normalized name.
            foreach (HealthManager candidate in Resources.FindObjectsOfTypeAll<HealthManager>())
            {
                if (candidate == null) continue;
                GameObject obj = candidate.gameObject;
                if (Fnv1a.Hash(SpawnTracker.NormalizePrefabName(obj.name)) != prefabHash) continue;

                // Only the first inactive, unregistered, living match in the active scene whose
                // parent is missing or active is taken as pooled.
                if (obj.scene.IsValid() && obj.scene == active && pooled == null && !obj.activeSelf
                    && !EnemyRegistry.IsRegistered(candidate) && !candidate.GetIsDead()
                    && (obj.transform.parent == null || obj.transform.parent.gameObject.activeInHierarchy))
                {
                    pooled = candidate;
                    continue;
                }

                // Rank 0 is an asset outside any scene, 1 is an inactive scene object and 2 is an
                // active one. The lowest wins, and ties keep the first one seen.
                int rank = !obj.scene.IsValid() ? 0 : !obj.activeSelf ? 1 : 2;
                if (rank < templateRank)
                {
                    template = candidate;
                    templateRank = rank;
                }
            }

            GameObject spawned;
            if (pooled != null)
            {
                spawned = pooled.gameObject;
                // Keeps the pooled object's own z, so only x and y come from the network.
                spawned.transform.position = new Vector3(x, y, spawned.transform.position.z);
                spawned.SetActive(true);
            }
            else if (template != null)
            {
                GameObject source = template.gameObject;
                spawned = UnityEngine.Object.Instantiate(source, new Vector3(x, y, source.transform.position.z), source.transform.rotation);
                // A clone that landed in another scene is moved into the active one.
                if (active.IsValid() && spawned.transform.parent == null && spawned.scene != active)
                    SceneManager.MoveGameObjectToScene(spawned, active);
                if (!spawned.activeSelf) spawned.SetActive(true);
            }
            else
            {
                Log.Verbose("No enemy of kind " + prefabHash + " loaded; cannot create the owner's spawn yet");
                return null;
            }

            HealthManager hm = spawned.GetComponent<HealthManager>();
            return hm != null && spawned.activeInHierarchy ? new Spawned(hm) : null;
        }

        private sealed class Spawned : ISpawnedEnemy
        {
            private readonly HealthManager _hm;

            public Spawned(HealthManager hm)
            {
                _hm = hm;
            }

            /// <summary>
            /// This is rechecked at Register, so a destroyed, inactive or since-registered enemy
            /// returns null instead of being registered twice.
            /// </summary>
            public bool IsValid => _hm != null && _hm.gameObject.activeInHierarchy && !EnemyRegistry.IsRegistered(_hm);

            public EnemyCore Register(uint id, string key)
            {
                return IsValid ? EnemyRegistry.RegisterHierarchy(_hm, id, key) : null;
            }

            public void Discard()
            {
                if (_hm == null) return;
                SyncedEnemy se = EnemyRegistry.Get(_hm);
                // Only a root unregisters its group; the object is deactivated either way.
                if (se != null && se.Core.IsRoot) EnemyRegistry.UnregisterRuntimeGroup(se);
                _hm.gameObject.SetActive(false);
            }
        }
    }
}
