/*
 * Sends the local hero's "Tool Effects" child as one tool while it shows anything and another
 * player is listening. Update rebinds a ToolBody, built from the hero prefab's copy and the live
 * object, whenever the live one is missing or no longer under the hero. It then starts a Use when
 * none is running. A Use reports a default pose and reads its look from the ToolBody. It ends the
 * first time it finds nothing shown, and the next showing starts a new one under the same id.
 */
using System;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;
using EnemySyncRevamped.Protocol;
using UnityEngine;

namespace EnemySyncRevamped.Client;

/// <summary>
/// The local hero's "Tool Effects" object, sent as one tool while it shows anything.
/// </summary>
internal static class HandTools
{
    public const string HornetName = "Tool Hornet";
    /// <summary>
    /// A hash of a fixed string, so every client computes the same id.
    /// </summary>
    public static readonly uint Id = Fnv1a.Hash("Hornet's hands");

    private const string EffectsName = "Tool Effects";

    private static Transform? _effects;
    private static ToolBody? _body;
    private static Use? _use;

    /// <summary>The effects object on the hero prefab, once it has loaded.</summary>
    public static GameObject Original
    {
        get
        {
            GameManager? gm = GameManager.instance;
            // Null until the hero prefab's load handle is valid and done.
            if (gm == null || !gm.heroPrefabHandle.IsValid() || !gm.heroPrefabHandle.IsDone)
                return null!;
            GameObject? hero = gm.heroPrefabHandle.Result;
            Transform? effects = hero != null ? hero.transform.Find(EffectsName) : null;
            return effects != null ? effects.gameObject : null!;
        }
    }

    public static void Update()
    {
        GameObject? hero = Players.HeroObject;
        if (hero == null || !EnemySync.Active || !EnemySync.Client.HasAudience)
        {
            // Ends the current use when there is no hero, sync is inactive or nobody is listening.
            _use?.End();
            _use = null;
            return;
        }

        // Rebinds when the cached effects object was lost or moved away from the hero.
        if (_body == null || _effects == null || _effects.parent != hero.transform)
        {
            _body = null;
            _effects = hero.transform.Find(EffectsName);
            GameObject? original = Original;
            if (_effects != null && original != null)
                _body = new ToolBody(original, _effects);
        }

        // A new use starts only when there is none or the previous one has ended.
        if (_body != null && (_use is not { IsActive: true }) && _body.ShowsAnything())
        {
            _use = new Use(_body);
            EnemySync.Client.Tools.Track(_use, Id, LocalTools.Poisoned);
        }
    }

    /// <summary>True for the two parts under an effects object that are left out.</summary>
    public static bool IsLeftOut(Transform part)
    {
        // Applies only to direct children of an object whose name begins with "Tool Effects".
        if (part.parent == null || !part.parent.name.StartsWith(EffectsName, StringComparison.Ordinal))
            return false;
        string name = part.name;
        return name == "Bell Bind" || name == "Craft Silk";
    }

    /// <summary>One stretch of the effects object showing anything.</summary>
    private sealed class Use : IToolSource
    {
        private readonly ToolBody _body;
        private bool _over;

        public Use(ToolBody body) => _body = body;

        /// <summary>
        /// Reading IsActive has a side effect. The first read that finds nothing shown sets _over,
        /// and every later read returns false.
        /// </summary>
        public bool IsActive => !_over && !(_over = !_body.ShowsAnything());
        public ToolPose Pose => new();
        public byte[]? Look => _body.Read();
        public void End() => _over = true;
    }
}
