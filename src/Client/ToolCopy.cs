/*
 * Builds and recycles a drawn copy of a teammate's tool. Create finds the prefab by id, reuses a
 * pooled copy or builds one, and sets the copy's poison override. The constructor instantiates the
 * prefab under an inactive parent and strips everything but drawing components. It then moves the
 * copy under a holder object that survives scene loads and binds a ToolBody to it. Move places the
 * copy from a pose, or through HandHolder for the hand tool, and SetLook activates it and applies
 * look bytes. Remove resets the copy and returns it to a per-prefab pool, destroying it when the
 * pool is full.
 */
using System;
using System.Collections.Generic;
using EnemySyncRevamped.Core.Client;
using UnityEngine;

namespace EnemySyncRevamped.Client;

//One tool of a teammate, drawn where his hero is
internal sealed class ToolCopy : IToolCopy
{
    private const int MostSpare = 8; //Unused copies of a tool kept for reuse
    /// <summary>
    /// Pools are keyed by prefab, so the most recently removed copy is reused first.
    /// </summary>
    private static readonly Dictionary<GameObject, Stack<ToolCopy>> Spare = new();
    /// <summary>
    /// Created on first use and kept across scene loads.
    /// </summary>
    private static Transform _storage;

    private readonly GameObject _prefab;
    private readonly GameObject _object;
    private readonly ToolBody _body;
    private ToolPartLook[] _look; //What is drawn now, for its next one to compare with
    /// <summary>
    /// Set only for the hand tool, and dropped on Remove.
    /// </summary>
    private HandHolder _holder;

    public static ToolCopy Create(ushort player, uint prefabId, bool poisoned)
    {
        //One SSMP throws is drawn by SSMP already
        GameObject prefab = ToolPrefabs.Find(prefabId);
        if (prefab != null && ToolPrefabs.IsThrownBySsmp(prefab))
        {
            return null;
        }

        if (prefab == null)
        {
            Log.Verbose($"A teammate's tool ({prefabId:X8}) is not known here and cannot be shown");
            return null;
        }

        // Returns null for unknown prefabs and for those SSMP draws, so callers must handle null.
        ToolCopy copy = TakeSpare(prefab) ?? new ToolCopy(prefab);
        copy._holder = prefabId == HandTools.Id ? new HandHolder(player, prefab.transform) : null;

        // Inactive children are included too, so parts that appear later also carry the override.
        foreach (PoisonTintBase tint in copy._object.GetComponentsInChildren<PoisonTintBase>(true))
        {
            tint.isStateOverridden = true;
            tint.isPoisonOverride = poisoned;
        }

        return copy;
    }

    private ToolCopy(GameObject prefab)
    {
        _prefab = prefab;

        //Built under an inactive parent, so that nothing of it runs before it is stripped
        GameObject unbuilt = new("Enemy Sync Tool");
        unbuilt.SetActive(false);
        unbuilt.transform.SetParent(Holder, false);
        _object = UnityEngine.Object.Instantiate(prefab, unbuilt.transform, false);
        // The copy itself is inactive so that moving it under the active holder doesn't start it.
        // SetLook activates it later.
        _object.SetActive(false);
        Strip(_object);

        // Only the root's direct children are checked here.
        foreach (Transform child in _object.transform)
        {
            if (HandTools.IsLeftOut(child))
            {
                child.gameObject.SetActive(false);
            }
        }

        _object.transform.SetParent(Holder, false);
        UnityEngine.Object.Destroy(unbuilt);
        // The body is built after stripping, so its handles point only at surviving components.
        _body = new ToolBody(prefab, _object.transform);
    }

    private static Transform Holder
    {
        get
        {
            // Unity's null check also catches a holder whose object was destroyed.
            if (_storage == null)
            {
                GameObject holder = new("Enemy Sync Tools");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _storage = holder.transform;
            }

            return _storage;
        }
    }

    private static ToolCopy TakeSpare(GameObject prefab)
    {
        if (!Spare.TryGetValue(prefab, out Stack<ToolCopy> pile))
        {
            return null;
        }

        while (pile.Count > 0)
        {
            ToolCopy copy = pile.Pop();
            // Copies whose object was destroyed are dropped as they are popped.
            if (copy._object != null)
            {
                return copy;
            }
        }

        return null;
    }

    public void Move(in ToolPose pose)
    {
        if (_object == null)
        {
            return;
        }

        Transform transform = _object.transform;
        if (_holder is not null)
        {
            // The hand tool ignores the pose and is carried by HandHolder.
            _holder.Carry(transform);
        }
        else
        {
            transform.localPosition = new Vector3(pose.X, pose.Y, pose.Z);
            transform.localEulerAngles = new Vector3(0f, 0f, pose.Rotation);
            transform.localScale = new Vector3(pose.ScaleX, pose.ScaleY, 1f);
        }
    }

    public void SetLook(byte[] look)
    {
        if (_object == null)
        {
            return;
        }

        if (!_object.activeSelf)
        {
            _object.SetActive(true);
            foreach (TrailRenderer trail in _object.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.Clear(); //Where the object stood when it was last seen, is not a line to draw
            }
        }

        _look = _body.Show(look, _look);
        if (_holder is not null)
        {
            // The visibility of the "Tool Hornet" part sets the holder's Replaced flag.
            _holder.Replaced = _body.IsVisible(HandTools.HornetName);
        }
    }

    public void Remove()
    {
        _holder?.LetGo();
        _holder = null;
        if (_object == null)
        {
            return;
        }

        _object.SetActive(false);
        // Clearing the look makes the next SetLook after reuse apply everything as on a first
        // show.
        _look = null;
        if (!Spare.TryGetValue(_prefab, out Stack<ToolCopy> pile))
        {
            Spare[_prefab] = pile = new Stack<ToolCopy>();
        }

        if (pile.Count < MostSpare)
        {
            pile.Push(this);
        }
        else
        {
            // Past eight spares, the object is destroyed. This copy then returns early from Move
            // and SetLook.
            UnityEngine.Object.Destroy(_object);
        }
    }

    //Takes off all that is not needed for the look, and disables what cannot be taken off
    private static void Strip(GameObject copy)
    {
        foreach (Animator animator in copy.GetComponentsInChildren<Animator>(true))
        {
            // Turning off animator events and automatic clip starts means only Show starts
            // animations on the copy.
            animator.fireEvents = false;
        }

        foreach (tk2dSpriteAnimator clips in copy.GetComponentsInChildren<tk2dSpriteAnimator>(true))
        {
            clips.playAutomatically = false;
            clips.playAutomaticallyOnEnable = false;
        }

        List<Component> passive = new();
        // Every component outside the drawing set is a candidate for removal.
        foreach (Component component in copy.GetComponentsInChildren<Component>(true))
        {
            if (component != null && !IsOnlyLook(component))
            {
                passive.Add(component);
            }
        }

        // Removal runs in passes, because taking a component off can free others that only it
        // required. The loop stops once a pass removes nothing.
        while (passive.Count > 0)
        {
            int was = passive.Count;
            for (int at = passive.Count - 1; at >= 0; at--)
            {
                if (!IsNeeded(passive[at], passive))
                {
                    Component component = passive[at];
                    passive.RemoveAt(at);
                    // The component is destroyed immediately, so it is gone before the next
                    // requirement check and before the copy is ever activated.
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }

            if (passive.Count == was)
            {
                break; //What is left is required by what is left
            }
        }

        foreach (Component component in passive)
        {
            // Leftover components that aren't Behaviours stay as they are.
            if (component is Behaviour behaviour)
            {
                behaviour.enabled = false; //Kept, since another requires it
            }
        }
    }

    private static bool IsOnlyLook(Component component)
    {
        if (component is Transform or Renderer or MeshFilter or ParticleSystem or AudioSource or Animator
            or tk2dBaseSprite or tk2dSpriteAnimator or PoisonTintSpriteRenderer or UnityEngine.Rendering.SortingGroup)
        {
            return true;
        }

        // Components from this namespace are also kept.
        return component.GetType().Namespace == "TeamCherry.NestedFadeGroup";
    }

    private static bool IsNeeded(Component component, List<Component> others)
    {
        Type type = component.GetType();
        foreach (Component other in others)
        {
            if (ReferenceEquals(other, component) || other == null || other.gameObject != component.gameObject)
            {
                continue;
            }

            foreach (Attribute attribute in Attribute.GetCustomAttributes(other.GetType(), typeof(RequireComponent), true))
            {
                RequireComponent require = (RequireComponent)attribute;
                if (Needs(require.m_Type0, type) || Needs(require.m_Type1, type) || Needs(require.m_Type2, type))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// IsAssignableFrom lets a requirement for a base type cover any derived component.
    /// </summary>
    private static bool Needs(Type needed, Type type) => needed != null && needed.IsAssignableFrom(type);
}
