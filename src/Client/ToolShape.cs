/*
 * Builds once per prefab, and caches for the rest of the run, a flat depth-first list of the
 * prefab's transform tree. Each entry holds its parent's index and flags for the components it
 * carries and whether it may be turned or moved. Beside it, the shape keeps each part's sibling
 * index and name and its prefab local position and scale. Find lays that list over an instance and
 * gives one transform per part, or null where the instance lacks one; ToolBody reads and writes
 * through both.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core.Client;
using UnityEngine;

namespace EnemySyncRevamped.Client;

internal sealed class ToolShape
{
    private static readonly Dictionary<GameObject, ToolShape> Cache = new();

    public readonly List<ToolPart> Parts = new();
    private readonly List<(int Position, string Name)> _places = new();
    private readonly List<(Vector3 Position, Vector3 Scale)> _usual = new();

    public (Vector3 Position, Vector3 Scale) Usual(int part) => _usual[part];

    public static ToolShape Of(GameObject prefab)
    {
        if (!Cache.TryGetValue(prefab, out ToolShape shape)) //One shape per prefab
        {
            Cache[prefab] = shape = new ToolShape();
            // The root gets parent -1, so it never gets Turns or Moves. The moves flag is true
            // only for the HandTools.Original prefab, and every descendant inherits it.
            shape.Add(prefab.transform, parent: -1, animated: false, moves: prefab == HandTools.Original);
        }

        return shape;
    }

    //Find this prefab's parts inside an instance of it
    public Transform[] Find(Transform instance)
    {
        Transform[] found = new Transform[Parts.Count];
        found[0] = instance;

        // Add numbers a part before it recurses into its children, so found[parent] is already
        // filled. If a parent is missing, its whole subtree stays null.
        for (int part = 1; part < found.Length; part++) //A child is always after its parent
        {
            Transform parent = found[Parts[part].Parent];
            (int position, string name) = _places[part];
            if (parent == null)
            {
                continue;
            }

            // The recorded sibling slot is tried first. If the child there has another name, the
            // part is looked up by name among the parent's children instead.
            Transform child = position < parent.childCount ? parent.GetChild(position) : null;
            found[part] = child != null && child.name == name ? child : parent.Find(name);
        }

        return found;
    }

    private void Add(Transform part, int parent, bool animated, bool moves)
    {
        int at = Parts.Count;
        ToolPartKind kind = ToolPartKind.None;
        foreach (Component component in part.GetComponents<Component>())
        {
            switch (component)
            {
                case ParticleSystem:
                    kind |= ToolPartKind.Particles;
                    break;
                // ParticleSystemRenderer derives from Renderer, so it must be matched before the
                // Renderer case or particle parts would count as pictures.
                case ParticleSystemRenderer: continue; //A renderer under them, not a picture
                case Renderer: kind |= ToolPartKind.Picture; break;
                case AudioSource: kind |= ToolPartKind.Sound; break;
                case Animator: kind |= ToolPartKind.Animator; break;
                case tk2dSpriteAnimator: kind |= ToolPartKind.Clips; break;
                case tk2dSprite: kind |= ToolPartKind.Tinted; break;
            }
        }

        // Once a part or any ancestor has an Animator, neither it nor anything below it gets Turns
        // or Moves.
        animated |= (kind & ToolPartKind.Animator) != 0;
        if (parent >= 0 && !animated && (kind & ToolPartKind.Particles) == 0)
        {
            kind |= ToolPartKind.Turns;
        }

        if (parent >= 0 && !animated && moves)
        {
            kind |= ToolPartKind.Moves;
        }

        Parts.Add(new ToolPart(parent, kind));
        _places.Add((part.GetSiblingIndex(), part.name));
        _usual.Add((part.localPosition, part.localScale));
        for (int child = 0; child < part.childCount; child++)
        {
            // Children that HandTools leaves out get no index, so Find never looks for them.
            if (!HandTools.IsLeftOut(part.GetChild(child)))
            {
                Add(part.GetChild(child), at, animated, moves);
            }
        }
    }
}
