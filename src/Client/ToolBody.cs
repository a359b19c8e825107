/*
 * Binds one spawned tool instance to its prefab's ToolShape and keeps, for each part, the
 * components that the shape flagged. On the hero's owner, Read samples each part's activity,
 * visibility, emission, sound, clip or animator state, tint, turn and displacement, and ToolLook
 * encodes them in shape order. On watchers, Show decodes the same bytes against the same shape and
 * applies them. Show takes the look array it returned last time and restarts particles, sounds,
 * clips, states, tints and turns only where they changed, so callers must pass each result back
 * in. Both sides need the same prefab for the part indices to line up.
 */
using EnemySyncRevamped.Core.Client;
using UnityEngine;

namespace EnemySyncRevamped.Client;

//The readable, writable handles to one spawned tool of a Hero, by its prefab's shape
//Read on the hero's owner, written on everyone seeing him
internal sealed class ToolBody
{
    /// <summary>
    /// These are keywords on the sprite. ReadTint checks the hue-shift keyword before the recolour
    /// keyword.
    /// </summary>
    private const string Recolour = "RECOLOUR";
    private const string CanHueShift = "CAN_HUESHIFT";

    private readonly ToolShape _shape;
    /// <summary>
    /// Runs parallel to _shape.Parts. An entry is null where the instance has no such part.
    /// </summary>
    private readonly Part[] _parts;

    public ToolBody(GameObject prefab, Transform instance)
    {
        _shape = ToolShape.Of(prefab);
        Transform[] found = _shape.Find(instance);
        _parts = new Part[found.Length];
        for (int part = 0; part < found.Length; part++)
        {
            Transform transform = found[part];
            if (transform == null)
            {
                continue; //A part this instance has not
            }

            ToolPart kind = _shape.Parts[part];
            // A handle is fetched only when the shape says the prefab had that component on this
            // part.
            _parts[part] = new Part
            {
                Transform = transform,
                Picture = kind.Is(ToolPartKind.Picture) ? FindPicture(transform) : null,
                Particles = kind.Is(ToolPartKind.Particles) ? transform.GetComponent<ParticleSystem>() : null,
                Sound = kind.Is(ToolPartKind.Sound) ? transform.GetComponent<AudioSource>() : null,
                Clips = kind.Is(ToolPartKind.Clips) ? transform.GetComponent<tk2dSpriteAnimator>() : null,
                Sprite = kind.Is(ToolPartKind.Tinted) ? transform.GetComponent<tk2dSprite>() : null,
                Animator = kind.Is(ToolPartKind.Animator) ? transform.GetComponent<Animator>() : null
            };
        }
    }

    /// <summary>
    /// Skips particle renderers, as ToolShape does, so Picture is the first other renderer or null.
    /// </summary>
    private static Renderer FindPicture(Transform part)
    {
        foreach (Renderer renderer in part.GetComponents<Renderer>())
        {
            if (renderer is ParticleSystemRenderer)
            {
                continue;
            }

            return renderer;
        }

        return null;
    }

    /// <summary>
    /// The first part whose name matches decides the answer. If no part matches, the result is
    /// false.
    /// </summary>
    public bool IsVisible(string name)
    {
        foreach (Part part in _parts)
        {
            if (part == null || part.Transform == null || part.Transform.name != name)
            {
                continue;
            }

            return part.Transform.gameObject.activeInHierarchy && part.Picture != null && part.Picture.enabled;
        }

        return false;
    }

    /// <summary>
    /// Returns true when any part that is active in the hierarchy has an enabled picture, emitting
    /// or living particles, or playing sound.
    /// </summary>
    public bool ShowsAnything()
    {
        foreach (Part part in _parts)
        {
            if (part == null || part.Transform == null || !part.Transform.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (part.Picture != null && part.Picture.enabled)
            {
                return true;
            }

            if (part.Particles != null && (part.Particles.isEmitting || part.Particles.particleCount > 0))
            {
                return true;
            }

            if (part.Sound != null && part.Sound.isPlaying)
            {
                return true;
            }
        }

        return false;
    }

    public byte[] Read()
    {
        ToolPartLook[] look = new ToolPartLook[_parts.Length];
        for (int part = 0; part < look.Length; part++)
        {
            Part body = _parts[part];
            if (body != null && body.Transform != null)
            {
                // A part without a transform keeps the default look, whose Active is false.
                look[part] = Read(body, part);
            }
        }

        return ToolLook.Encode(_shape.Parts, look);
    }

    private ToolPartLook Read(Part part, int index)
    {
        ToolPart kind = _shape.Parts[index];
        // This reads activeSelf rather than activeInHierarchy, because Show sets each part's own
        // flag and a parent's state travels in its own entry. For an inactive part, only Active is
        // filled in.
        ToolPartLook look = new() { Active = part.Transform.gameObject.activeSelf };
        if (!look.Active)
        {
            return look;
        }

        look.Visible = part.Picture != null && part.Picture.enabled;
        // A non-looping system that has stopped emitting but still has live particles counts as
        // emitting. This lets a one-shot burst reach watchers. A looping system counts only while
        // it emits.
        look.Emitting = part.Particles != null && (part.Particles.isEmitting
            || (!part.Particles.main.loop && part.Particles.particleCount > 0));
        look.Sounding = part.Sound != null && part.Sound.isPlaying;
        if (part.Clips != null && part.Clips.CurrentClip != null)
        {
            // The clip id is shifted by one so that 0 can mean no clip. For example, clip id 0 is
            // sent as 1.
            look.Clip = (ushort)(part.Clips.Library.GetClipIdByName(part.Clips.CurrentClip) + 1);
        }

        if (part.Animator != null && part.Animator.isActiveAndEnabled && part.Animator.runtimeAnimatorController != null)
        {
            // This is the short name hash of layer 0. A hash of 0 is skipped by Show.
            look.AnimatorState = part.Animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
        }

        if (part.Sprite != null)
        {
            ReadTint(part.Sprite, ref look);
        }

        if (kind.Is(ToolPartKind.Turns))
        {
            // A full turn maps onto one byte. For example, 90° gives 64, and 359.9° rounds to 256,
            // which wraps to 0, the same as 0°.
            look.Turn = unchecked((byte)(Mathf.RoundToInt(part.Transform.localEulerAngles.z / 360f * 256f)));
        }

        if (kind.Is(ToolPartKind.Moves))
        {
            ReadPlace(part.Transform, _shape.Usual(index), ref look);
        }

        return look;
    }

    //Where a part has been sent away from where the prefab sits it
    private static void ReadPlace(Transform part, (Vector3 Position, Vector3 Scale) usual, ref ToolPartLook look)
    {
        Vector3 position = part.localPosition;
        Vector3 scale = part.localScale;
        // Only x and y are compared. Within 0.02 units the part counts as unmoved, and no place is
        // sent.
        look.Moved = Vector2.Distance(position, usual.Position) > 0.02f ||
                     Vector2.Distance(scale, usual.Scale) > 0.02f; //Float wiggle is not a move
        if (!look.Moved)
        {
            return;
        }

        // Values are stored in hundredths. For example, x = 1.234 is sent as 123 and shown as
        // 1.23.
        look.X = Hundredths(position.x);
        look.Y = Hundredths(position.y);
        look.ScaleX = Hundredths(scale.x);
        look.ScaleY = Hundredths(scale.y);
    }

    private static short Hundredths(float value)
    {
        // Values beyond ±327.67 are capped at the short range.
        return (short)Mathf.Clamp(Mathf.RoundToInt(value * 100f), short.MinValue, short.MaxValue);
    }

    private static void ReadTint(tk2dSprite sprite, ref ToolPartLook look)
    {
        if (sprite.HasKeyword(CanHueShift))
        {
            float hue = 0f;
            // If there are no material floats or the property is absent, the hue stays 0 and is
            // sent as 1000.
            sprite.materialFloats?.TryGetValue(PoisonTintBase.HueShiftPropId, out hue);
            look.Tint = ToolTint.HueShift; //A hue is -1 to 1
            // The range -1 to 1 becomes 0 to 2000 in thousandths. For example, -0.25 gives 750.
            look.TintValue = Mathf.RoundToInt((hue + 1f) * 1000f);
        }
        else if (sprite.HasKeyword(Recolour))
        {
            Color32 colour = sprite.color;
            look.Tint = ToolTint.Colour;
            // RGB is packed into 24 bits and alpha is dropped. For example, (255, 128, 0) gives
            // 0xFF8000.
            look.TintValue = (colour.r << 16) | (colour.g << 8) | colour.b;
        }
    }

    public ToolPartLook[] Show(byte[] bytes, ToolPartLook[] before)
    {
        ToolPartLook[] look = new ToolPartLook[_parts.Length];
        if (!ToolLook.TryDecode(_shape.Parts, bytes, look))
        {
            // Bytes that fail to decode change nothing. The old look is returned so the next call
            // still compares against what is drawn.
            return before;
        }

        for (int part = 0; part < look.Length; part++)
        {
            Part body = _parts[part];
            if (body == null || body.Transform == null)
            {
                continue;
            }

            // before is null on the first call. A part that was inactive last time also counts as
            // new, so it gets a full apply.
            bool had = before is not null && before[part].Active;
            // The root's own activity is left to the caller. Only the parts below it are switched
            // here.
            if (part > 0 && body.Transform.gameObject.activeSelf != look[part].Active)
            {
                body.Transform.gameObject.SetActive(look[part].Active);
            }

            if (!look[part].Active)
            {
                continue;
            }

            Show(body, part, in look[part], had ? before[part] : null);
        }

        return look;
    }

    //Onto a part, its previous look (null on its first) showing only the changes
    private void Show(Part part, int index, in ToolPartLook look, ToolPartLook? before)
    {
        ToolPart kind = _shape.Parts[index];
        if (kind.Is(ToolPartKind.Moves))
        {
            // Place is applied on every call, not only on change. An unmoved part is put back
            // where the prefab sits it.
            ShowPlace(part.Transform, _shape.Usual(index), in look);
        }

        if (part.Picture != null)
        {
            part.Picture.enabled = look.Visible;
        }

        // With no previous look, the fallback is the opposite of the current value, so the first
        // show always applies. Stopping on a first show also clears the particles, while a later
        // stop lets live particles fade.
        if (part.Particles != null && look.Emitting != (before?.Emitting ?? !look.Emitting))
        {
            if (look.Emitting)
            {
                part.Particles.Play(false);
            }
            else if (before is null)
            {
                part.Particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            else
            {
                part.Particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        // This uses the same first-show rule as particles. Play is called only when there is a
        // clip and it isn't already playing.
        if (part.Sound != null && look.Sounding != (before?.Sounding ?? !look.Sounding))
        {
            if (!look.Sounding)
            {
                part.Sound.Stop();
            }
            else if (part.Sound.clip != null && !part.Sound.isPlaying)
            {
                part.Sound.Play();
            }
        }

        // A clip is restarted only when its id changes, and 0 leaves the animator alone. With no
        // previous look the comparison is against null, so the clip plays.
        if (part.Clips != null && look.Clip != 0 && look.Clip != before?.Clip)
        {
            // Subtracting one undoes the offset that Read added.
            tk2dSpriteAnimationClip clip = part.Clips.Library.GetClipById(look.Clip - 1);
            if (clip is not null)
            {
                part.Clips.Play(clip);
                part.Clips.PlayFromFrame(0);
            }
        }

        if (part.Animator != null && look.AnimatorState != 0 && look.AnimatorState != before?.AnimatorState)
        {
            part.Animator.Play(look.AnimatorState, 0, 0f);
        }

        // The tint is applied on the first show and whenever its kind or value changes.
        if (part.Sprite != null && (before is null || look.Tint != before.Value.Tint
                                                   || look.TintValue != before.Value.TintValue))
        {
            ShowTint(part, in look);
        }

        if (kind.Is(ToolPartKind.Turns) && look.Turn != before?.Turn)
        {
            Vector3 angles = part.Transform.localEulerAngles;
            // The byte is turned back into degrees. For example, 64 becomes 90°.
            part.Transform.localEulerAngles = new Vector3(angles.x, angles.y, look.Turn * 360f / 256f);
        }
    }

    //Where a part went, or back to where the prefab sits it
    private static void ShowPlace(Transform part, (Vector3 Position, Vector3 Scale) usual, in ToolPartLook look)
    {
        // z comes from the prefab because only x and y are sent.
        part.localPosition = look.Moved
            ? new Vector3(look.X / 100f, look.Y / 100f, usual.Position.z)
            : usual.Position;
        part.localScale = look.Moved
            ? new Vector3(look.ScaleX / 100f, look.ScaleY / 100f, usual.Scale.z)
            : usual.Scale;
    }

    //Back to the part's own tint before one is put on
    private static void ShowTint(Part part, in ToolPartLook look)
    {
        tk2dSprite sprite = part.Sprite;
        // The colour the sprite had before the last tint is restored first. This stops tints from
        // stacking and keeps a recolour from being saved as the base.
        if (part.Untinted is { } untinted)
        {
            sprite.DisableKeyword(CanHueShift);
            sprite.DisableKeyword(Recolour);
            sprite.color = untinted;
            part.Untinted = null;
        }

        if (look.Tint == ToolTint.None)
        {
            return;
        }

        part.Untinted = sprite.color;
        if (look.Tint == ToolTint.HueShift)
        {
            sprite.EnableKeyword(CanHueShift);
            // For example, 750 becomes -0.25.
            sprite.SetFloat(PoisonTintBase.HueShiftPropId, look.TintValue / 1000f - 1f);
        }
        else
        {
            sprite.EnableKeyword(Recolour);
            // Alpha is always full, since the packed value carries none.
            sprite.color = new Color32((byte)(look.TintValue >> 16), (byte)(look.TintValue >> 8), (byte)look.TintValue, byte.MaxValue);
        }
    }

    private sealed class Part
    {
        public Transform Transform;
        public Renderer Picture;
        public ParticleSystem Particles;
        public AudioSource Sound;
        public tk2dSpriteAnimator Clips;
        public tk2dSprite Sprite;
        public Animator Animator;
        /// <summary>
        /// The colour before Show put a tint on. It is null while no tint is applied.
        /// </summary>
        public Color? Untinted;
    }
}
