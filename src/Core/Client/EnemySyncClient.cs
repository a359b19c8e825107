/*
 * Routes enemy sync traffic between the game and the network host. Inbound packets are looked up
 * by entity or group id and handed to that EnemyCore. Owner, FSM, HP and death packets for a group
 * that does not exist yet are buffered and replayed later. Local hits, deaths, knockback, hero
 * effects and state transitions pass through gate methods that decide, from the group's role,
 * whether the game may act and what is sent. A timed Update runs the ownership policy for every
 * live root and turns its answers into claim and release packets. Nothing acts until a welcome
 * with the matching protocol version sets a player id, and the connect, room and disconnect
 * handlers reset the shared trackers together.
 */
using System;
using System.Collections.Generic;
using EnemySyncRevamped.Protocol;
using SSMP.Networking.Packet;
using static EnemySyncRevamped.Protocol.PacketId;

namespace EnemySyncRevamped.Core.Client
{
    /// <summary>
    /// Ties packets, ownership, spawns, the fight and scene state together. It sits between the mod and an
    /// <see cref="IClientHost"/> plus any number of <see cref="IEnemyBody"/> roots.
    /// </summary>
    public sealed class EnemySyncClient
    {
        public IClientHost Host { get; }
        public bool Welcomed { get; private set; }
        /// <summary>
        /// Every gate below gives its pass-through answer while this is false. LocalId stays at
        /// ushort.MaxValue, the unset value, until OnWelcome sets it.
        /// </summary>
        public bool Active => Welcomed && LocalId != ushort.MaxValue && Host.IsConnected;
        public double Now => Host.Now;
        public bool HasAudience => Host.RemotePlayersInRoom > 0;
        /// <summary>
        /// Update bumps this only when the number of remote players in the room rises, never when
        /// it falls, so a changed value means someone joined since it was last read.
        /// </summary>
        public int AudienceVersion { get; private set; }
        /// <summary>
        /// These are depth counters rather than flags because RemoteDamageScope and
        /// RemoteDeathScope can nest; each Scope.Dispose undoes one level.
        /// </summary>
        public bool ApplyingRemoteDamage => _remoteDamageDepth > 0;
        /// <summary>True while the mod is applying a received death.</summary>
        public bool ApplyingRemoteDeath => _remoteDeathDepth > 0;

        public SpawnTracker Spawns { get; }
        public ToolSync Tools { get; }
        public RandomSync Random { get; }
        /// <summary>The part of the seed that belongs to one place in the room.</summary>
        public SceneLuck SceneLuck { get; }
        public SharedVisitor Visitor { get; }

        public ushort LocalId { get; private set; } = ushort.MaxValue;
        public SyncSettings Settings { get; private set; } = new SyncSettings();
        public string CurrentRoom { get; private set; } = string.Empty;

        public readonly OwnershipPolicy Policy = new OwnershipPolicy();
        public SharedLuck Luck { get; } = new SharedLuck();

        /// <summary>
        /// _byId maps every registered id to its EnemyCore, while _roots lists only group roots,
        /// whose Members are walked for per-enemy work.
        /// </summary>
        readonly Dictionary<uint, EnemyCore> _byId = new Dictionary<uint, EnemyCore>();
        readonly List<EnemyCore> _roots = new List<EnemyCore>();
        /// <summary>
        /// Holds packets for groups not created here yet, with their arrival time. Buffer caps the
        /// list at 512 and Update drops entries older than EarlyPacketLifetime.
        /// </summary>
        readonly List<(double Time, PacketId Id, IPacketData Packet)> _early =
            new List<(double, PacketId, IPacketData)>();

        const double TickInterval = 0.2;
        const double EarlyPacketLifetime = 10.0;
        double _nextTick;
        int _lastAudience;
        /// <summary>
        /// Player id of whoever sent the received hit now being applied; ShareHitEffect stamps it
        /// onto shared effects.
        /// </summary>
        ushort _remoteAttacker = ushort.MaxValue;
        int _remoteDamageDepth;
        int _remoteDeathDepth;
        readonly List<EnemyCore> _remoteDeathRoots = new List<EnemyCore>();
        /// <summary>
        /// Nesting depth of the game's TakeDamage, kept by EnterTakeDamage and ExitTakeDamage and
        /// read by PlanHit.
        /// </summary>
        int _takeDamageDepth;
        /// <summary>
        /// Set only while OnHitEffect replays a received effect, so that ShouldBlockTransition does
        /// not record the transitions the replay causes.
        /// </summary>
        bool _playingHitEffect;

        /// <summary>
        /// _seeds makes state seeds and _turnLuck times boss turns. Keeping them apart means boss
        /// turn draws never shift the seed sequence.
        /// </summary>
        readonly Random _seeds;
        readonly Random _turnLuck;
        public const double HitEffectInterval = 0.05;
        public const double HeroLockOutSeconds = 1.0;
        public const double LostGrabGrace = 0.5;
        /// <summary>
        /// Root of the group that last grabbed the local hero, and the time it was first seen as no
        /// longer run here (-1 while it still is).
        /// </summary>
        EnemyCore _heroGrabber;
        double _grabLostSince = -1;
        public const double BossTurnSeconds = 12.0;
        public const double BossTurnExtraSeconds = 18.0;
        public const double BossTurnKeepChance = 0.25;
        public const double OwnerSilentAfter = 3.0;

        /// <summary>
        /// With a seedSource both generators are reproducible. _turnLuck is seeded from a value
        /// derived from the same source, so its sequence differs from that of _seeds.
        /// </summary>
        public EnemySyncClient(IClientHost host, int? seedSource = null)
        {
            Host = host;
            Spawns = new SpawnTracker(this);
            Tools = new ToolSync(this);
            Random = new RandomSync(host.GameRandom);
            Visitor = new SharedVisitor(this, host.Visitor);
            SceneLuck = new SceneLuck(Luck);
            _seeds = new Random(seedSource ?? Environment.TickCount);
            _turnLuck = new Random((seedSource ?? Environment.TickCount) * 31 + 7);
        }

        public IReadOnlyList<EnemyCore> Roots => _roots;

        /// <summary>
        /// Registering an id that is already present replaces the older entry in _byId, and only
        /// roots are added to _roots.
        /// </summary>
        public EnemyCore CreateEnemy(uint id, string key, IEnemyBody body, EnemyCore? root, bool isLarge)
        {
            var enemy = new EnemyCore(this, id, key, body, root, isLarge);
            _byId[id] = enemy;
            if (enemy.IsRoot) _roots.Add(enemy);
            return enemy;
        }

        public void Unregister(EnemyCore enemy)
        {
            // The id is removed only if it still maps to this instance, so unregistering a
            // replaced enemy does not drop its successor.
            if (_byId.TryGetValue(enemy.Id, out var existing) && ReferenceEquals(existing, enemy)) _byId.Remove(enemy.Id);
            _roots.Remove(enemy);
            enemy.Root.Members.Remove(enemy);
            if (enemy.IsRuntimeSpawn && enemy.IsRoot) Spawns.OnUnregistered(enemy);
        }

        public EnemyCore? Get(uint id) => _byId.TryGetValue(id, out var e) ? e : null;

        // --- connection ---------------------------------------------------------

        public void OnConnected(bool isServerHost)
        {
            // Stays inactive until OnWelcome answers this Hello.
            Welcomed = false;
            LocalId = ushort.MaxValue;
            Visitor.Reset();
            Host.Send(Hello, new HelloPacket { IsServerHost = isServerHost });
        }

        public void OnWelcome(WelcomePacket packet, string? activeRoom)
        {
            // On a version mismatch Welcomed stays false, so Active stays false and every handler
            // and gate lets the game run unchanged.
            if (packet.ProtocolVersion != ProtocolInfo.Version)
            {
                Host.Log($"Server uses enemy sync protocol {packet.ProtocolVersion}, this client uses {ProtocolInfo.Version}. Enemy sync disabled.");
                return;
            }
            LocalId = packet.PlayerId;
            Settings = packet.Settings;
            // Set even when off, so a second connect cannot keep the last one's seed.
            Luck.Set(Settings.RandomSync ? packet.Luck : 0);
            Welcomed = true;
            Host.Log($"Enemy sync active as player {packet.PlayerId}");
            // Sends SceneEnter for the room the player was already in, because OnRoomChanged only
            // recorded it while not yet welcomed.
            AnnounceRoom(activeRoom);
        }

        /// <summary>Called by the mod when the SSMP connection closes; drops every visitor.</summary>
        public void OnDisconnected()
        {
            Welcomed = false;
            // Walks copies so that the lists may change during the walk.
            foreach (var root in _roots.ToArray())
                foreach (var e in root.Members.ToArray()) e.OnDisconnected();
            _early.Clear();
            LocalId = ushort.MaxValue;
            Spawns.Reset();
            Tools.Reset();
            Luck.Set(0);
            Visitor.Reset();
        }

        public void OnRoomChanged(string? room)
        {
            // Before the welcome only the room name is kept; OnWelcome announces it later.
            if (!Welcomed) { CurrentRoom = room ?? string.Empty; return; }
            AnnounceRoom(room);
        }

        void AnnounceRoom(string? room)
        {
            CurrentRoom = room ?? string.Empty;
            // Every member restarts its visit state, and the buffered packets, spawns and tool
            // state of the old room are dropped before SceneEnter goes out. This way nothing from
            // the previous room is replayed into the new one.
            foreach (var root in _roots)
                foreach (var e in root.Members) e.ResetForNewVisit();
            _early.Clear();
            Spawns.Reset();
            Tools.Reset();
            Host.Send(SceneEnter, new SceneEnterPacket { Scene = CurrentRoom });
            Host.Verbose($"Entered room '{CurrentRoom}'");
        }

        // --- inbound ------------------------------------------------------------

        public void OnOwner(EntityOwnerPacket packet)
        {
            // Owner, FSM, HP and death packets for an unknown group are buffered for
            // ReplayEarlyPackets. State, damage and spawn packets are not buffered.
            var root = Get(packet.GroupId);
            if (root == null) { Buffer(EntityOwner, packet); return; }
            // The id may name a member, but ownership is always applied to the member's group
            // root.
            root.Root.ApplyOwner(packet.OwnerId, packet.Epoch);
        }

        public void OnState(EntityStatePacket packet) => Get(packet.EntityId)?.OnRemoteState(packet);

        public void OnFsmState(FsmStatePacket packet)
        {
            var root = Get(packet.GroupId);
            if (root == null) { Buffer(FsmState, packet); return; }
            root.OnRemoteFsmState(packet);
        }

        public void OnHp(EntityHpPacket packet)
        {
            var enemy = Get(packet.EntityId);
            if (enemy == null) { Buffer(EntityHp, packet); return; }
            enemy.OnRemoteHp(packet);
        }

        public void OnDeath(EntityDeathPacket packet)
        {
            var enemy = Get(packet.EntityId);
            if (enemy == null) { Buffer(EntityDeath, packet); return; }
            enemy.OnRemoteDeath(packet);
        }

        /// <summary>
        /// The current ScaleFactor, which depends on how many players are in the room at this
        /// moment, is passed along with the hit.
        /// </summary>
        public void OnDamage(DamagePacket packet) => Get(packet.EntityId)?.ApplyRemoteDamage(packet, ScaleFactor());

        public void OnHitEffect(HitEffectPacket packet)
        {
            var enemy = Get(packet.EntityId);
            // Received effects are skipped on groups this machine owns and on dead or inactive
            // enemies.
            if (!Active || enemy == null || enemy.IsDeadNet || !enemy.Body.IsActive
                || enemy.Root.EffectiveRole == GroupRole.Owner) return;
            // The flag is cleared in finally, so an effect that throws cannot leave later
            // transitions unrecorded.
            _playingHitEffect = true;
            try { enemy.Body.PlayHitEffect(packet); }
            catch (Exception ex) { Host.Verbose($"Hit effect on '{enemy.Key}' failed: {ex.Message}"); }
            finally { _playingHitEffect = false; }
        }

        public void OnDamageEffect(DamageEffectPacket packet)
        {
            var enemy = Get(packet.EntityId);
            if (!Active || enemy == null || enemy.IsDeadNet || !enemy.Body.IsActive) return;
            enemy.Body.ShowDamageEffect(packet.Effect, packet.Ticks);
        }

        public void OnSpawnNotice(SpawnNoticePacket packet) => Spawns.OnNotice(packet);

        public void EnterTakeDamage() => _takeDamageDepth++;
        public void ExitTakeDamage() => _takeDamageDepth--;

        // --- gates for local events ---------------------------------------------

        /// <summary>
        /// A locally dealt hit goes out unless our own position blocks it and the enemy has a hero guard.
        /// </summary>
        public bool SendsHit(EnemyCore enemy, bool blockedByOwnPosition) => !blockedByOwnPosition || !enemy.HasHeroGuard;

        public bool NailImmunityBlocksTeammateHit(EnemyCore enemy) => !enemy.HasHeroGuard;

        /// <summary>
        /// What should happen because a damager touched the enemy.
        /// <paramref name="fromRemoteAvatar"/> is a damager on somebody else's character - always blocked.
        /// </summary>
        public HitPlan PlanHit(EnemyCore enemy, bool fromRemoteAvatar, bool heroHit)
        {
            // While inactive or while applying a received hit, the game handles the hit natively;
            // this comes before the remote-avatar check, so replayed damage is never blocked here.
            if (!Active || ApplyingRemoteDamage) return HitPlan.Native;
            if (fromRemoteAvatar) return HitPlan.Block;
            // Own damager seen at two depths of TakeDamage: the nested call is left to the game.
            if (_takeDamageDepth > 1) return HitPlan.Native;
            if (enemy == null || enemy.IsDeadNet) return HitPlan.Native;

            var role = enemy.Root.EffectiveRole;
            // Non-hero damagers are blocked only on puppets; on owned or unowned groups the game
            // handles them.
            if (!heroHit)
            {
                return role == GroupRole.Puppet ? HitPlan.Block : HitPlan.Native;
            }
            // Hero hits get a plan whose middle flag is set unless this machine owns the group.
            return new HitPlan(true, role != GroupRole.Owner, true);
        }

        public bool SharesHitEffect(EnemyCore enemy)
        {
            if (!Active || enemy == null || enemy.IsDeadNet || enemy.Root.EffectiveRole == GroupRole.Puppet)
                return false;
            // At least one remote player must be in the room, or two while a received hit is being
            // applied. With one remote player during a remote hit, 1 <= 1 and nothing is shared.
            if (Host.RemotePlayersInRoom <= (ApplyingRemoteDamage ? 1 : 0)) return false;
            // Each enemy shares at most one effect per HitEffectInterval, which is 0.05 s.
            return Now - enemy.LastHitEffectAt >= HitEffectInterval;
        }

        public void ShareHitEffect(EnemyCore enemy, HitEffectPacket effect, bool heroHit)
        {
            enemy.LastHitEffectAt = Now;
            effect.EntityId = enemy.Id;
            effect.GroupId = enemy.Root.Id;
            // The attacker is the remote hitter while received damage is replayed, the local
            // player for hero hits, and unset otherwise.
            effect.AttackerId = ApplyingRemoteDamage ? _remoteAttacker : heroHit ? LocalId : ushort.MaxValue;
            Host.Send(HitEffect, effect);
        }

        public void ShareDamageEffect(EnemyCore enemy, uint effect, int ticks)
        {
            if (!Active || enemy == null || enemy.IsDeadNet) return;
            // The hero-hit time is recorded even when nobody else is in the room to receive the
            // effect.
            enemy.LastLocalHeroHitAt = Now;
            if (!HasAudience) return;
            // Ticks are clamped to 1..255 to fit the byte: 0 becomes 1 and 300 becomes 255.
            Host.Send(DamageEffect, new DamageEffectPacket { EntityId = enemy.Id, Effect = effect, Ticks = (byte)Math.Min(255, Math.Max(1, ticks)) });
        }

        public void AfterHit(EnemyCore enemy, bool heroHit)
        {
            if (!Active || enemy == null) return;
            enemy.OnAfterLocalDamage(heroHit);
        }

        public bool AllowDie(EnemyCore enemy, float? direction, byte attackType, byte element)
        {
            if (!Active) return true;
            if (enemy == null || enemy.IsDeadNet) return true;
            // A death that is being applied from the network for this group goes through, without
            // reporting or claiming again.
            if (_remoteDeathRoots.Contains(enemy.Root)) return true;

            switch (enemy.Root.EffectiveRole)
            {
                case GroupRole.Owner:
                    enemy.ReportLocalDeath(direction, attackType, element);
                    return true;
                case GroupRole.Puppet:
                    enemy.NoteBlockedDeath(direction, attackType);
                    return false;
                // For an unowned group the death is held back and a claim is requested, so this
                // machine may become the owner.
                default:
                    enemy.NoteBlockedDeath(direction, attackType);
                    RequestClaim(enemy.Root, ClaimReason.Death);
                    return false;
            }
        }

        public bool AllowKnockback(EnemyCore enemy)
        {
            if (!Active || enemy == null || enemy.IsDeadNet) return true;
            return enemy.Root.EffectiveRole != GroupRole.Puppet;
        }

        /// <summary>
        /// True while the hero's effects on this enemy are locked out, or while it is a living puppet here.
        /// </summary>
        public bool BlocksHeroEffects(EnemyCore enemy)
        {
            if (!Active) return false;
            // The lock-out set by NoteHeroEffectBlocked lasts HeroLockOutSeconds (1 s) on the root
            // and ends early once the group is dead.
            if (Now < enemy.Root.HeroLockedOutUntil && !enemy.Root.IsDeadNet) return true;
            return !enemy.IsDeadNet && enemy.Root.Role == GroupRole.Puppet;
        }

        public void NoteHeroEffectBlocked(EnemyCore enemy) => enemy.Root.HeroLockedOutUntil = Now + HeroLockOutSeconds;

        public void OnLocalHeroGrabbed(EnemyCore grabber)
        {
            // A null grabber clears the record.
            _heroGrabber = grabber?.Root;
            _grabLostSince = -1;
        }

        /// <summary>
        /// True once the enemy holding the hero is no longer run on this machine but still believes
        /// it holds them. Releases the hero once, after a short grace.
        /// </summary>
        public bool ShouldReleaseHeldHero(bool heroHeld)
        {
            var grabber = _heroGrabber;
            // Resets the grace timer when sync is off, the hero is free or no grabber is recorded.
            // The grabber record is cleared only in the first two cases.
            if (!Active || !heroHeld || grabber == null)
            {
                if (!Active || !heroHeld) _heroGrabber = null;
                _grabLostSince = -1;
                return false;
            }

            // The grabber counts as still run here when its id maps to this same instance, the
            // group is alive and this machine is not its puppet.
            var ok = ReferenceEquals(Get(grabber.Id), grabber) && !grabber.IsDeadNet && grabber.EffectiveRole != GroupRole.Puppet;
            if (ok) { _grabLostSince = -1; return false; }

            var now = Now;
            // Grace timer: if the grabber is lost at t=5.0, this returns false until t=5.5, then
            // returns true once and clears the record so it does not fire again.
            if (_grabLostSince < 0) _grabLostSince = now;
            if (now - _grabLostSince < LostGrabGrace) return false;

            Host.Verbose($"'{grabber.Key}' is no longer run here but still held the hero; letting go");
            _heroGrabber = null;
            _grabLostSince = -1;
            return true;
        }

        /// <summary>
        /// Whether a native transition of this group should be blocked; notes it unless a hit effect is being replayed.
        /// </summary>
        public bool ShouldBlockTransition(EnemyCore root, FsmSlot slot, string eventName)
        {
            if (!Active || !root.BlocksNativeTransitions) return false;
            if (!_playingHitEffect) root.NoteBlockedTransition(slot, eventName);  // effect replayed locally proved nothing
            return true;
        }

        /// <summary>
        /// Entry hook used by the state watcher. Returns the seed to install (0 = none).
        /// </summary>
        public uint OnFsmEnteringState(EnemyCore root, FsmSlot slot, string stateName)
        {
            // Entering any state clears the refused event and consumes the armed seed. That seed
            // is used only if the state entered is the one it was armed for.
            slot.RefusedEvent = null;
            slot.RefusedInState = null;
            uint seed = slot.ArmedState == stateName ? slot.ArmedSeed : 0;
            slot.ArmedState = null;

            // The arming is consumed before this check, so a seed armed while inactive is
            // discarded.
            if (!Active) return 0;

            // The owner makes a fresh seed for every state it enters and passes it to
            // OnOwnerFsmEntered. Other machines install the armed seed, or 0 when none matched or
            // random sync is off.
            if (root.EffectiveRole == GroupRole.Owner && !root.IsDeadNet)
            {
                uint newSeed = Settings.RandomSync ? NewSeed() : 0u;
                root.OnOwnerFsmEntered(slot, stateName, newSeed);
                return newSeed;
            }
            return Settings.RandomSync ? seed : 0u;
        }

        uint NewSeed()
        {
            uint s;
            // Two 31-bit draws are combined into 32 bits. A result of 0 is drawn again, because 0
            // means no seed to OnFsmEnteringState and RandomSync.BeginEntry.
            do { s = (uint)_seeds.Next() ^ ((uint)_seeds.Next() << 16); } while (s == 0);
            return s;
        }

        /// <summary>
        /// The player count includes this machine, hence 1 plus the remote players.
        /// </summary>
        public float ScaleFactor() => DamageScaling.Factor(1 + Host.RemotePlayersInRoom, Settings.ExtraEnemyHealthPerPlayer);

        public void SendHit(EnemyCore enemy, DamagePacket hit)
        {
            hit.EntityId = enemy.Id;
            hit.GroupId = enemy.Root.Id;
            // Raw false marks a full hit sent under the Damage id, whereas SendRawDamage sends a
            // plain amount with Raw true and multiplier 1.
            hit.Raw = false;
            Host.Send(PacketId.Damage, hit);
        }

        public void SendRawDamage(EnemyCore enemy, int amount)
        {
            // Amounts of zero or less are not sent.
            if (amount <= 0) return;
            Host.Send(PacketId.Damage, new DamagePacket
            {
                EntityId = enemy.Id,
                GroupId = enemy.Root.Id,
                Raw = true,
                Amount = amount,
                Multiplier = 1f,
            });
        }

        // --- ownership ----------------------------------------------------------

        public void RequestClaim(EnemyCore root, ClaimReason reason)
        {
            if (!Active || !root.IsRoot) return;
            var now = Now;
            // Claims are rate-limited per root. A Proximity claim at t=10 allows the next one at
            // 11.0, a Stimulus claim at 11.5, and earlier attempts are dropped silently.
            if (now < root.NextClaimAllowed) return;
            root.NextClaimAllowed = now + (reason == ClaimReason.Stimulus ? 1.5 : 1.0);

            // The root's position is sent along with the claim.
            var pos = root.Body.Pose;
            Host.Send(Claim, new ClaimPacket { GroupId = root.Id, Reason = reason, X = pos.X, Y = pos.Y });
            Host.Verbose($"Claiming '{root.Key}' ({reason})");
        }

        public void ReleaseGroup(EnemyCore root, bool handOver = true)
        {
            // Only the owner of a root can release it.
            if (!root.IsRoot || root.Role != GroupRole.Owner) return;
            Host.Send(Release, new ReleasePacket { GroupId = root.Id, Epoch = root.Epoch, HandOver = handOver });
            // The group becomes unowned locally right after the release is sent.
            root.BecomeUnowned();
            // A hand-over keeps this machine from claiming the group again for at least 1 s,
            // whereas a release for inactivity adds no delay.
            if (handOver) root.NextClaimAllowed = Math.Max(root.NextClaimAllowed, Now + 1.0);
            Host.Verbose($"Released '{root.Key}'");
        }

        public void UpdateBossTurn(EnemyCore root, int othersNear, bool heroFree)
        {
            if (!Active || !root.IsRoot || root.EffectiveRole != GroupRole.Owner || root.IsDeadNet) return;
            // Rotation applies only to large groups, with the setting on and another player near;
            // otherwise the target and the turn are cleared.
            if (!root.IsLarge || !Settings.BossTargetRotation || othersNear <= 0)
            {
                root.TargetId = ushort.MaxValue;
                root.TurnEndsAt = 0;
                return;
            }
            var now = Now;
            // A new turn starts when the target is not this player, the ownership epoch has
            // changed or no turn is running. With the constants it lasts 12 s plus up to 18 s, so
            // 12 to 30 s.
            if (root.TargetId != LocalId || root.TurnEpoch != root.Epoch || root.TurnEndsAt <= 0)
            {
                root.TargetId = LocalId;
                root.TurnEpoch = root.Epoch;
                root.TurnEndsAt = now + BossTurnSeconds + _turnLuck.NextDouble() * BossTurnExtraSeconds;
                return;
            }
            // When the turn ends, and only while the hero is free, the boss keeps this player with
            // chance 0.25 for another 12 to 30 s turn. Otherwise the group is released with
            // hand-over.
            if (now < root.TurnEndsAt || !heroFree) return;
            if (_turnLuck.NextDouble() < BossTurnKeepChance)
            {
                Host.Verbose($"'{root.Key}' keeps chasing the same player");
                root.TurnEndsAt = now + BossTurnSeconds + _turnLuck.NextDouble() * BossTurnExtraSeconds;
                return;
            }
            Host.Verbose($"'{root.Key}' turns to another player");
            root.TargetId = ushort.MaxValue;
            root.TurnEndsAt = 0;
            ReleaseGroup(root);
        }

        /// <summary>Release everything this machine owns.</summary>
        public void ReleaseAllOwned()
        {
            // Dead groups are skipped.
            foreach (var e in _roots.ToArray())
                if (e.Role == GroupRole.Owner && !e.IsDeadNet) ReleaseGroup(e);
        }

        // --- time ---------------------------------------------------------------

        public void Update()
        {
            if (!Active) return;
            var now = Now;

            // Buffered packets expire after EarlyPacketLifetime (10 s), even if their group never
            // appears.
            if (_early.Count > 0) _early.RemoveAll(e => now - e.Time > EarlyPacketLifetime);
            Spawns.Update(now);

            var audience = Host.RemotePlayersInRoom;
            // Only rises count: going from 1 to 2 remote players bumps the version, and going back
            // to 1 does not.
            if (audience > _lastAudience) AudienceVersion++;
            _lastAudience = audience;

            // Everything below runs at most once per TickInterval (0.2 s).
            if (now < _nextTick) return;
            _nextTick = now + TickInterval;

            Visitor.Update();

            bool canFight = Host.HeroCanFight;
            // Without a hero position the distance counts as float.MaxValue.
            bool hasPos = Host.TryGetHeroPosition(out float hx, out float hy);
            foreach (var root in _roots.ToArray())
            {
                if (root.IsDeadNet) continue;
                // A root whose check throws is logged, and the remaining roots are still checked.
                try
                {
                    bool active = root.Body.IsActive;
                    var pose = root.Body.Pose;
                    // OwnerAway and OwnerSilent are computed only for puppets. Silent means no
                    // state has come from the owner for more than OwnerSilentAfter (3 s).
                    var input = new OwnershipInput
                    {
                        HeroCanFight = canFight,
                        EnemyActive = active,
                        DistanceToHero = hasPos ? EnemyCore.Distance(hx, hy, pose.X, pose.Y) : float.MaxValue,
                        OwnerAway = root.Role == GroupRole.Puppet && OwnerSeemsAway(root, now),
                        OwnerSilent = root.Role == GroupRole.Puppet && now - root.LastRemoteStateAt > OwnerSilentAfter,
                        Now = now,
                    };
                    // Decide takes the root's Timers by ref, so each root keeps its own policy
                    // timers.
                    switch (Policy.Decide(root.Role, input, ref root.Timers))
                    {
                        case OwnershipAction.Claim: RequestClaim(root, ClaimReason.Proximity); break;
                        case OwnershipAction.Release: ReleaseGroup(root); break;
                        case OwnershipAction.ReleaseInactive: ReleaseGroup(root, handOver: false); break;
                    }
                }
                catch (Exception ex) { Host.Verbose($"Ownership check failed for '{root.Key}': {ex.Message}"); }
            }
        }

        bool OwnerSeemsAway(EnemyCore root, double now)
        {
            // With no known owner, the owner is not away. A non-normal status or an unknown
            // position counts as away, and otherwise away means more than 30 units from the enemy.
            if (root.OwnerId == ushort.MaxValue) return false;
            if (Host.GetPlayerStatus(root.OwnerId) != CocoonStatus.Standing) return true;
            if (!Host.TryGetPlayerPosition(root.OwnerId, out float ox, out float oy)) return true;
            var pose = root.Body.Pose;
            return EnemyCore.Distance(ox, oy, pose.X, pose.Y) > 30f;
        }

        void Buffer(PacketId id, IPacketData packet, double? time = null)
        {
            // At 512 entries the oldest one is dropped to make room.
            if (_early.Count >= 512) _early.RemoveAt(0);
            _early.Add((time ?? Now, id, packet));
        }

        /// <summary>Replays group traffic that arrived before the local copy of the group existed.</summary>
        public void ReplayEarlyPackets()
        {
            if (_early.Count == 0) return;
            // Works from a copy and clears the list, so handlers that buffer again add to a fresh
            // list instead of the one being walked.
            var pending = _early.ToArray();
            _early.Clear();
            foreach (var (time, id, packet) in pending)
            {
                var before = _early.Count;
                switch (id)
                {
                    case EntityOwner: OnOwner((EntityOwnerPacket)packet); break;
                    case FsmState: OnFsmState((FsmStatePacket)packet); break;
                    case EntityHp: OnHp((EntityHpPacket)packet); break;
                    case EntityDeath: OnDeath((EntityDeathPacket)packet); break;
                    case Damage: break;                   // no client-side replay for these two
                    case HitEffect: break;
                }
                // A packet whose group is still missing was just buffered again with the current
                // time. Its first arrival time is put back, so it still expires
                // EarlyPacketLifetime after it first came.
                if (_early.Count > before) _early[_early.Count - 1] = (time, id, packet);
            }
        }

        /// <summary>
        /// Meant for a using block: the returned Scope lowers the depth again on Dispose.
        /// </summary>
        public Scope RemoteDamageScope(ushort attackerId)
        {
            _remoteDamageDepth++;
            _remoteAttacker = attackerId;
            return new Scope(this, death: false);
        }

        public Scope RemoteDeathScope(EnemyCore target)
        {
            _remoteDeathDepth++;
            // Dispose removes the last root in the list, so death scopes must be disposed in
            // reverse order of creation.
            _remoteDeathRoots.Add(target.Root);
            return new Scope(this, death: true);
        }

        public readonly struct Scope : IDisposable
        {
            readonly EnemySyncClient _client;
            readonly bool _death;
            public Scope(EnemySyncClient client, bool death) { _client = client; _death = death; }
            public void Dispose()
            {
                if (_death)
                {
                    _client._remoteDeathDepth--;
                    if (_client._remoteDeathRoots.Count > 0) _client._remoteDeathRoots.RemoveAt(_client._remoteDeathRoots.Count - 1);
                }
                else _client._remoteDamageDepth--;
            }
        }
    }
}
