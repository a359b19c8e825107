/*
 * Tracks the local player's spawned tool objects, and objects those tools spawn, in Active, which
 * maps each GameObject to a Source registered with the client's tool tracker. OnSpawned filters
 * spawns, handles pooled objects coming back and prunes finished entries before adding. OnSound
 * decides which played sounds are sent as tool sounds. It counts a sound when a
 * BeginMaking/EndMaking pair is open, when the hero's tool FSM is running, or when the sound comes
 * from a tracked tool's hierarchy or position.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;
using EnemySyncRevamped.Protocol;
using HutongGames.PlayMaker;
using UnityEngine;

namespace EnemySyncRevamped.Client;

/// <summary>
/// The local player's tools: spawned tool objects and the sounds they make, sent to
/// the other players.
/// </summary>
internal static class LocalTools
{
    /// <summary>
    /// FSM name compared in IsToolSound against the executing FSM on the hero.
    /// </summary>
    private const string ToolScript = "Tool Attacks";

    /// <summary>Whether the poison pouch is equipped without a custom tool override.</summary>
    public static bool Poisoned =>
        GlobalSettings.Gameplay.PoisonPouchTool.IsEquipped && !ToolItemManager.IsCustomToolOverride;

    /// <summary>Tracks a spawned tool, or an object spawned by one.</summary>
    public static void OnSpawned(GameObject prefab, GameObject obj)
    {
        // Accepts tool prefabs, and prefabs spawned while a tracked tool's FSM runs.
        if (!ToolPrefabs.IsTool(prefab) && !IsMadeByTool(prefab)) return;

        // Pooled objects come back already tracked from their last life.
        if (Active.TryGetValue(obj, out Source? old))
        {
            // A second spawn notice for the same object in the same frame keeps the existing
            // source. An older one is marked replaced so its IsActive turns false.
            if (old.SpawnedFrame == Time.frameCount) return;
            old.Replaced = true;
        }

        // Pruning before each add keeps Active from growing with destroyed or inactive objects.
        ForgetFinished();
        var source = new Source(obj, prefab);
        Active[obj] = source;
        EnemySync.Client.Tools.Track(source, ToolPrefabs.IdOf(prefab), Poisoned);
    }

    // Sounds count as tool sounds while a tool is being made, when played by the
    // hero's tool script, by part of a tracked tool, or where a tracked tool is.
    private static int _making;

    /// <summary>
    /// The counter rises only when this returns true, so EndMaking must be paired with true results
    /// only. Nested pairs add up.
    /// </summary>
    public static bool BeginMaking(GameObject prefab)
    {
        if (!ToolPrefabs.IsTool(prefab) || ToolPrefabs.IsThrownBySsmp(prefab)) return false;
        _making++;
        return true;
    }

    public static void EndMaking() => _making--;

    public static void OnSound(AudioSource source, AudioClip clip, float volume)
    {
        // Skips while no one is listening, while ToolSounds.Playing is set, or for sounds that
        // aren't tool sounds. The volume sent is the source volume times the play volume: 0.8 ×
        // 0.5 gives 0.4.
        if (!EnemySync.Client.HasAudience || ToolSounds.Playing || !IsToolSound(source)) return;
        Vector3 at = source.transform.position;
        EnemySync.Client.Tools.SendSound(ToolSounds.IdOf(clip), at.x, at.y,
            source.pitch, source.volume * volume);
    }

    private static bool IsToolSound(AudioSource source)
    {
        // Checks the making counter and the hero's tool FSM first. The hierarchy and position
        // checks follow only when tools are tracked.
        if (_making > 0) return true;
        Fsm? fsm = FsmExecutionStack.ExecutingFsm;
        if (fsm != null && fsm.GameObject != null && fsm.Name == ToolScript
            && fsm.GameObject == Players.HeroObject)
            return true;
        if (Active.Count == 0) return false;
        if (IsPartOfTool(source.transform)) return true;
        if (fsm != null && fsm.GameObject != null && IsPartOfTool(fsm.GameObject.transform)) return true;
        return IsWhereAToolIs(source.transform.position);
    }

    private static bool IsPartOfTool(Transform part)
    {
        // The nearest tracked object up the parent chain decides, and tools thrown by SSMP don't
        // count.
        for (Transform? t = part; t != null; t = t.parent)
            if (Active.TryGetValue(t.gameObject, out Source? tool))
                return !tool.ThrownBySsmp;
        return false;
    }

    private static bool IsWhereAToolIs(Vector2 position)
    {
        // Counts a tool whose position matches within 0.001 units (squared 1e-6), skipping
        // destroyed, replaced and SSMP-thrown entries.
        foreach (KeyValuePair<GameObject, Source> tool in Active)
            if (tool.Key != null && !tool.Value.Replaced && !tool.Value.ThrownBySsmp &&
                ((Vector2)tool.Key.transform.position - position).sqrMagnitude < 0.000001f)
                return true;

        return false;
    }

    private static bool IsMadeByTool(GameObject prefab)
    {
        if (Active.Count == 0) return false;
        Fsm? fsm = FsmExecutionStack.ExecutingFsm;
        // Requires an executing FSM plus a prefab that passes both IsPrefab and HasPicture. The
        // FSM's object, or one of its parents, must then be tracked.
        if (fsm == null || fsm.GameObject == null || !ToolPrefabs.IsPrefab(prefab) ||
            !ToolPrefabs.HasPicture(prefab))
            return false;

        for (Transform? t = fsm.GameObject.transform; t != null; t = t.parent)
            if (Active.ContainsKey(t.gameObject))
                return true;

        return false;
    }

    /// <summary>Drops tracked tools that are no longer active.</summary>
    private static void ForgetFinished()
    {
        // Collects keys first because a Dictionary cannot be changed while it is enumerated.
        // Finished is reused across calls.
        foreach (KeyValuePair<GameObject, Source> tool in Active)
            if (!tool.Value.IsActive) Finished.Add(tool.Key);
        foreach (GameObject gone in Finished) Active.Remove(gone);
        Finished.Clear();
    }

    private static readonly Dictionary<GameObject, Source> Active = new();
    private static readonly List<GameObject> Finished = new();

    /// <summary>One tracked tool GameObject.</summary>
    private sealed class Source : IToolSource
    {
        private readonly GameObject _object;
        private readonly GameObject _prefab;
        private ToolBody? _body;

        /// <summary>True when the pooled GameObject was spawned again for another use.</summary>
        public bool Replaced;

        /// <summary>The frame this source was created in.</summary>
        public readonly int SpawnedFrame = Time.frameCount;

        public Source(GameObject obj, GameObject prefab)
        {
            _object = obj;
            _prefab = prefab;
        }

        public bool ThrownBySsmp => ToolPrefabs.IsThrownBySsmp(_prefab);

        /// <summary>
        /// Turns false once the object is replaced, destroyed or inactive.
        /// </summary>
        public bool IsActive => !Replaced && _object != null && _object.activeInHierarchy;

        /// <summary>
        /// World position, lossy scale and z rotation of the live object.
        /// </summary>
        public ToolPose Pose
        {
            get
            {
                Transform t = _object.transform;
                Vector3 p = t.position;
                Vector3 s = t.lossyScale;
                return new ToolPose
                {
                    X = p.x, Y = p.y, Z = p.z,
                    Rotation = t.eulerAngles.z,
                    ScaleX = s.x, ScaleY = s.y,
                };
            }
        }

        /// <summary>
        /// The ToolBody is built from the prefab and live transform on the first Look and reused
        /// after that.
        /// </summary>
        public byte[] Look => (_body ??= new ToolBody(_prefab, _object.transform)).Read();
    }
}
