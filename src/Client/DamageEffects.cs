/*
 * Keeps status effects on synced enemies the same across clients, matching each DamageTag by the
 * hash of its name. Show applies another client's copy with _showing set, so an OnAdded call made
 * during that apply returns without sharing it back. Each enemy's ShownEffects marks the tags that
 * are only displayed here. BeforeHit and AfterHit bracket a tag hit and set _hitting, so
 * IsOnlyShown can answer for that hit.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;
using HutongGames.PlayMaker;
using UnityEngine;

namespace EnemySyncRevamped.Client;

/// <summary>
/// Silk binds, venom, flame and the like. A copy started on this client is shared with the
/// others; a copy shared by another client is only shown here.
/// </summary>
internal static class DamageEffects
{
    private static readonly Dictionary<uint, DamageTag> ByName = new();
    private static bool _showing;
    private static DamageTag _hitting;

    /// <summary>Another client made its own copy of the showing</summary>
    public static void Show(SyncedEnemy enemy, uint effect, int ticks)
    {
        var taker = enemy.Hm.tagDamageTaker;
        var tag = Find(effect);
        if (taker == null || tag == null) return;

        // Our own copy is already on, and only top-ups came: hold them until we stop
        if (taker.TaggedDamage.ContainsKey(tag) && !enemy.ShownEffects.Contains(tag)) return;

        enemy.ShownEffects.Add(tag);
        _showing = true;
        // The finally block resets _showing even if adding the tag throws; otherwise every later
        // OnAdded would skip sharing.
        try
        {
            taker.AddDamageTagToStack(tag, ticks);
        }
        finally
        {
            _showing = false;
        }
    }

    /// <summary>
    /// Our own copy just started: it is no longer only shown, and the others are told how
    /// many hits it has left.
    /// </summary>
    public static void OnAdded(TagDamageTaker taker, DamageTag tag)
    {
        if (_showing || EnemyOf(taker.owner) is not { } enemy) return;
        enemy.ShownEffects.Remove(tag);

        // Shares the hits left, so a tag with 5 remaining sends 5. A tag with none left, or that
        // is not found, sends nothing.
        if (taker.TaggedDamage.TryGetValue(tag, out var shown) && shown.HitsLeft > 0)
            Share(enemy, tag, shown.HitsLeft);
    }

    /// <summary>
    /// An effect without a hit limit is shared on each hit it deals, unless the copy here
    /// is only a shown one.
    /// </summary>
    public static void BeforeHit(DamageTag tag, ITagDamageTakerOwner owner)
    {
        _hitting = tag;
        // Tags with a hit limit are shared once from OnAdded. Unlimited ones send one tick per
        // hit. A shown copy is never shared, so it cannot echo back.
        if (tag.TotalHitLimit > 0
            || EnemyOf(owner) is not { } enemy
            || enemy.ShownEffects.Contains(tag)) return;
        Share(enemy, tag, 1);
    }

    public static void AfterHit()
    {
        _hitting = null;
    }

    /// <summary>
    /// True while a hit of a tag that is only shown on this enemy is being dealt.
    /// </summary>
    public static bool IsOnlyShown(HealthManager hm)
    {
        return _hitting != null && EnemyRegistry.Get(hm) is { } enemy && enemy.ShownEffects.Contains(_hitting);
    }

    private static SyncedEnemy EnemyOf(ITagDamageTakerOwner owner)
    {
        // The second null check catches a HealthManager Unity has destroyed, which a plain type
        // pattern still matches.
        return EnemySync.Active && owner is HealthManager hm && hm != null
            ? EnemyRegistry.Get(hm)
            : null;
    }

    private static void Share(SyncedEnemy enemy, DamageTag tag, int ticks)
    {
        EnemySync.Client.ShareDamageEffect(enemy.Core, Fnv1a.Hash(tag.name), ticks);
    }

    /// <summary>
    /// Looks a tag up by its hashed name; a miss scans every loaded tag again.
    /// </summary>
    private static DamageTag Find(uint effect)
    {
        // A cache miss or a destroyed cached tag rescans every loaded tag, which also picks up
        // tags loaded since. A hash that is still unknown returns null, and Show then does
        // nothing.
        if (ByName.TryGetValue(effect, out var tag) && tag != null) return tag;
        foreach (var candidate in Resources.FindObjectsOfTypeAll<DamageTag>())
            ByName[Fnv1a.Hash(candidate.name)] = candidate;
        return ByName.TryGetValue(effect, out tag) && tag != null ? tag : null;
    }
}
