/*
 * Shows each other player's cocoon as its own object that follows their player object, hides that
 * player's renderer and carries a trigger hitbox for local attacks. State packets update the
 * shared status tracker first. OnState then only refreshes or removes views that already exist.
 * Update builds the missing views, keeps each one on its player, and removes any view whose
 * object, player or cocoon status is gone. RemoteCocoonHitbox turns a local hit into a CocoonHit
 * packet and notes the time, so the state packet that comes back does not play the same punch a
 * second time.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;
using EnemySyncRevamped.Protocol;
using UnityEngine;

namespace EnemySyncRevamped.Client;

/// <summary>
/// Cocoons other clients; the player objects themselves are owned by <see cref="Players"/>.
/// </summary>
internal static class RemoteCocoons
{
    /// <summary>
    /// The cocoon sits half a unit above the player's position, with a small negative z step.
    /// </summary>
    private static readonly Vector3 Offset = new(0f, 0.5f, -0.05f);
    private static readonly Dictionary<ushort, View> Views = new();
    /// <summary>
    /// Collects ids while Views or the status list is being enumerated, so Views is changed only
    /// after the loop; it is reused across frames and left empty after each use.
    /// </summary>
    private static readonly List<ushort> Scratch = new();

    public static int Count => Players.Statuses.CocoonedCount;

    public static void OnState(CocoonStatePacket packet)
    {
        // The tracker is updated before any view work, so Update can still build a view later from
        // this state even when none exists yet.
        var change = Players.Statuses.Apply(packet, Players.LocalId);
        var id = packet.PlayerId;

        if (change == CocoonStatusTracker.Change.Ignored) return;

        if (change == CocoonStatusTracker.Change.StoodUp)
        {
            RemoveView(id);
            return;
        }

        // A change can arrive while no cocoon is held for this player; the view then goes away
        // just as it does on StoodUp.
        if (!Players.Statuses.TryGetCocoon(id, out var health, out var maxHealth))
        {
            RemoveView(id);
            return;
        }

        if (!Views.TryGetValue(id, out var entry)) return; // the next Update makes it

        // Health is shown as a fraction: 30 of 120 gives 0.25, and a maxHealth of zero shows full
        // instead of dividing by zero.
        entry.Visual.SetHealth(maxHealth > 0 ? (float)health / maxHealth : 1f);

        // The punch is replayed only if no local strike on this view was noted in the last 0.3 s:
        // a local hit at 10.0 whose Struck echo arrives at 10.2 gives 0.2, so nothing plays twice.
        if (change == CocoonStatusTracker.Change.Struck
            && Time.unscaledTime - entry.LastLocalStrikeAt > 0.3f)
        {
            entry.Visual.Punch(1f, 90f);
            CocoonFeedback.Strike(entry.Root.transform.position, 90f);
        }
    }

    public static void Update()
    {
        // With sync off, views are cleared only once, because ClearAll empties them; it also drops
        // the cocoon states.
        if (!EnemySync.Active)
        {
            if (Views.Count > 0) ClearAll();
            return;
        }

        // The status only says someone is cocooned; the view is made once their player object is
        // known. A cocoon that outlives its player is put away.
        foreach (var id in Players.Statuses.CocoonedPlayers)
            if (!Views.ContainsKey(id)) Scratch.Add(id);

        foreach (var id in Scratch) TryCreateView(id);
        Scratch.Clear();

        // Removal covers a destroyed root, a missing or inactive player, a player object swapped
        // for a different one, and a status that no longer holds a cocoon.
        foreach (var (id, entry) in Views)
        {
            var player = Players.GetRemote(id)?.PlayerObject;
            if (entry.Root == null
                || player == null || !player.activeInHierarchy || player != entry.PlayerObject
                || !Players.Statuses.TryGetCocoon(id, out _, out _))
            {
                Scratch.Add(id);
                continue;
            }

            entry.Root.transform.position = player.transform.position + Offset;
            // The player's renderer is switched off again whenever it is found enabled, so only
            // the cocoon shows.
            if (entry.HiddenRenderer != null && entry.HiddenRenderer.enabled)
                entry.HiddenRenderer.enabled = false;
        }

        foreach (var id in Scratch) RemoveView(id);
        Scratch.Clear();
    }

    private static void TryCreateView(ushort id)
    {
        // No view is built until the player object is active and a cocoon is held; Update calls
        // this again each frame until both are true.
        var player = Players.GetRemote(id)?.PlayerObject;
        if (player == null || !player.activeInHierarchy
            || !Players.Statuses.TryGetCocoon(id, out var health, out var maxHealth))
            return;

        var renderer = player.GetComponent<Renderer>();
        var visual = CocoonVisual.Create($"EnemySync Cocoon {id}", null, player.transform.position + Offset, renderer);
        visual.SetHealth(maxHealth > 0 ? (float)health / maxHealth : 1f);
        var root = visual.gameObject;

        // Layer 11, a 1.2 by 2 trigger box and RemoteCocoonHitbox on the root let hits on the
        // cocoon be answered by its Hit method.
        root.layer = 11;
        var hitbox = root.AddComponent<BoxCollider2D>();
        hitbox.isTrigger = true;
        hitbox.size = new Vector2(1.2f, 2f);
        var responder = root.AddComponent<RemoteCocoonHitbox>();
        responder.OwnerPlayerId = id;
        responder.Visual = visual;

        // Only a renderer this code switched off is recorded, so RemoveView turns back on just
        // that one.
        Renderer hidden = null;
        if (renderer != null && renderer.enabled)
        {
            renderer.enabled = false;
            hidden = renderer;
        }

        Views[id] = new View { Root = root, Visual = visual, HiddenRenderer = hidden, PlayerObject = player };
    }

    /// <summary>Ours already showed its own effect when the local hit landed.</summary>
    public static void NoteLocalStrike(ushort id)
    {
        if (Views.TryGetValue(id, out var entry)) entry.LastLocalStrikeAt = Time.unscaledTime;
    }

    private static void RemoveView(ushort id)
    {
        // The entry leaves Views first; the renderer is restored even if the root was already
        // destroyed.
        if (!Views.TryGetValue(id, out var entry)) return;
        Views.Remove(id);

        if (entry.HiddenRenderer != null) entry.HiddenRenderer.enabled = true;
        if (entry.Root != null) Object.Destroy(entry.Root);
    }

    public static void OnPlayerGone(ushort id)
    {
        // The status is dropped along with the view, so no cocoon state is kept for a player who
        // has left.
        Players.Statuses.Forget(id);
        RemoveView(id);
    }

    public static void ClearAll()
    {
        Scratch.Clear();
        Scratch.AddRange(Views.Keys);
        foreach (var id in Scratch) RemoveView(id);
        Scratch.Clear();

        // Statuses outlive rooms, so a cocoon someone leaves behind is still there when we
        // arrive; put the states away too, or we would rebuild it the Update after.
        Players.Statuses.ClearStates();
    }

    private sealed class View
    {
        public GameObject Root;
        public CocoonVisual Visual;
        public Renderer HiddenRenderer;
        public GameObject PlayerObject;
        /// <summary>
        /// Starts far in the past, so the first Struck on a new view is never taken for an echo.
        /// </summary>
        public float LastLocalStrikeAt = -100f;
    }
}

/// <summary>
/// A local strike landing here tells everyone, without our own hitter entering the scheme.
/// </summary>
internal sealed class RemoteCocoonHitbox : MonoBehaviour, IHitResponder
{
    public ushort OwnerPlayerId;
    public CocoonVisual Visual;
    private float _lastStrikeAt = -100f;

    /// <summary>
    /// Only local hits count: hero damage, a tool or the local hero object, and never a remote
    /// player's object. When sync is off or the local hero cannot fight, nothing is sent. Hits
    /// within 0.15 s of the last accepted one still report GenericHit but send nothing. The damage
    /// is clamped into the packet's ushort range, so 0 is sent as 1.
    /// </summary>
    public IHitResponder.HitResponse Hit(HitInstance damageInstance)
    {
        if (!damageInstance.IsHeroDamage
            && damageInstance.RepresentingTool == null
            && !Players.IsLocalHeroObject(damageInstance.Source))
            return IHitResponder.Response.None;
        if (Players.IsRemotePlayerObject(damageInstance.Source))
            return IHitResponder.Response.None;
        if (!EnemySync.Active || !Players.LocalHeroCanFight) return IHitResponder.Response.None;

        var now = Time.unscaledTime;
        if (now - _lastStrikeAt < 0.15f) return IHitResponder.Response.GenericHit;
        _lastStrikeAt = now;

        var damage = CocoonRules.StrikeDamage(damageInstance.DamageDealt, damageInstance.Multiplier);
        Net.Send(PacketId.CocoonHit, new CocoonHitPacket
        {
            TargetPlayerId = OwnerPlayerId,
            Damage = (ushort)Mathf.Clamp(damage, 1, ushort.MaxValue),
            Direction = damageInstance.Direction
        });

        if (Visual != null) Visual.Punch(1f, damageInstance.Direction);
        CocoonFeedback.Strike(transform.position, damageInstance.Direction);
        // Marks the view so the Struck state that returns from the server does not punch again.
        RemoteCocoons.NoteLocalStrike(OwnerPlayerId);
        return IHitResponder.Response.GenericHit;
    }
}
