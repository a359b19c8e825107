/*
 * Decides which thrown prefabs count as tools and finds a prefab again from the id another player
 * sends. An id is a hash of the prefab's name, so the same id works for every player. IsTool keeps
 * its verdict per object instance. Find checks the hand tool first, then the known prefabs. On a
 * miss it rebuilds the known prefabs by scanning loaded objects, but no more than once every five
 * seconds of unscaled time.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core;
using UnityEngine;
namespace EnemySyncRevamped.Client;
// Every tool the game can throw, by the stable hash of its prefab name.
internal static class ToolPrefabs
{
    // Tools that SSMP already shows by itself.
    private static readonly HashSet<string> ShownBySsmp = new() { "Brolly Spike", "Bell Bind" };

    // Projectiles SSMP fires by itself while players can hurt each other.
    private static readonly HashSet<string> ThrownBySsmp = new() { "Tool Pin", "Tool TriPin", "Fisherpin", "Tool Tack" };

    /// <summary>
    /// Keyed by instance id rather than name, so two objects with the same name get separate
    /// verdicts; entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, bool> IsToolCache = new();

    private static readonly Dictionary<uint, GameObject> ByName = new();

    /// <summary>
    /// Seconds between rescans, so repeated misses do not call FindObjectsOfTypeAll every frame.
    /// </summary>
    private const double ScanInterval = 5;
    private static double _nextScan;

    /// <summary>
    /// Two prefabs with the same name share one id, and whichever a scan meets last is the one kept
    /// in ByName.
    /// </summary>
    public static uint IdOf(GameObject prefab) => Fnv1a.Hash(prefab.name);

    // Only a prefab that looks like a tool counts; the answer is cached per object.
    public static bool IsTool(GameObject prefab)
    {
        int instance = prefab.GetInstanceID();
        if (!IsToolCache.TryGetValue(instance, out bool value))
        {
            IsToolCache[instance] = value = IsPrefab(prefab) && LooksLikeTool(prefab);
        }

        return value;
    }

    /// <summary>
    /// A prefab asset belongs to no loaded scene, so its scene is invalid; a copy placed in a scene
    /// fails this test.
    /// </summary>
    public static bool IsPrefab(GameObject obj) => !obj.scene.IsValid();

    // Something to see.
    public static bool HasPicture(GameObject prefab) => prefab.GetComponentInChildren<Renderer>(true) != null;

    /// <summary>
    /// These are left out only while players can hurt each other; otherwise they are handled like
    /// any other tool.
    /// </summary>
    public static bool IsThrownBySsmp(GameObject prefab) =>
        Players.CanHurtEachOther && ThrownBySsmp.Contains(prefab.name);

    public static GameObject? Find(uint id)
    {
        if (id == HandTools.Id)
        {
            return HandTools.Original;
        }

        // The Unity null check sends a destroyed prefab on to a rescan instead of returning it.
        if (ByName.TryGetValue(id, out GameObject? known) && known != null)
        {
            return known;
        }

        // Example: after a scan at 10 s, a miss at 12 s returns null without scanning, and the
        // next scan can run from 15 s.
        if (Time.unscaledTimeAsDouble < _nextScan)
        {
            return null;
        }
        _nextScan = Time.unscaledTimeAsDouble + ScanInterval;
        Scan();
        return ByName.TryGetValue(id, out known) && known != null ? known : null;
    }

    private static bool LooksLikeTool(GameObject prefab)
    {
        // A throwing tool's own part is named for its tool, inside its own prefab.
        foreach (DamageEnemies damage in prefab.GetComponentsInChildren<DamageEnemies>(true))
        {
            ToolItem? tool = damage.representingTool;
            // Skills and tools SSMP shows by itself are skipped here, but the checks below can
            // still accept the prefab.
            if (tool != null && tool.Type != ToolItemType.Skill && !ShownBySsmp.Contains(tool.name))
            {
                return true;
            }
        }

        // Flint use effects count as tools too.
        if (prefab.GetComponent<FlintUseEffects>() != null)
        {
            return true;
        }

        // Or it is some tool's own throw prefab.
        foreach (ToolItem tool in ToolItemManager.GetAllTools())
        {
            if (tool != null && tool.Usage.ThrowPrefab == prefab)
            {
                return true;
            }
        }

        return false;
    }

    // Collects prefabs from recycled objects, damaging parts and every tool's throw prefab.
    private static void Scan()
    {
        foreach (AutoRecycleSelf recycled in Resources.FindObjectsOfTypeAll<AutoRecycleSelf>())
        {
            Add(recycled);
        }

        foreach (DamageEnemies damage in Resources.FindObjectsOfTypeAll<DamageEnemies>())
        {
            Add(damage);
        }

        foreach (ToolItem tool in ToolItemManager.GetAllTools())
        {
            GameObject? prefab = tool?.Usage.ThrowPrefab;
            if (prefab != null)
            {
                ByName[IdOf(prefab)] = prefab;
            }
        }
    }

    // A projectile is whole by the time it is thrown, so its own root is the prefab.
    private static void Add(Component? part)
    {
        if (part == null || !IsPrefab(part.gameObject))
        {
            return;
        }

        // Registers the root even when the component sits on a child, so the id always names the
        // whole prefab.
        GameObject root = part.transform.root.gameObject;
        ByName[IdOf(root)] = root;
    }
}
