using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using InControl;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SSMP.Api.Client.Networking;

namespace EnemySyncRevamped.Client
{
    internal static class FsmGate
    {
        /// <summary>
        /// The push and pop bracket SetState, and the finally block keeps them paired even when
        /// SetState throws. The warning key includes the state name, so each failing state warns
        /// only the first time.
        /// </summary>
        public static void Apply(Fsm fsm, string stateName)
        {
            RuntimeSpawns.PushFsm(fsm);
            try { fsm.SetState(stateName); }
            catch (System.Exception exception) { Log.WarnOnce("setstate-" + stateName, $"Could not enter mirrored state '{stateName}': {exception.Message}"); }
            finally { RuntimeSpawns.PopFsm(); }
        }

        public static bool ShouldBlock(Fsm fsm, FsmTransition transition)
        {
            // When sync is inactive, or the FSM does not belong to a registered synced enemy, the
            // transition passes. A null transition reaches the core as a null event name.
            if (!EnemySync.Active || fsm == null) return false;
            if (!TryGetSynced(fsm, out Core.Client.EnemyCore root, out Core.Client.FsmSlot slot)) return false;
            return EnemySync.Client.ShouldBlockTransition(root, slot, transition?.EventName);
        }

        public static bool TryGetSynced(Fsm fsm, out Core.Client.EnemyCore root, out Core.Client.FsmSlot slot)
        {
            root = null; slot = null;
            PlayMakerFSM behaviour;
            // Rejects sub-FSMs, and also rejects any Fsm that is no longer the one its
            // PlayMakerFSM hosts. On rejection both outputs stay null.
            if (fsm == null || fsm.IsSubFsm || (behaviour = fsm.Owner as PlayMakerFSM) == null || behaviour.Fsm != fsm) return false;
            return EnemyRegistry.TryGetFsm(behaviour, out root, out slot);
        }
    }

    internal static class FsmStateEnd
    {
        /// <summary>
        /// A state counts as ended once its FSM has lost its owner or has moved on to a different
        /// active state.
        /// </summary>
        private static readonly Core.Client.StateEnds<Fsm, FsmState> Ends =
            new Core.Client.StateEnds<Fsm, FsmState>((fsm, state) => fsm.Owner == null || state != fsm.ActiveState);

        /// <summary>
        /// EndEntering takes the value BeginEntering returned, so an outer entry is restored when a
        /// nested one finishes.
        /// </summary>
        public static Fsm BeginEntering(Fsm fsm) => Ends.BeginEntering(fsm);

        public static void EndEntering(Fsm previous) => Ends.EndEntering(previous);

        public static void OnRefused(Fsm fsm)
        {
            // Refusals are recorded only while this FSM is being entered. Otherwise they are
            // ignored.
            if (!Ends.IsEntering(fsm)) return;

            var active = fsm.ActiveState;
            // The refusal is stored with the active state and a flag saying whether the action
            // that state is currently running looks aimed at the hero.
            Ends.OnRefused(fsm, active, active != null && LooksAtHero(active.ActiveAction));
        }

        /// <summary>
        /// True while the FSM is mid-switch or its current state has been marked ended.
        /// </summary>
        public static bool SwitchingOrEnded(Fsm fsm) => fsm.IsSwitchingState || Ends.Ended(fsm, fsm.ActiveState);

        public static void Reset() { Ends.Reset(); }

        /// <summary>
        /// Checks the type name first, with an ordinal, case-sensitive match on "Hero" or
        /// "AlertRange", and only then reflects over fields. For example, a type named ChaseHero
        /// matches by name without any reflection, while a position action whose owner default
        /// specifies a variable named Hero matches through its field.
        /// </summary>
        private static bool LooksAtHero(FsmStateAction action)
        {
            if (action == null) return false;
            System.Type type = action.GetType();
            string name = type.Name;
            if (name.IndexOf("Hero", System.StringComparison.Ordinal) >= 0
                || name.IndexOf("AlertRange", System.StringComparison.Ordinal) >= 0) return true;
            foreach (System.Reflection.FieldInfo field in FieldsOf(type))
            {
                object value = field.GetValue(action);
                // A GameObject field that fails the hero test moves on to the next field, because
                // the owner-default test cannot apply to that value.
                if (value is FsmGameObject gameObject)
                {
                    if (IsHero(gameObject)) return true;
                    continue;
                }
                // An owner default set to UseOwner points at the enemy itself, so only a specified
                // GameObject can name the hero.
                if (value is FsmOwnerDefault owner && owner.OwnerOption == OwnerDefaultOption.SpecifyGameObject
                    && owner.GameObject != null && IsHero(owner.GameObject)) return true;
            }
            return false;
        }

        private static bool IsHero(FsmGameObject variable)
        {
            // A variable named exactly "Hero" matches whatever its value is. Any other variable
            // matches only if its current value is the local hero or a remote player's object.
            if (variable.Name == "Hero") return true;
            UnityEngine.GameObject target = variable.Value;
            return target != null && (Players.IsLocalHeroObject(target) || Players.IsRemotePlayerObject(target));
        }

        /// <summary>
        /// Cache of hero-capable fields for each action type, filled lazily by FieldsOf. Nothing in
        /// this class removes entries, so reflection runs once per type.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.Type, System.Reflection.FieldInfo[]> TargetFields =
            new System.Collections.Generic.Dictionary<System.Type, System.Reflection.FieldInfo[]>();

        private static System.Reflection.FieldInfo[] FieldsOf(System.Type type)
        {
            if (TargetFields.TryGetValue(type, out System.Reflection.FieldInfo[] known)) return known;

            var found = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
            // Walks the base types up to, but not including, FsmStateAction, using DeclaredOnly on
            // each. This collects private fields declared in base classes, which a single
            // GetFields call on the derived type would not return.
            for (System.Type current = type; current != null && current != typeof(FsmStateAction); current = current.BaseType)
            {
                foreach (System.Reflection.FieldInfo field in current.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                    if (field.FieldType == typeof(FsmGameObject) || field.FieldType == typeof(FsmOwnerDefault)) found.Add(field);
            }
            TargetFields[type] = known = found.ToArray();
            return known;
        }
    }

    internal static class GamePace
    {
        public static bool Stalled => Detector.Stalled;
        /// <summary>
        /// Once the detector reports 6 or more slow seconds, RestartTime runs. A scale of 0.05 or
        /// less counts as stopped.
        /// </summary>
        private const float StuckSeconds = 6f;
        private const float Stopped = 0.05f;
        private static readonly Core.StallDetector Detector = new Core.StallDetector();

        public static void Update()
        {
            GameManager gm = GameManager.instance;
            // Pausing, any state other than PLAYING, a missing GameManager or a lost connection
            // resets the detector, so only stalls during connected play build up.
            if (gm == null || gm.isPaused || gm.GameState != GlobalEnums.GameState.PLAYING || !Net.IsConnected)
            {
                Detector.Reset();
                return;
            }

            Detector.Tick(UnityEngine.Time.unscaledDeltaTime, UnityEngine.Time.deltaTime);
            if (Detector.SlowSeconds >= StuckSeconds) RestartTime(gm);
        }

        /// <summary>
        /// Iterates a snapshot, so releasing entries cannot disturb the enumeration. The negated
        /// comparison also releases NaN scales, because NaN &gt; 0.05 is false. For example,
        /// controls at 0 and at 0.5: the first is released and the second is kept.
        /// </summary>
        private static void RestartTime(GameManager gm)
        {
            bool found = false;
            foreach (TimeManager.TimeControlInstance reference in TimeManager._timeControlInstances.ToArray())
                if (!(reference.TimeScale > Stopped)) { reference.Release(); found = true; }
            // The camera-shake and global scales are lifted back to 1 only when they are at or
            // below 0.05.
            if (TimeManager.CameraShakeTimeScale <= Stopped) { TimeManager.CameraShakeTimeScale = 1f; found = true; }
            if (TimeManager.TimeScale <= Stopped) { TimeManager.TimeScale = 1f; found = true; }
            // When nothing was stuck, the GameManager's slowed-time count is left untouched and
            // nothing is logged.
            if (!found) return;

            gm.timeSlowedCount = 0;
            Log.Warn("The game's time was stuck; started it again");
        }
    }

    internal static class HeroGate
    {
        /// <summary>
        /// Read once through reflection. It is null when PlayMaker's private stack field cannot be
        /// read, and then only the mod's own stack is searched.
        /// </summary>
        private static readonly Stack<Fsm> PlayMakerStack = TryGetPlayMakerStack();
        /// <summary>
        /// PlayMaker stack depth recorded as idle. Entries at or below this depth count as
        /// leftovers and are not scanned.
        /// </summary>
        private static int _idleDepth;

        public static bool BlocksNow()
        {
            if (!EnemySync.Active) return false;

            // A strong hitbox FSM found above the enemy disables blocking, even when an enemy lies
            // below it.
            Core.Client.EnemyCore root = ExecutingRoot(out bool strongHitbox);
            if (root == null || strongHitbox) return false;
            if (!EnemySync.Client.BlocksHeroEffects(root)) return false;

            // Every block is reported to the core before true is returned.
            EnemySync.Client.NoteHeroEffectBlocked(root);
            return true;
        }

        /// <summary>
        /// Searches the mod's stack from its last entry backwards, then the top entries of
        /// PlayMaker's stack. The first strong hitbox FSM ends the search with null and sets
        /// strongHitbox. The first FSM belonging to a synced enemy returns that enemy's root.
        /// </summary>
        private static Core.Client.EnemyCore ExecutingRoot(out bool strongHitbox)
        {
            strongHitbox = false;

            IReadOnlyList<Fsm> ours = RuntimeSpawns.ExecutingStack;
            for (int index = ours.Count - 1; index >= 0; index--)
            {
                if (IsStrongHitbox(ours[index]))
                {
                    strongHitbox = true;
                    return null;
                }

                if (TryGetRoot(ours[index], out Core.Client.EnemyCore known)) return known;
            }

            Stack<Fsm> stack = PlayMakerStack;
            if (stack == null) return null;

            // If the stack has shrunk below the idle mark, the mark is lowered so that later
            // pushes count as owned. For example, with a mark of 3 and a stack of 1, the mark
            // becomes 1, and a push to depth 2 gives one owned entry.
            if (stack.Count < _idleDepth) _idleDepth = stack.Count;
            int owned = stack.Count - _idleDepth;
            foreach (Fsm fsm in stack)
            {
                // Stack<T> enumerates from top to bottom, so only the topmost owned entries are
                // examined.
                if (owned-- <= 0) break;

                if (IsStrongHitbox(fsm))
                {
                    strongHitbox = true;
                    return null;
                }

                if (TryGetRoot(fsm, out Core.Client.EnemyCore known)) return known;
            }

            return null;
        }

        public static bool BlocksFrom(Fsm fsm, out Core.Client.EnemyCore root)
        {
            // Resolves sub-FSMs to their host, and the enemy to its root, before asking the core.
            return TryGetRoot(fsm, out root) && EnemySync.Client.BlocksHeroEffects(root);
        }

        public static bool RefusesEvent(Fsm fsm, FsmTransition transition)
        {
            string eventName = transition?.EventName;
            // Applies only to the hero's "Roar and Wound States" FSM, and only to events the core
            // classifies as taking the hero.
            if (fsm.Name != Core.HeroAttacks.HeroWoundFsm || !Core.HeroAttacks.TakesHero(eventName)) return false;
            if (BlocksNow()) return true;

            // A grab event that was not refused is reported to the core with the enemy running at
            // that moment, which may be null.
            if (EnemySync.Active && Core.HeroAttacks.IsGrab(eventName))
                EnemySync.Client.OnLocalHeroGrabbed(ExecutingRoot(out _));

            return false;
        }

        private static bool IsStrongHitbox(Fsm fsm)
        {
            // The explicit null check after the pattern catches destroyed Unity objects, which
            // Unity's overloaded equality treats as null but the is pattern does not.
            return fsm?.Owner is PlayMakerFSM behaviour && behaviour != null && EnemyRegistry.IsStrongHitbox(behaviour);
        }

        /// <summary>
        /// Treats the current depth as idle from now on. Entries left above the previous mark are
        /// logged and then excluded from later scans.
        /// </summary>
        public static void MarkIdle()
        {
            Stack<Fsm> stack = PlayMakerStack;
            if (stack == null) return;
            if (stack.Count > _idleDepth)
                Log.Verbose($"PlayMaker left {stack.Count} FSM(s) on its stack after an error; ignoring them");
            _idleDepth = stack.Count;
        }

        private static bool TryGetRoot(Fsm fsm, out Core.Client.EnemyCore root)
        {
            while (fsm != null && fsm.IsSubFsm) fsm = fsm.Host;
            bool found = FsmGate.TryGetSynced(fsm, out root, out _);
            // Reports the enemy's Root rather than the part that matched.
            if (found) root = root.Root;
            return found;
        }

        private static Stack<Fsm> TryGetPlayMakerStack()
        {
            try
            {
                // AccessTools.Field yields null when the field is missing, which makes the whole
                // result null. A failed cast or a reflection error goes to the catch block
                // instead.
                return (Stack<Fsm>)AccessTools.Field(typeof(FsmExecutionStack), "fsmExecutionStack")?.GetValue(null);
            }
            catch (System.Exception exception)
            {
                Log.Info("PlayMaker's execution stack is not readable; only the mod's own stack is used: " + exception.Message);
                return null;
            }
        }
    }

    internal static class HeroStandIn
    {
        /// <summary>
        /// Kinematic body on a persistent object created on first use. Its GameObject is the value
        /// of StandIn.
        /// </summary>
        private static UnityEngine.Rigidbody2D _body;

        /// <summary>
        /// Before a blocked enemy's state runs, redirects each recognised action whose specified
        /// target is the hero, or one of its children, to StandIn. It returns the swaps for End to
        /// undo, or null when nothing was swapped.
        /// </summary>
        public static List<(FsmOwnerDefault Owner, FsmGameObject Original)> Begin(Fsm fsm, FsmState state, bool entering)
        {
            if (state == null || !HeroGate.BlocksFrom(fsm, out Core.Client.EnemyCore enemy)) return null;

            List<FsmStateAction> candidates = CandidatesOf(state);
            if (candidates.Count == 0) return null;

            HeroController hero = Players.Hero;
            if (hero == null) return null;

            List<(FsmOwnerDefault, FsmGameObject)> replaced = null;
            foreach (FsmStateAction action in candidates)
            {
                // Actions for which GivesBack is true keep their real target, so switching the
                // hero's renderer or collider on, or making its body dynamic, still reaches the
                // hero.
                if (GivesBack(action)) continue;

                FsmOwnerDefault owner = TargetOf(action);
                if (owner == null || owner.OwnerOption == OwnerDefaultOption.UseOwner) continue;
                FsmGameObject original = owner.GameObject;
                if (original == null || original == StandIn) continue;
                UnityEngine.GameObject target = original.Value;
                // IsChildOf is also true for the hero's own transform, so the hero object itself
                // matches.
                if (target == null || !target.transform.IsChildOf(hero.transform)) continue;

                if (replaced == null)
                {
                    replaced = new List<(FsmOwnerDefault, FsmGameObject)>();
                    Prepare(hero.transform.position, entering);
                }
                replaced.Add((owner, original));
                owner.GameObject = StandIn;
            }

            // A call counts as a blocked hero effect only if it swapped something.
            if (replaced != null) EnemySync.Client.NoteHeroEffectBlocked(enemy);
            return replaced;
        }

        /// <summary>
        /// Pass exactly the list that Begin returned. Null does nothing.
        /// </summary>
        public static void End(List<(FsmOwnerDefault Owner, FsmGameObject Original)> replaced)
        {
            if (replaced == null) return;
            foreach ((FsmOwnerDefault owner, FsmGameObject original) in replaced) owner.GameObject = original;
        }

        /// <summary>
        /// Weak keys let FsmState objects be collected. Each entry remembers the Actions array it
        /// was built from.
        /// </summary>
        private static readonly ConditionalWeakTable<FsmState, Candidates> ByState =
            new ConditionalWeakTable<FsmState, Candidates>();
        /// <summary>
        /// One shared variable that every swapped owner points to.
        /// </summary>
        private static readonly FsmGameObject StandIn = new FsmGameObject("Hero Stand In");

        /// <summary>
        /// A newly created body is always moved to the hero. An existing body moves and has its
        /// velocity zeroed only when entering is true; otherwise it stays where earlier actions
        /// left it.
        /// </summary>
        private static void Prepare(UnityEngine.Vector3 heroPosition, bool entering)
        {
            if (_body == null)
            {
                UnityEngine.GameObject holder = new UnityEngine.GameObject("EnemySync Hero Stand In");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _body = holder.AddComponent<UnityEngine.Rigidbody2D>();
                // Kinematic, so gravity and collisions do not move it.
                _body.bodyType = UnityEngine.RigidbodyType2D.Kinematic;
                StandIn.Value = holder;
                entering = true;
            }
            if (!entering) return;

            _body.transform.position = heroPosition;
            _body.linearVelocity = UnityEngine.Vector2.zero;
        }

        private static List<FsmStateAction> CandidatesOf(FsmState state)
        {
            FsmStateAction[] actions = state.Actions;
            // Rebuilds the entry when the state has none or its Actions array is a different
            // instance. Remove comes before Add because ConditionalWeakTable.Add throws on an
            // existing key.
            if (!ByState.TryGetValue(state, out Candidates known) || known.Source != actions)
            {
                ByState.Remove(state);
                known = new Candidates(actions);
                ByState.Add(state, known);
            }
            return known.Found;
        }

        /// <summary>
        /// Actions from one Actions array that TargetOf recognises, kept together with that array
        /// so a replacement can be detected by reference.
        /// </summary>
        private sealed class Candidates
        {
            public readonly FsmStateAction[] Source;
            public readonly List<FsmStateAction> Found = new List<FsmStateAction>();

            public Candidates(FsmStateAction[] source)
            {
                Source = source;
                foreach (FsmStateAction action in source)
                    if (action != null && TargetOf(action) != null) Found.Add(action);
            }
        }

        /// <summary>
        /// Reads each action's current variable value at call time, not a cached one.
        /// </summary>
        private static bool GivesBack(FsmStateAction action)
        {
            if (action is SetMeshRenderer renderer) return renderer.active.Value;
            if (action is SetMeshRendererEveryFrame rendererEveryFrame) return rendererEveryFrame.active.Value;
            if (action is SetCollider collider) return collider.active.Value;
            if (action is SetIsKinematic2d kinematic) return !kinematic.isKinematic.Value;
            return false;
        }

        /// <summary>
        /// Maps each supported action type to its target owner-default field. Any other action type
        /// returns null and is never a candidate for swapping.
        /// </summary>
        private static FsmOwnerDefault TargetOf(FsmStateAction action)
        {
            if (action is AnimateRigidBody2DPositionTo toRigidBody) return toRigidBody.GameObject;
            if (action is AnimateRigidBody2DPositionToV2 toRigidBodyV2) return toRigidBodyV2.GameObject;
            if (action is AnimateRigidBodyYPositionTo toRigidBodyY) return toRigidBodyY.GameObject;
            if (action is AnimatePositionTo to) return to.gameObject;
            if (action is MovePosition2dV2 movePosition) return movePosition.gameObject;
            if (action is RigidBody2DSetPositionSafe rigidBody2DSetPosition) return rigidBody2DSetPosition.Target;
            if (action is SetPosition setPosition) return setPosition.gameObject;
            if (action is SetPosition2D setPosition2D) return setPosition2D.GameObject;
            if (action is SetPosition2d position2D) return position2D.gameObject;
            if (action is SetPositionToObject positionToObject) return positionToObject.gameObject;
            if (action is SetPositionToObject2D positionToObject2D) return positionToObject2D.gameObject;
            if (action is Translate translate) return translate.gameObject;
            if (action is SetVelocity2d velocity) return velocity.gameObject;
            if (action is SetVelocityAsAngle angle) return angle.gameObject;
            if (action is DecelerateV2 decelerateV2) return decelerateV2.gameObject;
            if (action is DecelerateXY decelerateXy) return decelerateXy.gameObject;
            if (action is AccelerateToY accelerate) return accelerate.gameObject;
            if (action is AddForce2d force) return force.gameObject;
            if (action is ShoveFromWall shove) return shove.gameObject;
            if (action is SetIsKinematic2d kinematic) return kinematic.gameObject;
            if (action is SetCollider collider) return collider.gameObject;
            if (action is SetMeshRenderer renderer) return renderer.gameObject;
            if (action is SetMeshRendererEveryFrame rendererEveryFrame) return rendererEveryFrame.gameObject;
            return null;
        }
    }

    internal static class HeroWound
    {
        /// <summary>
        /// The cache is used only while it belongs to the current hero object.
        /// </summary>
        private static PlayMakerFSM _fsm;

        public static PlayMakerFSM Fsm
        {
            get
            {
                HeroController hero = HeroController.SilentInstance;
                if (hero == null) return null;
                // A destroyed cached component compares equal to null, which forces a new search.
                if (_fsm != null && _fsm.gameObject == hero.gameObject) return _fsm;

                _fsm = null;
                // Takes the first PlayMakerFSM on the hero named "Roar and Wound States", or
                // leaves the cache null if there is none.
                foreach (PlayMakerFSM behaviour in hero.GetComponents<PlayMakerFSM>())
                    if (behaviour != null && behaviour.FsmName == Core.HeroAttacks.HeroWoundFsm)
                    {
                        _fsm = behaviour;
                        break;
                    }
                return _fsm;
            }
        }

        public static bool IsHeld
        {
            get
            {
                PlayMakerFSM fsm = Fsm;
                return fsm != null && Core.HeroAttacks.IsHeldState(fsm.ActiveStateName);
            }
        }

        public static void ForceRelease()
        {
            PlayMakerFSM fsm = Fsm;
            // The event is sent only while the FSM is in a state the core counts as held, so a
            // call while the hero is free does nothing.
            if (fsm != null && Core.HeroAttacks.IsHeldState(fsm.ActiveStateName))
                fsm.SendEvent("HERO GRAB RELEASE FORCED");
        }

        public static void Update()
        {
            if (!EnemySync.Active) return;
            // Each update passes the current held state to the core, which decides whether to
            // force a release.
            if (EnemySync.Client.ShouldReleaseHeldHero(IsHeld)) ForceRelease();
        }
    }

    internal static class Log
    {
        private static BepInEx.Logging.ManualLogSource _source;
        public static bool VerboseEnabled;

        public static void Init(BepInEx.Logging.ManualLogSource source) => _source = source;

        public static void Info(string message)
        {
            // Before Init, messages go to Unity's console with an "[EnemySync]" prefix.
            if (_source != null) _source.LogInfo(message); else UnityEngine.Debug.Log("[EnemySync] " + message);
        }

        public static void Warn(string message)
        {
            if (_source != null) _source.LogWarning(message); else UnityEngine.Debug.LogWarning("[EnemySync] " + message);
        }

        public static void Error(string message)
        {
            if (_source != null) _source.LogError(message); else UnityEngine.Debug.LogError("[EnemySync] " + message);
        }

        public static void Verbose(string message)
        {
            // When enabled, verbose messages are written at info level.
            if (VerboseEnabled) Info(message);
        }

        public static void WarnOnce(string key, string message)
        {
            // WarnOnce and ErrorOnce share one key set, which this class never clears, so a key
            // used by either one silences both.
            if (Reported.Add(key)) Warn(message);
        }

        public static void ErrorOnce(string key, System.Exception exception)
        {
            // Logs the key together with the exception's full ToString text.
            if (Reported.Add(key)) Error($"{key}: {exception}");
        }

        private static readonly HashSet<string> Reported = new HashSet<string>();
    }
}

/*
 * Turns health managers that the game enables at runtime into tracked spawns, and builds local
 * copies of spawns announced by others. PushFsm and PopFsm keep a stack of running FSMs, so
 * OnHealthManagerEnabled can queue each new health manager with the innermost FSM as its source.
 * ProcessQueue later lifts each entry to its topmost unregistered HealthManager ancestor, derives
 * a spawner id and hands the spawn to EnemySync.Client.Spawns. CreateForNetwork reuses an inactive
 * copy in the active scene before cloning a loaded one.
 */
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
