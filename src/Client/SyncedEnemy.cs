/*
 * Links one game enemy to a shared EnemyCore so that its health, physics, animation and visibility
 * can be read and, when another player controls it, overwritten. Init caches the enemy's
 * components and creates the core through EnemySync.Client. The core then reads Pose and Hp and
 * calls back into TakeHit, PlayHitEffect, Die, SnapTo and SetPuppetPhysics. Each frame, Update
 * runs Core.Update. When the core follows a remote pose, LateUpdate eases the transform toward
 * that pose and corrects facing, rotation, clip and visibility. SetPuppetPhysics and
 * ApplyRemoteTransform share _savedBodyType and _bodyOverridden, so the body type saved by either
 * one is what gets restored.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Core.Client;
using EnemySyncRevamped.Protocol;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace EnemySyncRevamped.Client;

internal sealed class SyncedEnemy : MonoBehaviour, IEnemyBody
{
    public string SceneName = string.Empty;
    public EnemyCore Core = null!;
    public HealthManager Hm = null!;
    public PlayMakerFSM[] FsmComponents = System.Array.Empty<PlayMakerFSM>();

    private Rigidbody2D _rb = null!;
    private RigidbodyType2D _savedBodyType = RigidbodyType2D.Dynamic;
    private bool _bodyOverridden;

    private tk2dSpriteAnimator _animator = null!;
    private Renderer _renderer = null!;
    private Collider2D _collider = null!;
    private readonly PoseFlagCorrector _flags = new();
    /// <summary>
    /// Unscaled time when the local clip first differed from the remote one; -1 means no mismatch
    /// is being timed.
    /// </summary>
    private float _clipMismatchSince = -1f;

    public readonly HashSet<DamageTag> ShownEffects = new();
    /// <summary>
    /// Built on the first FindClip call from the animator's library, keyed by the same name hash
    /// that Pose reports.
    /// </summary>
    private Dictionary<int, tk2dSpriteAnimationClip> _clipsByHash = null!;

    public void Init(uint id, string key, string sceneName, HealthManager hm, SyncedEnemy? groupRoot)
    {
        Hm = hm;
        SceneName = sceneName;
        _rb = GetComponent<Rigidbody2D>();
        _animator = GetComponent<tk2dSpriteAnimator>();
        _renderer = GetComponent<Renderer>();
        _collider = GetComponent<Collider2D>();
        // The core joins the group root's core when there is one. The last flag is set from the hp
        // at Init time: 250 gives true and 150 gives false.
        Core = EnemySync.Client.CreateEnemy(id, key, this, groupRoot != null ? groupRoot.Core : null, hm.hp >= 200);
        Core.Tag = this;
    }

    public bool IsRoot => Core != null && Core.IsRoot;

    public int Hp
    {
        get => Hm != null ? Hm.hp : 0;
        set { if (Hm != null) Hm.hp = value; }
    }

    /// <summary>
    /// A missing health manager counts as dead.
    /// </summary>
    public bool IsDead => Hm == null || Hm.GetIsDead();

    /// <summary>
    /// Unity's overloaded equality makes `this != null` false once the component is destroyed, so a
    /// destroyed enemy reads as inactive.
    /// </summary>
    public bool IsActive => this != null && gameObject.activeInHierarchy;

    /// <summary>
    /// A missing body reports zero velocity, and a missing renderer or collider reports visible or
    /// solid, so remote copies are not hidden by absent components.
    /// </summary>
    public EnemyPose Pose
    {
        get
        {
            Transform t = transform;
            Vector2 velocity = _rb != null ? _rb.linearVelocity : Vector2.zero;
            return new EnemyPose
            {
                X = t.position.x,
                Y = t.position.y,
                ScaleX = t.localScale.x,
                Rotation = t.eulerAngles.z,
                VelX = velocity.x,
                VelY = velocity.y,
                ClipHash = CurrentClipHash(),
                Visible = _renderer == null || _renderer.enabled,
                Solid = _collider == null || _collider.enabled,
            };
        }
    }

    /// <summary>
    /// The first puppet call saves the original body type, and repeated calls keep that first
    /// value. Releasing restores the type only if it was overridden.
    /// </summary>
    public void SetPuppetPhysics(bool puppet)
    {
        if (_rb == null) return;
        if (puppet)
        {
            if (!_bodyOverridden)
            {
                _savedBodyType = _rb.bodyType;
                _bodyOverridden = true;
            }
            _rb.bodyType = RigidbodyType2D.Kinematic;
            _rb.linearVelocity = Vector2.zero;
        }
        else if (_bodyOverridden)
        {
            _bodyOverridden = false;
            _rb.bodyType = _savedBodyType;
        }
    }

    public void SnapTo(float x, float y) => transform.position = new Vector3(x, y, transform.position.z);

    public void Die(float? direction, byte attackType, byte nailElement) =>
        Hm.Die(direction, (AttackTypes)attackType, (NailElements)nailElement,
            null, true, 1f, false, false);

    /// <summary>
    /// Stops for dead enemies and for hits the enemy blocks in the hit's cardinal direction. The
    /// hit is sourced from the attacker's player object, or from the enemy itself when that object
    /// is gone.
    /// </summary>
    public void TakeHit(DamagePacket packet, float multiplier, ushort attackerId)
    {
        if (Hm.GetIsDead()) return;

        int cardinal = DirectionUtils.GetCardinalDirection(packet.Direction);

        if (Hm.IsBlockingByDirection(cardinal, (AttackTypes)packet.AttackType, (SpecialTypes)packet.SpecialType))
            return;

        GameObject? attacker = Players.GetPlayerObject(attackerId);

        var instance = new HitInstance
        {
            Source = attacker != null ? attacker : gameObject,
            AttackType = (AttackTypes)packet.AttackType,
            NailElement = (NailElements)packet.NailElement,
            DamageDealt = packet.Amount,
            Multiplier = multiplier,
            Direction = packet.Direction,
            MagnitudeMultiplier = packet.MagnitudeMultiplier,
            StunDamage = packet.StunDamage,
            SpecialType = (SpecialTypes)packet.SpecialType,
            HitEffectsType = (EnemyHitEffectsProfile.EffectsTypes)packet.EffectsType,
            CanWeakHit = packet.CanWeakHit,
            CriticalHit = packet.CriticalHit,
            NonLethal = packet.NonLethal,
            IsFirstHit = true,
            IsHeroDamage = false,
        };

        // A nail hit on a nail-immune enemy lifts the immunity for this one TakeDamage, unless the
        // client says immunity should block this teammate's hit. The finally block restores the
        // immunity even if TakeDamage throws.
        bool knockOff = instance.AttackType == AttackTypes.Nail
                        && Hm.immuneToNailAttacks
                        && !EnemySync.Client.NailImmunityBlocksTeammateHit(Core);
        if (knockOff) Hm.immuneToNailAttacks = false;
        try { Hm.TakeDamage(instance); }
        finally { if (knockOff) Hm.immuneToNailAttacks = true; }
    }

    public void PlayHitEffect(HitEffectPacket packet)
    {
        if (Hm.GetIsDead()) return;

        GameObject? attacker = Players.GetPlayerObject(packet.AttackerId);
        GameObject source = attacker != null ? attacker : gameObject;
        var instance = new HitInstance
        {
            Source = source,
            AttackType = (AttackTypes)packet.AttackType,
            NailElement = (NailElements)packet.NailElement,
            HitEffectsType = (EnemyHitEffectsProfile.EffectsTypes)packet.EffectsType,
            Direction = packet.Direction,
            RageHit = packet.RageHit,
            DamageDealt = 1,
            Multiplier = 1f,
            MagnitudeMultiplier = 1f,
        };

        // Normal hit effects become BlackThread effects while the enemy is visibly threaded.
        if (instance.HitEffectsType == EnemyHitEffectsProfile.EffectsTypes.Normal
            && Hm.hasBlackThreadState
            && Hm.blackThreadState.IsVisiblyThreaded)
            instance.HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.BlackThread;

        // The slash impact is its own prefab, spawned halfway to the attacker,
        // offset by the enemy's effectOrigin.
        if (packet.SlashImpact && Hm.slashImpactPrefab != null)
            SpawnSlashImpact(source.transform.position, packet.Direction);

        Hm.hitEffectReceiver?.ReceiveHitEffect(instance);
    }

    public void ShowDamageEffect(uint effect, int ticks) => DamageEffects.Show(this, effect, ticks);

    private void SpawnSlashImpact(Vector3 from, float direction)
    {
        // Spawns at the midpoint between attacker and enemy. Example: attacker at (0,0) and enemy
        // at (4,2) give (2,1), plus effectOrigin.
        Transform impact = Hm.slashImpactPrefab.Spawn(
            (from + transform.position) * 0.5f + Hm.effectOrigin, Quaternion.identity).transform;
        int cardinal = DirectionUtils.GetCardinalDirection(direction);
        // Unity's integer Random.Range excludes its upper bound. Cardinal 1 gives 70–109 degrees,
        // 3 mirrors the hit direction as 180 minus it, and any other value gives 340–379. Cardinal
        // 2 flips the x scale.
        impact.SetRotation2D(cardinal switch
        {
            1 => Random.Range(70, 110),
            3 => 180 - direction,
            _ => Random.Range(340, 380),
        });
        impact.localScale = new Vector3(cardinal == 2 ? -1.7f : 1.7f, 1.7f, 1.7f);
    }

    // ------------------------------------------------------------------------
    // MonoBehaviour callbacks
    // ------------------------------------------------------------------------

    private void OnEnable() => Core?.OnEnabled();
    private void OnDisable() => Core?.OnDisabled();
    private void OnDestroy() => EnemyRegistry.Unregister(this);

    private void Update()
    {
        // Does nothing until Init has set the core and health manager.
        if (Core == null || Hm == null) return;
        Core.Update();
    }

    private void LateUpdate()
    {
        // Clears the visibility and clip correction state whenever the remote pose is not followed,
        // so timings from an earlier stretch don't carry over.
        if (Core == null || !Core.FollowsRemotePose)
        {
            _flags.Reset();
            _clipMismatchSince = -1f;
            return;
        }

        ApplyRemoteTransform();
    }

    private void ApplyRemoteTransform()
    {
        float now = Time.unscaledTime;
        EnemyPose pose = Core.RemotePose;
        Transform t = transform;
        Vector3 local = t.position;
        var target = new Vector2(pose.X, pose.Y);
        var current = new Vector2(local.x, local.y);

        // Jumps to the target when SnapNext is set or the gap exceeds 6 units (36 squared).
        // Otherwise it smooths frame-rate independently: at dt = 1/60, 1 − e^−0.3 ≈ 0.26 of the
        // gap closes per frame.
        Vector2 next = Core.SnapNext || (target - current).sqrMagnitude > 36f
            ? target
            : Vector2.Lerp(current, target, 1f - Mathf.Exp(-18f * Time.deltaTime));
        // SnapNext applies to one frame only.
        Core.SnapNext = false;

        t.position = new Vector3(next.x, next.y, local.z);

        if (_rb != null)
        {
            // The body follows the transform kinematically while the remote pose drives it.
            if (_rb.bodyType != RigidbodyType2D.Kinematic)
            {
                // Records the body type in the same fields SetPuppetPhysics uses, so
                // SetPuppetPhysics(false) restores it.
                _savedBodyType = _rb.bodyType;
                _bodyOverridden = true;
                _rb.bodyType = RigidbodyType2D.Kinematic;
            }
            // Moves the body along with the transform and zeroes its velocities, so physics does
            // not carry the enemy away from the remote position.
            _rb.position = next;
            _rb.linearVelocity = Vector2.zero;
            _rb.angularVelocity = 0f;
        }

        // Facing flips are applied instantly.
        Vector3 scale = t.localScale;
        // A remote ScaleX of zero is ignored rather than collapsing the sprite.
        if (pose.ScaleX != 0f && !Mathf.Approximately(scale.x, pose.ScaleX))
            t.localScale = new Vector3(pose.ScaleX, scale.y, scale.z);

        Vector3 euler = t.eulerAngles;
        // Rewrites rotation only past 0.5 degrees of difference. DeltaAngle handles wrap-around,
        // so 359 against 1 counts as 2 degrees.
        if (Mathf.Abs(Mathf.DeltaAngle(euler.z, pose.Rotation)) > 0.5f)
            t.rotation = Quaternion.Euler(euler.x, euler.y, pose.Rotation);

        CorrectAnimation(now, pose.ClipHash);
        CorrectVisibility(now, pose);
    }

    private void CorrectVisibility(float now, in EnemyPose pose)
    {
        if (_renderer != null && _flags.FixVisible(_renderer.enabled, pose.Visible, now))
            _renderer.enabled = pose.Visible;
        if (_collider != null && _flags.FixSolid(_collider.enabled, pose.Solid, now))
            _collider.enabled = pose.Solid;
    }

    private void CorrectAnimation(float now, int remoteClip)
    {
        // A remote hash of 0 means no clip, so nothing is corrected.
        if (_animator == null || remoteClip == 0) return;
        if (CurrentClipHash() == remoteClip)
        {
            _clipMismatchSince = -1f;
            return;
        }
        // A mismatch must last 0.35 s of unscaled time before the remote clip is forced. If first
        // seen at 10.0 s, the clip is forced at 10.35 s or later, so brief differences don't
        // restart animations.
        if (_clipMismatchSince < 0f) { _clipMismatchSince = now; return; }
        if (now - _clipMismatchSince < 0.35f) return;

        _clipMismatchSince = -1f;
        tk2dSpriteAnimationClip clip = FindClip(remoteClip);
        if (clip != null) _animator.Play(clip);
    }

    private int CurrentClipHash()
    {
        if (_animator == null) return 0;
        tk2dSpriteAnimationClip current = _animator.CurrentClip;
        // Hashes the clip name with FNV-1a, the same hash FindClip indexes by.
        return current == null ? 0 : Fnv1a.HashInt(current.name);
    }

    private tk2dSpriteAnimationClip FindClip(int hash)
    {
        if (_animator == null || _animator.Library == null) return null!;
        // If names collide, the last clip with that hash wins.
        if (_clipsByHash == null)
        {
            _clipsByHash = new Dictionary<int, tk2dSpriteAnimationClip>();
            tk2dSpriteAnimationClip[] clips = _animator.Library.clips;
            if (clips != null)
                foreach (tk2dSpriteAnimationClip? c in clips)
                    if (c != null && !string.IsNullOrEmpty(c.name))
                        _clipsByHash[Fnv1a.HashInt(c.name)] = c;
        }
        // Returns null when no clip has this hash, and CorrectAnimation then leaves the animator
        // alone.
        return _clipsByHash.TryGetValue(hash, out tk2dSpriteAnimationClip clip) ? clip : null!;
    }
}
