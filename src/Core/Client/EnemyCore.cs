/*
 * Keeps one enemy or an attack group in step across players: the root core holds the group's role,
 * owner, epoch, FSM slots and mirror buffer, and every member reads them through Root. Each frame
 * Update either publishes the local simulation (HP, pose, FSM states, revives) when the root owns
 * the group, or mirrors what arrives when it is a puppet. Incoming packets first pass
 * Root.ObserveRemoteEpoch, so anything from an older epoch is dropped before it touches state.
 * Deaths are versioned by Life, a counter raised on each revive, so a death report for an earlier
 * life cannot kill a revived enemy. HitPlan is a small set of flags with two presets.
 */
using System;
using System.Collections.Generic;
using EnemySyncRevamped.Protocol;

namespace EnemySyncRevamped.Core.Client;

/// <summary>
/// One synchronized simulation: one enemy, or a whole attack group. The visual body and all
/// its FSMs move together.
/// </summary>
public sealed class EnemyCore
{
    /// <summary>
    /// Pose packets go out at most 15 times per second; SendStateIfNeeded gates on _nextStateAt,
    /// which it advances by this step.
    /// </summary>
    public const float StateInterval = 1.0f / 15f;
    public const float HeartbeatInterval = 1f;
    /// <summary>
    /// Seconds after a root becomes active during which a puppet neither blocks native FSM
    /// transitions nor applies mirrored states.
    /// </summary>
    public const float SpawnGrace = 0.6f;
    /// <summary>
    /// The owner resends a full FSM snapshot, flagged as a refresh, at least this often in seconds.
    /// </summary>
    public const float RefreshInterval = 10f;

    /// <summary>
    /// A blocked transition asks for ownership only if the hero is within this distance of the
    /// enemy.
    /// </summary>
    public const float StimulusClaimRange = 30f;
    /// <summary>
    /// Seconds after a local hero hit during which unexplained HP loss is still forwarded to the
    /// owner as raw damage.
    /// </summary>
    public const float RawDamageAttributionWindow = 10f;

    private readonly EnemySyncClient _client;

    public uint Id { get; }
    public string Key { get; }
    public IEnemyBody Body { get; }
    public EnemyCore Root { get; }
    /// <summary>
    /// The root is the core whose Root points back to itself; role, owner, epoch and FSM work are
    /// only acted on by the root.
    /// </summary>
    public bool IsRoot => ReferenceEquals(Root, this);
    public bool IsLarge { get; }
    public bool IsRuntimeSpawn { get; set; }

    public readonly List<EnemyCore> Members = new List<EnemyCore>();
    public object Tag { get; set; }

    public GroupRole Role { get; private set; }
    /// <summary>
    /// ushort.MaxValue is the "no owner" value throughout.
    /// </summary>
    public ushort OwnerId { get; private set; } = ushort.MaxValue;
    public uint Epoch { get; private set; }
    public OwnershipTimers Timers = OwnershipTimers.Create();

    public bool HasHeroGuard;
    public double HeroLockedOutUntil;

    public FsmSlot[] Fsms { get; private set; } = Array.Empty<FsmSlot>();
    private readonly Dictionary<uint, FsmSlot> _fsmById = new Dictionary<uint, FsmSlot>();
    private readonly FsmMirrorBuffer _mirror = new FsmMirrorBuffer();
    private readonly List<MirroredState> _scratch = new List<MirroredState>();

    public ushort TargetId = ushort.MaxValue;
    public ushort RemoteTargetId = ushort.MaxValue;

    private double _graceUntil;
    private double _nextRefreshAt;
    private bool _sendSnapshotNextUpdate;
    private bool _blockedLastFrame;
    public bool InGrace => _client.Now < _graceUntil;

    /// <summary>
    /// While the client is inactive every core behaves as Unowned, whatever Role holds.
    /// </summary>
    public GroupRole EffectiveRole => _client.Active ? Role : GroupRole.Unowned;

    /// <summary>
    /// True for a live puppet root past its grace; when it turns false, Update resumes the native
    /// FSMs.
    /// </summary>
    public bool BlocksNativeTransitions => _client.Active && Role == GroupRole.Puppet && !IsDeadNet && !InGrace;

    public byte Life { get; private set; }
    public int LastObservedHp { get; private set; }
    public bool WasDeadWhenDisabled { get; private set; }

    /// <summary>
    /// DeadLife starts at -1, so nothing is dead until a death is recorded; e.g. Life 0 and a death
    /// sets DeadLife 0, dead; a revive raises Life to 1, and 0 &gt;= 1 fails, alive again.
    /// </summary>
    public bool IsDeadNet => DeadLife >= Life;
    public int DeadLife { get; private set; } = -1;
    private float? _pendingDeathDirection;
    private byte _pendingDeathAttack = 1;
    public bool LocalDeathPending { get; private set; }
    public double NextClaimAllowed;
    private double _aliveAgainSince = -1;

    private EntityDeathPacket _pendingRemoteDeath;
    private int _remoteDeathDelay;

    public double LastHitEffectAt = double.MinValue;

    public bool HasRemotePose { get; private set; }
    public EnemyPose RemotePose;
    public double RemotePoseTime;

    public bool SnapNext;

    /// <summary>
    /// A member copies the received pose only after one has arrived and while alive, with the root
    /// a puppet past its grace.
    /// </summary>
    public bool FollowsRemotePose =>
        HasRemotePose && _client.Active && !IsDeadNet && Root.EffectiveRole == GroupRole.Puppet && !Root.InGrace;

    /// <summary>
    /// int.MinValue never equals a real HP, so resetting to it forces the next SendHpIfChanged to
    /// send.
    /// </summary>
    private int _lastHpSent = int.MinValue;
    private uint _hpSeqOut;
    /// <summary>
    /// Incoming HP is ordered by the (epoch, sequence) pair, checked with Versions.IsNewer.
    /// </summary>
    private uint _hpEpochIn;
    private uint _hpSeqIn;

    public double LastLocalHeroHitAt = -100;
    public readonly ScaledDamageAccumulator RawDamage = new ScaledDamageAccumulator();

    /// <summary>
    /// -100 lies far enough in the past that the once-per-second checks pass on the first send.
    /// </summary>
    private double _lastStateSentAt = -100;
    private int _lastSentHpInState = int.MinValue;
    private ushort _lastSentTarget = ushort.MaxValue;

    public double LastRemoteStateAt;
    public double TurnEndsAt;
    public uint TurnEpoch;

    /// <summary>
    /// A null root makes this core its own root; every core, root included, adds itself to its
    /// root's Members.
    /// </summary>
    internal EnemyCore(EnemySyncClient client, uint id, string key, IEnemyBody body, EnemyCore root, bool isLarge)
    {
        _client = client;
        Id = id;
        Key = key;
        Body = body;
        IsLarge = isLarge;
        Root = root ?? this;
        Root.Members.Add(this);
        LastObservedHp = body.Hp;
        // Only a root that is already active on creation starts with spawn grace; otherwise
        // OnEnabled starts it.
        if (IsRoot && body.IsActive)
            _graceUntil = client.Now + SpawnGrace;
    }

    /// <summary>
    /// Slots are indexed by Id; with a duplicate Id the dictionary keeps the later slot while Fsms
    /// keeps both.
    /// </summary>
    public void SetFsms(FsmSlot[] slots)
    {
        Fsms = slots;
        _fsmById.Clear();
        foreach (var slot in slots)
            _fsmById[slot.Id] = slot;
    }

    /// <summary>The enemy just woke from its pool: it is alive again, none of what we knew holds.</summary>
    public void ResetForNewVisit()
    {
        // Only the root drops ownership and mirrored FSM state; members below only clear their own
        // sync baselines.
        if (IsRoot)
        {
            if (Role == GroupRole.Owner)
                _client.Host.OnStopOwning(this);
            Role = GroupRole.Unowned;
            OwnerId = ushort.MaxValue;
            Epoch = 0;
            Timers = OwnershipTimers.Create();
            NextClaimAllowed = 0;
            _mirror.Reset();
            TargetId = ushort.MaxValue;
            RemoteTargetId = ushort.MaxValue;
            TurnEndsAt = 0;
            HeroLockedOutUntil = 0;
        }
        HasRemotePose = false;
        _hpEpochIn = 0;
        _hpSeqIn = 0;
        _lastHpSent = int.MinValue;
        _lastStateSentAt = -100;
        LastObservedHp = Body.Hp;
        // With HasRemotePose cleared, FollowsRemotePose is false, so this takes the body out of
        // puppet physics if it was in it.
        SyncPhysics();
    }

    public void OnEnabled()
    {
        if (IsRoot)
            _graceUntil = _client.Now + SpawnGrace;
        // A remote death received while disabled is applied two updates after the enemy is enabled
        // again.
        if (_pendingRemoteDeath != null)
            _remoteDeathDelay = 2;
        // The first pose applied after enabling jumps straight to the target instead of moving
        // there.
        SnapNext = true;
        LastObservedHp = Body.Hp;
    }

    /// <summary>
    /// Ends the root's spawn grace at once and snaps every member to its next remote pose.
    /// </summary>
    public void FollowOwnerNow()
    {
        if (!IsRoot) return;
        _graceUntil = 0;
        foreach (var member in Members)
            member.SnapNext = true;
    }

    public void OnDisabled()
    {
        // Counts as dead if the body died locally or the network has recorded a death for the
        // current life.
        WasDeadWhenDisabled = Body.IsDead || IsDeadNet;
    }

    // ------------------------------------------------------------------- ownership

    public void ApplyOwner(ushort owner, uint epoch)
    {
        if (!IsRoot) return;
        if (epoch < Epoch) return;
        if (epoch == Epoch && owner == OwnerId) return;
        Epoch = epoch;
        OwnerId = owner;
        var role = owner == ushort.MaxValue ? GroupRole.Unowned : owner == _client.LocalId ? GroupRole.Owner : GroupRole.Puppet;
        SetRole(role);
    }

    /// <summary>
    /// Returns false for a stale epoch so callers drop the packet; a newer epoch whose owner is not
    /// yet known makes the group a puppet, and an equal epoch is accepted unchanged.
    /// </summary>
    public bool ObserveRemoteEpoch(uint epoch)
    {
        if (epoch < Epoch) return false;
        if (epoch > Epoch)
        {
            Epoch = epoch;
            OwnerId = ushort.MaxValue;
            SetRole(GroupRole.Puppet);
        }
        return true;
    }

    internal void BecomeUnowned()
    {
        OwnerId = ushort.MaxValue;
        SetRole(GroupRole.Unowned);
    }

    /// <summary>
    /// Root only. Setting the same role again still acts: a puppet adopts the current epoch in its
    /// mirror, and an owner restarts FSM sequence numbers and queues a fresh snapshot, as for a
    /// newly gained ownership.
    /// </summary>
    public void SetRole(GroupRole role)
    {
        if (!IsRoot) return;
        if (Role == role)
        {
            if (role == GroupRole.Puppet)
                _mirror.AdvanceEpoch(Epoch);
            else if (role == GroupRole.Owner)
            {
                foreach (var slot in Fsms)
                {
                    slot.SeqOut = 0;
                    slot.Dirty = false;
                }
                _sendSnapshotNextUpdate = true;
                foreach (var member in Members)
                    member.OnBecameOwner();
            }
            return;
        }
        var previous = Role;
        Role = role;
        _client.Host.Verbose($"'{Key}' is now {role} (owner {OwnerId}, epoch {Epoch})");
        // The host is told before the new role's setup runs, and only when ownership was actually
        // held. The owner's own hits are already applied and reported, so each member's HP
        // baseline moves to its current HP and DetectUnexplainedDamage does not send them again.
        if (previous == GroupRole.Owner)
        {
            _client.Host.OnStopOwning(this);
            ReseatGroupHpBaselines();
        }
        switch (role)
        {
            case GroupRole.Puppet:
                _mirror.AdvanceEpoch(Epoch);
                // Resetting this marks the moment puppeting began as the last time remote state
                // arrived.
                LastRemoteStateAt = _client.Now;
                foreach (var member in Members)
                {
                    // Poses from the previous owner are discarded; each member waits for a new one
                    // and snaps to it.
                    member.HasRemotePose = false;
                    member.SnapNext = true;
                }
                _client.Spawns.OnGroupPuppeted(this);
                break;
            case GroupRole.Owner:
                // Fresh ownership timers, and FSM sequence numbers restart at zero so the first
                // snapshot starts a new series for this epoch.
                Timers = OwnershipTimers.Create();
                foreach (var slot in Fsms)
                {
                    slot.SeqOut = 0;
                    slot.Dirty = false;
                }
                _sendSnapshotNextUpdate = true;
                foreach (var member in Members)
                    member.OnBecameOwner();
                _client.Spawns.OnGroupOwned(this);
                break;
            case GroupRole.Unowned:
                Timers = OwnershipTimers.Create();
                break;
        }
        // Role changes alter FollowsRemotePose, so every member re-evaluates puppet physics.
        SyncGroupPhysics();
    }

    private void SyncGroupPhysics()
    {
        foreach (var member in Members)
            member.SyncPhysics();
    }

    /// <summary>
    /// Moves every member's HP baseline to its current HP, so DetectUnexplainedDamage does not
    /// count a change that is already accounted for.
    /// </summary>
    private void ReseatGroupHpBaselines()
    {
        foreach (var member in Members)
            member.LastObservedHp = member.Body.Hp;
    }

    /// <summary>
    /// Last value passed to Body.SetPuppetPhysics; SyncPhysics calls the body only when this
    /// changes.
    /// </summary>
    private bool _puppetPhysics;

    public void SyncPhysics()
    {
        bool follow = FollowsRemotePose;
        if (follow == _puppetPhysics) return;
        _puppetPhysics = follow;
        // Entering puppet physics snaps to the remote pose instead of moving there from wherever
        // the body is.
        if (follow) SnapNext = true;
        Body.SetPuppetPhysics(follow);
    }

    /// <summary>
    /// New owners resend HP and pose from scratch and forget incoming HP order; a death that was
    /// blocked while puppeted runs at the next owner update.
    /// </summary>
    private void OnBecameOwner()
    {
        _lastHpSent = int.MinValue;
        _lastStateSentAt = -100;
        _hpEpochIn = 0;
        _hpSeqIn = 0;
        if (LocalDeathPending) _executeLocalDeath = true;
    }

    /// <summary>
    /// Records the refused event and its state so ResumeNativeFsms can replay it; hit reports and
    /// empty events are not recorded. FINISHED is recorded but asks for no ownership; any other
    /// event requests a claim only if the hero can fight and is within StimulusClaimRange.
    /// </summary>
    internal void NoteBlockedTransition(FsmSlot slot, string eventName)
    {
        if (string.IsNullOrEmpty(eventName) || HeroAttacks.IsHitReport(eventName)) return;
        slot.RefusedEvent = eventName;
        slot.RefusedInState = slot.Handle.ActiveState;

        if (eventName == "FINISHED") return;
        if (!_client.Host.HeroCanFight || !_client.Host.TryGetHeroPosition(out float hx, out float hy)) return;
        var pose = Body.Pose;
        if (Distance(hx, hy, pose.X, pose.Y) > StimulusClaimRange) return;

        _client.RequestClaim(this, ClaimReason.Stimulus);
    }

    // ----------------------------------------------------------------- per-frame work

    public void Update()
    {
        // Called at both ends of the frame, since role, pose and death can change in between.
        SyncPhysics();

        if (IsRoot)
        {
            bool blocked = BlocksNativeTransitions;
            // On the frame blocking stops, the FSMs that were held get their refused events
            // replayed.
            if (_blockedLastFrame && !blocked)
                ResumeNativeFsms();
            _blockedLastFrame = blocked;
        }

        if (!_client.Active) return;
        double now = _client.Now;

        // A deferred remote death counts down whole updates before it is applied.
        if (_pendingRemoteDeath != null)
        {
            if (_remoteDeathDelay > 0)
                _remoteDeathDelay--;
            else
            {
                var packet = _pendingRemoteDeath;
                _pendingRemoteDeath = null;
                ApplyRemoteDeathNow(packet);
            }
        }

        // Members act on the root's role, not their own.
        switch (Root.EffectiveRole)
        {
            case GroupRole.Owner:
                UpdateAsOwner(now);
                break;
            case GroupRole.Unowned:
            case GroupRole.Puppet:
                DetectUnexplainedDamage(now);
                break;
        }
        if (IsRoot)
            UpdateGroup(now);
        SyncPhysics();
    }

    private void UpdateGroup(double now)
    {
        switch (EffectiveRole)
        {
            case GroupRole.Owner:
                // A dead owned group only notifies the host while a target is set, and sends no
                // FSM traffic.
                if (IsDeadNet)
                {
                    if (TargetId != ushort.MaxValue)
                        _client.Host.OnStopOwning(this);
                }
                else
                {
                    // A snapshot goes out when one was queued by a role change or revive, or when
                    // RefreshInterval has run out.
                    if (_sendSnapshotNextUpdate || now >= _nextRefreshAt)
                    {
                        _sendSnapshotNextUpdate = false;
                        SendFsmSnapshot();
                        _nextRefreshAt = now + RefreshInterval;
                    }
                    FlushDirtyFsms(now);
                    _client.Host.OnOwnerFrame(this);
                }
                break;
            case GroupRole.Puppet:
                // Mirrored states wait while the enemy is dead or in spawn grace; they stay
                // buffered and are drained later.
                if (!IsDeadNet && !InGrace)
                    ApplyMirroredStates();
                break;
        }
    }

    private bool _executeLocalDeath;
    private double _nextStateAt;
    private EnemyPose _lastSent;
    private int _audienceVersion;

    /// <summary>
    /// A queued local death runs first and ends this frame's owner work. A dead enemy only watches
    /// for revival, and the enemy's HP and pose are sent otherwise.
    /// </summary>
    private void UpdateAsOwner(double now)
    {
        if (_executeLocalDeath)
        {
            _executeLocalDeath = false;
            if (LocalDeathPending && !IsDeadNet && !Body.IsDead)
            {
                ExecuteLocalDeath();
                return;
            }
            LocalDeathPending = false;
        }

        if (IsDeadNet)
        {
            DetectRevive(now);
            return;
        }
        SendHpIfChanged();
        SendStateIfNeeded(now);
    }

    private void SendStateIfNeeded(double now)
    {
        if (now < _nextStateAt) return;
        _nextStateAt = now + StateInterval;
        // When the set of listeners changes, the next eligible tick sends the pose even if nothing
        // moved.
        if (_audienceVersion != _client.AudienceVersion)
        {
            _audienceVersion = _client.AudienceVersion;
            _lastStateSentAt = -100;
        }
        // With nobody listening, the pose goes out at most once per second.
        if (!_client.HasAudience && now - _lastStateSentAt < HeartbeatInterval) return;

        var pose = Body.Pose;
        int hp = Body.Hp;
        ushort target = Root.TargetId;

        float dx = pose.X - _lastSent.X;
        float dy = pose.Y - _lastSent.Y;
        // 0.0004 is the squared distance, so the position must move more than 0.02 units; rotation
        // needs more than 1 degree by the wrapped difference; scale, clip, flags, HP or target
        // also count.
        bool changed = dx * dx + dy * dy > 0.0004f
            || Math.Abs(pose.ScaleX - _lastSent.ScaleX) > 0.0001f
            || Math.Abs(AngleDelta(pose.Rotation, _lastSent.Rotation)) > 1f
            || pose.ClipHash != _lastSent.ClipHash
            || pose.Visible != _lastSent.Visible || pose.Solid != _lastSent.Solid
            || hp != _lastSentHpInState || target != _lastSentTarget;
        // An unchanged pose is still sent once per second so listeners keep receiving it.
        if (!changed && now - _lastStateSentAt < HeartbeatInterval) return;

        _lastSent = pose;
        _lastSentHpInState = hp;
        _lastSentTarget = target;
        _lastStateSentAt = now;

        _client.Host.Send(PacketId.EntityState, new EntityStatePacket
        {
            EntityId = Id, GroupId = Root.Id, Epoch = Root.Epoch, Life = Life,
            X = pose.X, Y = pose.Y, ScaleX = pose.ScaleX, Rotation = pose.Rotation,
            VelX = pose.VelX, VelY = pose.VelY, Hp = hp, HpSeq = _hpSeqOut,
            ClipHash = pose.ClipHash, TargetId = target,
            Flags = (byte)((pose.Visible ? EntityStatePacket.FlagVisible : 0) |
                           (pose.Solid ? EntityStatePacket.FlagSolid : 0)),
        });
    }

    /// <summary>
    /// Owner only and alive; each new HP value gets the next sequence number, which receivers use
    /// to drop older ones.
    /// </summary>
    public void SendHpIfChanged()
    {
        if (Root.EffectiveRole != GroupRole.Owner || IsDeadNet) return;
        int hp = Body.Hp;
        if (hp == _lastHpSent) return;
        _lastHpSent = hp;
        _hpSeqOut++;
        _client.Host.Send(PacketId.EntityHp, new EntityHpPacket
        {
            EntityId = Id, GroupId = Root.Id, Epoch = Root.Epoch, Life = Life, Hp = hp, HpSeq = _hpSeqOut,
        });
    }

    /// <summary>
    /// Remembers the entered state and its seed for SeedOf, then sends at once if the slot's bucket
    /// has a token, or marks the slot dirty for FlushDirtyFsms.
    /// </summary>
    internal void OnOwnerFsmEntered(FsmSlot slot, string stateName, uint seed)
    {
        slot.LastEntryState = stateName;
        slot.LastEntrySeed = seed;
        if (slot.Bucket.TryTake(_client.Now))
        {
            slot.Dirty = false;
            SendFsmState(slot, stateName, false, seed);
        }
        else
        {
            slot.Dirty = true;
        }
    }

    /// <summary>
    /// Dirty slots send their current active state, so states entered and left while throttled are
    /// never sent.
    /// </summary>
    private void FlushDirtyFsms(double now)
    {
        foreach (var slot in Fsms)
        {
            if (!slot.Dirty || !slot.Handle.IsReady) continue;
            if (!slot.Bucket.TryTake(now)) continue;
            slot.Dirty = false;
            string state = slot.Handle.ActiveState;
            SendFsmState(slot, state, false, SeedOf(slot, state));
        }
    }

    private void SendFsmSnapshot()
    {
        foreach (var slot in Fsms)
        {
            if (!slot.Handle.IsReady) continue;
            string state = slot.Handle.ActiveState;
            if (string.IsNullOrEmpty(state)) continue;
            SendFsmState(slot, state, true, SeedOf(slot, state));
        }
    }

    /// <summary>
    /// The seed is only reused if the state still matches the last entered one; otherwise 0 is
    /// sent.
    /// </summary>
    private static uint SeedOf(FsmSlot slot, string state)
        => slot.LastEntryState == state ? slot.LastEntrySeed : 0;

    /// <summary>
    /// Uses this core's Id and Epoch as group values, so it is called only from the root; each slot
    /// numbers its own packets.
    /// </summary>
    private void SendFsmState(FsmSlot slot, string stateName, bool refresh, uint seed)
    {
        if (string.IsNullOrEmpty(stateName)) return;
        slot.SeqOut++;
        _client.Host.Send(PacketId.FsmState, new FsmStatePacket
        {
            GroupId = Id, Epoch = Epoch, FsmId = slot.Id, Seq = slot.SeqOut,
            IsRefresh = refresh, StateName = stateName, Seed = seed,
        });
    }

    /// <summary>
    /// ArmedState is set only while the mirrored entry runs, and finally clears it even when the
    /// entry throws.
    /// </summary>
    private static void EnterMirrored(FsmSlot slot, string state, uint seed)
    {
        slot.ArmedState = state;
        slot.ArmedSeed = seed;
        try
        {
            slot.Handle.EnterMirroredState(state);
        }
        finally
        {
            slot.ArmedState = null;
        }
    }

    /// <summary>
    /// Runs when a root stops blocking. A root that is now owner first applies the newest buffered
    /// mirrored state. Then a refused event is replayed only if the FSM is still in the state that
    /// refused it; otherwise a finished state gets FINISHED. A failure in one slot is logged and
    /// the rest still resume.
    /// </summary>
    private void ResumeNativeFsms()
    {
        bool owning = _client.Active && Role == GroupRole.Owner && !IsDeadNet;
        foreach (var slot in Fsms)
        {
            var handle = slot.Handle;
            if (!handle.IsReady) continue;
            try
            {
                if (owning)
                {
                    _scratch.Clear();
                    // Takes one buffered state for this slot, presumably the newest given the
                    // flag, so the new owner starts where the last owner left off.
                    if (_mirror.TryDrain(slot.Id, true, 1, _scratch, _client.Now))
                    {
                        var state = _scratch[0];
                        if (handle.ActiveState != state.StateName && handle.HasState(state.StateName))
                            EnterMirrored(slot, state.StateName, state.Seed);
                    }
                }
                string refusedEvent = slot.RefusedEvent;
                string refusedInState = slot.RefusedInState;
                slot.RefusedEvent = null;
                slot.RefusedInState = null;
                if (refusedEvent != null && handle.ActiveState == refusedInState)
                {
                    _client.Host.Verbose($"'{Key}' FSM '{handle.Name}' resumes with '{refusedEvent}' in '{refusedInState}'");
                    handle.SendEvent(refusedEvent);
                }
                else if (handle.StateFinished)
                {
                    _client.Host.Verbose($"'{Key}' FSM '{handle.Name}' resumes: '{handle.ActiveState}' had finished");
                    handle.SendEvent("FINISHED");
                }
            }
            catch (Exception ex)
            {
                _client.Host.Log($"Could not resume FSM '{handle.Name}' of '{Key}': {ex.Message}");
            }
        }
    }

    // -------------------------------------------------------------- received events

    public void OnRemoteState(EntityStatePacket packet)
    {
        // The root's epoch check runs first; only a puppet takes the pose.
        if (!Root.ObserveRemoteEpoch(packet.Epoch)) return;
        if (Root.Role != GroupRole.Puppet) return;

        // Life only rises, so a packet from an earlier life cannot lower it.
        if (packet.Life > Life)
            Life = packet.Life;

        RemotePose = new EnemyPose
        {
            X = packet.X, Y = packet.Y, ScaleX = packet.ScaleX, Rotation = packet.Rotation,
            VelX = packet.VelX, VelY = packet.VelY, ClipHash = packet.ClipHash,
            Visible = (packet.Flags & EntityStatePacket.FlagVisible) != 0,
            Solid = (packet.Flags & EntityStatePacket.FlagSolid) != 0,
        };
        RemotePoseTime = _client.Now;
        // The first pose after none snaps instead of moving.
        if (!HasRemotePose) SnapNext = true;
        HasRemotePose = true;
        Root.LastRemoteStateAt = RemotePoseTime;
        if (IsRoot)
            RemoteTargetId = packet.TargetId;

        ApplyRemoteHp(packet.Epoch, packet.HpSeq, packet.Hp, packet.Life);
    }

    public void OnRemoteHp(EntityHpPacket packet)
    {
        if (!Root.ObserveRemoteEpoch(packet.Epoch)) return;
        if (packet.Life > Life && Root.Role == GroupRole.Puppet)
            Life = packet.Life;
        ApplyRemoteHp(packet.Epoch, packet.HpSeq, packet.Hp, packet.Life);
    }

    /// <summary>
    /// Owners ignore incoming HP, as do earlier lives and dead enemies; an HP above zero cancels a
    /// blocked local death because the owner says the enemy lives.
    /// </summary>
    private void ApplyRemoteHp(uint epoch, uint seq, int hp, byte life)
    {
        if (Root.Role == GroupRole.Owner) return;
        if (life < Life) return;
        if (IsDeadNet) return;
        if (!Versions.IsNewer(epoch, seq, _hpEpochIn, _hpSeqIn)) return;
        _hpEpochIn = epoch;
        _hpSeqIn = seq;
        Body.Hp = hp;
        LastObservedHp = hp;
        if (hp > 0)
            LocalDeathPending = false;
    }

    /// <summary>
    /// Root only; states are buffered and applied later by ApplyMirroredStates during UpdateGroup.
    /// </summary>
    public void OnRemoteFsmState(FsmStatePacket packet)
    {
        if (!IsRoot || !ObserveRemoteEpoch(packet.Epoch)) return;
        _mirror.Offer(packet.Epoch, packet.FsmId, packet.Seq, packet.StateName,
            packet.IsRefresh, packet.Seed, _client.Now);
        LastRemoteStateAt = _client.Now;
    }

    /// <summary>
    /// Drains up to 8 buffered states per slot per frame, skipping states marked SkipIfCurrent that
    /// are already active and logging states the FSM lacks.
    /// </summary>
    private void ApplyMirroredStates()
    {
        if (!_mirror.HasPending) return;
        bool applied = false;
        foreach (var slot in Fsms)
        {
            if (!slot.Handle.IsReady) continue;
            _scratch.Clear();
            if (!_mirror.TryDrain(slot.Id, false, 8, _scratch, _client.Now)) continue;
            foreach (var state in _scratch)
            {
                var handle = slot.Handle;
                if (state.SkipIfCurrent && handle.ActiveState == state.StateName) continue;
                if (!handle.HasState(state.StateName))
                {
                    _client.Host.Verbose($"'{Key}' FSM '{handle.Name}' has no state '{state.StateName}'");
                    continue;
                }
                EnterMirrored(slot, state.StateName, state.Seed);
                applied = true;
            }
        }
        // After mirrored states ran, every member's HP baseline is re-seated so
        // DetectUnexplainedDamage does not count HP they changed.
        if (!applied) return;
        ReseatGroupHpBaselines();
    }

    // ----------------------------------------------------------------------- damage

    /// <summary>Called after a local damage was handled: re-seat the HP baseline.</summary>
    internal void OnAfterLocalDamage(bool heroHit)
    {
        if (heroHit)
            LastLocalHeroHitAt = _client.Now;
        // Owners report the new HP; others move the baseline so this damage, already handled, is
        // not counted again as unexplained.
        if (Root.EffectiveRole == GroupRole.Owner)
            SendHpIfChanged();
        else
            LastObservedHp = Body.Hp;
    }

    /// <summary>
    /// Example: baseline 50, HP now 42, hero hit 3 s ago, so 8 is sent as raw damage; past the
    /// window the loss is dropped but the baseline still moves. A rise only moves the baseline.
    /// </summary>
    private void DetectUnexplainedDamage(double now)
    {
        if (IsDeadNet) return;
        int hp = Body.Hp;
        if (hp >= LastObservedHp)
        {
            LastObservedHp = hp;
            return;
        }
        int lost = LastObservedHp - hp;
        LastObservedHp = hp;
        if (now - LastLocalHeroHitAt > RawDamageAttributionWindow)
            return;
        _client.SendRawDamage(this, lost);
    }

    // ------------------------------------------------------------------------ death

    internal void ReportLocalDeath(float? direction, byte attackType, byte element)
    {
        if (IsDeadNet) return;
        DeadLife = Life;
        LocalDeathPending = false;

        _client.Host.Send(PacketId.EntityDeath, new EntityDeathPacket
        {
            EntityId = Id, GroupId = Root.Id, Life = Life,
            HasDirection = direction != null, Direction = direction ?? 0,
            AttackType = attackType, NailElement = element,
        });
        _client.Host.Verbose($"'{Key}' died (life {Life}), reported to the room");
    }

    /// <summary>
    /// Keeps the death's direction and attack type for ExecuteLocalDeath once this client may run
    /// it.
    /// </summary>
    internal void NoteBlockedDeath(float? direction, byte attackType)
    {
        LocalDeathPending = true;
        _pendingDeathDirection = direction;
        _pendingDeathAttack = attackType;
    }

    /// <summary>
    /// The flag is read only in UpdateAsOwner, so the queued death waits until this core's root is
    /// owner.
    /// </summary>
    internal void QueueLocalDeath()
    {
        _executeLocalDeath = true;
    }

    /// <summary>
    /// An inactive body is skipped, but the pending flag is cleared either way.
    /// </summary>
    private void ExecuteLocalDeath()
    {
        LocalDeathPending = false;
        if (!Body.IsActive) return;
        try
        {
            Body.Die(_pendingDeathDirection, _pendingDeathAttack, 0);
        }
        catch (Exception ex)
        {
            _client.Host.Log($"Could not kill '{Key}': {ex.Message}");
        }
    }

    /// <summary>
    /// Drops deaths for earlier lives and repeats for a life already dead; an inactive body defers
    /// the death by two updates.
    /// </summary>
    public void OnRemoteDeath(EntityDeathPacket packet)
    {
        if (packet.Life < Life || DeadLife >= packet.Life) return;
        DeadLife = packet.Life;
        if (packet.Life > Life) Life = packet.Life;
        LocalDeathPending = false;
        if (Body.IsActive)
        {
            ApplyRemoteDeathNow(packet);
            return;
        }
        _pendingRemoteDeath = packet;
        _remoteDeathDelay = 2;
    }

    private void ApplyRemoteDeathNow(EntityDeathPacket packet)
    {
        // A death for a life older than the current one is dropped even after deferral.
        if (packet.Life < Life) return;
        if (!Body.IsActive)
        {
            _pendingRemoteDeath = packet;
            return;
        }

        // A pose received within the last second is snapped to first, so the death plays where the
        // owner last had the enemy.
        if (HasRemotePose && _client.Now - RemotePoseTime < 1.0)
            Body.SnapTo(RemotePose.X, RemotePose.Y);

        SyncPhysics();
        if (Body.IsDead)
        {
            return;
        }
        // HP is forced to zero before Die runs; RemoteDeathScope wraps the call.
        if (Body.Hp > 0) Body.Hp = 0;
        float? direction = packet.HasDirection ? packet.Direction : null;
        using (_client.RemoteDeathScope(this))
        {
            try
            {
                Body.Die(direction, packet.AttackType, packet.NailElement);
                _client.Host.Verbose($"'{Key}' killed by the owner, death applied locally");
            }
            catch (Exception ex)
            {
                _client.Host.Log($"Could not apply death of '{Key}': {ex.Message}");
            }
        }
    }

    // ------------------------------------------------------------------ player damage

    internal void ApplyRemoteDamage(DamagePacket packet, float factor)
    {
        if (Root.EffectiveRole != GroupRole.Owner || IsDeadNet) return;
        if (packet.Raw || !Body.IsActive)
        {
            int amount = packet.Raw
                ? RawDamage.Apply(packet.Amount, factor)
                : Math.Max(1, (int)Math.Round(packet.Amount * packet.Multiplier * factor));
            if (amount <= 0) return;

            Body.Hp -= amount;
            // Hitting zero kills an active body at once; an inactive one records a blocked death
            // and queues it.
            if (Body.Hp <= 0 && !Body.IsDead)
            {
                if (Body.IsActive)
                {
                    try { Body.Die(null, 1, 0); }
                    catch (Exception ex) { _client.Host.Log($"Could not kill '{Key}': {ex.Message}"); }
                }
                else
                {
                    NoteBlockedDeath(null, 1);
                    QueueLocalDeath();
                }
            }
            SendHpIfChanged();
            return;
        }

        int before = Body.Hp;
        using (_client.RemoteDamageScope(packet.AttackerId))
        {
            try
            {
                Body.TakeHit(packet, packet.Multiplier * factor, packet.AttackerId);
            }
            catch (Exception ex)
            {
                _client.Host.Log($"Teammate hit on '{Key}' failed: {ex.Message}");
            }
        }
        // When the hit changed nothing, the same HP is sent again so the attacker's copy is
        // corrected.
        if (Body.Hp == before)
            _lastHpSent = int.MinValue;
        SendHpIfChanged();
    }

    /// <summary>
    /// Owner side, while dead: the body must stay alive and active for 0.5 s in a row before Life
    /// rises, and Life stops at 255. The new life resends HP and pose, and the root also resends
    /// its FSM snapshot.
    /// </summary>
    private void DetectRevive(double now)
    {
        bool aliveAgain = Body.Hp > 0 && !Body.IsDead && Body.IsActive;
        if (!aliveAgain)
        {
            _aliveAgainSince = -1;
            return;
        }
        if (_aliveAgainSince < 0) { _aliveAgainSince = now; return; }
        if (now - _aliveAgainSince < 0.5 || Life == byte.MaxValue) return;

        _aliveAgainSince = -1;
        Life++;
        _lastHpSent = int.MinValue;
        _lastStateSentAt = -100;
        if (IsRoot)
            _sendSnapshotNextUpdate = true;
        _client.Host.Verbose($"'{Key}' is alive again (life {Life})");
    }

    /// <summary>
    /// The root drops its role; a death that was blocked while puppeted now runs locally, since no
    /// owner remains to send it.
    /// </summary>
    public void OnDisconnected()
    {
        if (IsRoot)
        {
            if (Role == GroupRole.Owner)
                _client.Host.OnStopOwning(this);
            Role = GroupRole.Unowned;
            OwnerId = ushort.MaxValue;
        }
        SyncPhysics();
        if (LocalDeathPending && !Body.IsDead && Body.IsActive)
            ExecuteLocalDeath();
        LocalDeathPending = false;
    }

    internal static float Distance(float ax, float ay, float bx, float by)
    {
        float dx = ax - bx;
        float dy = ay - by;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// C# % keeps the sign of b - a; e.g. a = 350, b = 10 gives -340, then +360 = 20.
    /// </summary>
    private static float AngleDelta(float a, float b)
    {
        float delta = (b - a) % 360f;
        if (delta > 180f) delta -= 360f;
        if (delta < -180f) delta += 360f;
        return delta;
    }
}

/// <summary>
/// Three flags; Native runs only the native hit, while Block runs nothing and forwards nothing.
/// </summary>
public readonly struct HitPlan
{
    public readonly bool RunNative;
    public readonly bool Forward;
    public readonly bool Scale;

    public HitPlan(bool runNative, bool forward, bool scale)
    {
        RunNative = runNative;
        Forward = forward;
        Scale = scale;
    }

    public static readonly HitPlan Native = new HitPlan(true, false, false);
    public static readonly HitPlan Block = new HitPlan(false, false, false);
}

/*
 * Declares what the client core needs from the game and what it drives through the game. The host
 * gives the clock, connection state, hero and player positions, and packet sending. It also makes
 * spawned enemies and copies of other players' tools. The other interfaces each cover one part: an
 * enemy's body, a PlayMaker-style state machine, the game's random state and a spawned copy.
 */
public interface IClientHost
{
    double Now { get; }
    bool IsConnected { get; }
    int RemotePlayersInRoom { get; }
    bool HeroCanFight { get; }

    bool TryGetHeroPosition(out float x, out float y);
    bool TryGetPlayerPosition(ushort player, out float x, out float y);
    CocoonStatus GetPlayerStatus(ushort player);
    /// <summary>
    /// Only SSMP packet data types with a parameterless constructor can be sent.
    /// </summary>
    void Send<T>(PacketId id, T packet) where T : global::SSMP.Networking.Packet.IPacketData, new();
    IGameRandom GameRandom { get; }
    // A copy of an enemy spawned at runtime. Null where its prefab cannot be found.
    ISpawnedEnemy? CreateSpawn(uint prefabHash, float x, float y);

    // A copy of another player's carried tool.
    IToolCopy CreateToolCopy(ushort player, uint prefab, bool poisoned);
    // Plays a tool sound another player sent.
    void PlayToolSound(ToolSoundPacket sound);
    // The visitor roaming this room.
    IVisitor Visitor { get; }
    void OnOwnerFrame(EnemyCore root);
    void OnStopOwning(EnemyCore root);
    void Log(string message);
    void Verbose(string message);
}
/// <summary>
/// A snapshot of how an enemy looks and moves at one moment.
/// </summary>
public struct EnemyPose
{
    public float X;
    public float Y;
    public float ScaleX;
    public float Rotation;
    public float VelX;
    public float VelY;
    public int ClipHash;
    public bool Visible;
    public bool Solid;
}
public interface IEnemyBody
{
    int Hp { get; set; }
    bool IsDead { get; }
    bool IsActive { get; }
    EnemyPose Pose { get; }

    void SetPuppetPhysics(bool puppet);
    void SnapTo(float x, float y);
    void Die(float? direction, byte attackType, byte nailElement);
    void TakeHit(DamagePacket hit, float multiplier, ushort attackerId);
    void PlayHitEffect(HitEffectPacket hit);
    void ShowDamageEffect(uint effect, int ticks);
}
public interface IFsmHandle
{
    string Name { get; }
    bool IsReady { get; }
    string ActiveState { get; }
    bool StateFinished { get; }

    bool HasState(string state);
    void EnterMirroredState(string state);
    void SendEvent(string eventName);
}
public interface IGameRandom
{
    /// <summary>
    /// Capture returns an opaque state that is meant to be handed back to Restore.
    /// </summary>
    object Capture();
    void Restore(object state);
    void Seed(uint seed);
}
public interface ISpawnedEnemy
{
    bool IsValid { get; }

    /// <summary>
    /// Turns the spawned copy into a tracked enemy under the given id and key.
    /// </summary>
    EnemyCore Register(uint id, string key);
    void Discard();
}
