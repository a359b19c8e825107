/*
 * Feeds the room's shared seed into the game's own random choices. PickGroups writes enemy group
 * choices straight into PlayerData. Begin and BeginMaze open a seeded entry on
 * EnemySync.Client.Random that End closes, and BeginScenePick swaps GameManager.SceneSeededRandom
 * until EndScenePick restores it. A Begin that returns true, or a non-null Swap, needs its
 * matching end call.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EnemySyncRevamped.Client
{
    internal static class RoomLuck
    {
        private static SharedLuck Luck => EnemySync.Client.Luck;

        public static void PickGroups()
        {
            PlayerData pd = PlayerData.instance;
            if (!EnemySync.Active || !Luck.Active || pd == null) return;
            pd.pilgrimGroupBonegrave = Luck.Pick("pilgrimGroupBonegrave", 1, 3);
            pd.enemyGroupAnt04 = Luck.Pick("enemyGroupAnt04", 1, 3);
            pd.mapperFightGroup = Luck.Pick("mapperFightGroup", 1, 2);
            int chance = Luck.Pick("halfwayCrowEnemyGroup", 1, 99);
            // The thresholds map the roll to a group: 45 gives 2, 75 gives 1 and 95 gives 3.
            pd.halfwayCrowEnemyGroup = chance <= 60 ? 2 : chance <= 90 ? 1 : 3;
        }

        public static System.Random ForScene(string scene)
        {
            // Each call creates a fresh generator, so every call for the same scene yields the
            // same sequence. The result is null when sync is off or the scene name is empty.
            return !EnemySync.Active || !Luck.Active || string.IsNullOrEmpty(scene)
                ? null : new System.Random((int)Luck.Seed(scene, 0));
        }

        private static readonly ConditionalWeakTable<Fsm, Count> Picks = new ConditionalWeakTable<Fsm, Count>();

        private sealed class Count
        {
            public int Value;
        }

        public static bool Begin(Transform parent, Fsm fsm)
        {
            // Any failure is logged once and returns false, so the caller will not call End.
            try
            {
                if (!EnemySync.Active || !Luck.Active || EnemySync.Client.Random.InSeededState) return false;
                // Seeds only when no seeded entry is already open, and only for an object with a
                // HealthManager below it but none on itself or above it. Both Unity lookups
                // include the object itself.
                if (parent.GetComponentInChildren<HealthManager>(true) == null
                    || parent.GetComponentInParent<HealthManager>(true) != null) return false;

                string key = EnemyRegistry.BuildKey(parent.gameObject.scene.name, parent, null, null);
                // Weak keys let a counter disappear with its FSM. The post-increment gives an
                // FSM's first pick serial 0 and its third pick serial 2, so the nth pick of the
                // same FSM gets the same seed in every game. Without an FSM the serial is always
                // 0.
                int serial = fsm != null ? Picks.GetOrCreateValue(fsm).Value++ : 0;
                EnemySync.Client.Random.BeginEntry(null, Luck.Seed(key, serial));
                return true;
            }
            catch (Exception e) { Log.ErrorOnce("room-luck", e); return false; }
        }

        public static void End()
        {
            EnemySync.Client.Random.EndEntry();
        }

        internal sealed class Swap
        {
            public System.Random Original;
        }

        public static Swap BeginScenePick(object picker, Transform place)
        {
            try
            {
                GameManager gm = GameManager.instance;
                if (!EnemySync.Active || gm == null || place == null) return null;
                Vector3 at = place.position;
                // The identity is the place's path plus its position in tenths. An x of 12.34
                // rounds to 123, so pickers at the same spot under the same path share one
                // identity.
                string identity = EnemyRegistry.BuildKey(string.Empty, place, null, null)
                    + "@" + Mathf.RoundToInt(at.x * 10f) + "," + Mathf.RoundToInt(at.y * 10f);
                System.Random seeded = EnemySync.Client.SceneLuck.For(picker, place.gameObject.scene.name, identity);
                if (seeded == null) return null;
                // The previous generator is kept so EndScenePick can restore it. A null Swap means
                // nothing was swapped, and EndScenePick ignores it.
                Swap swap = new Swap { Original = gm.SceneSeededRandom };
                gm.SceneSeededRandom = seeded;
                return swap;
            }
            catch (Exception e) { Log.ErrorOnce("scene-luck", e); return null; }
        }

        public static void EndScenePick(Swap swap)
        {
            if (swap == null) return;
            GameManager gm = GameManager.instance;
            if (gm != null) gm.SceneSeededRandom = swap.Original;
        }

        public static bool BeginMaze(MazeController maze)
        {
            try
            {
                PlayerData pd = PlayerData.instance;
                if (!EnemySync.Active || maze == null || maze.isActive || pd == null) return false;
                Scene scene = maze.gameObject.scene;
                uint seed = MazeLuck.Seed(Luck, scene.name, maze.isCapScene,
                    pd.PreviousMazeScene, pd.PreviousMazeDoor, pd.PreviousMazeTargetDoor);
                // A zero seed leaves the maze unseeded.
                if (seed == 0u) return false;

                // A non-cap maze with an empty door list gets the scene's transition points in a
                // fixed order, by name, then x, then y, so every game builds the same list.
                if (!maze.isCapScene && maze.entryDoors != null && maze.entryDoors.Count == 0
                    && TransitionPoint.TransitionPoints != null)
                    maze.entryDoors = TransitionPoint.TransitionPoints
                        .Where(door => door != null && door.gameObject.scene == scene)
                        .OrderBy(door => door.name, StringComparer.Ordinal)
                        .ThenBy(door => door.transform.position.x)
                        .ThenBy(door => door.transform.position.y)
                        .ToList();

                EnemySync.Client.Random.BeginEntry(null, seed);
                if (!pd.hasNeedolin) _ = UnityEngine.Random.value;
                return true;
            }
            catch (Exception e) { Log.ErrorOnce("maze-luck", e); return false; }
        }
    }
}
