using System;
using System.Collections.Generic;
using EnemySyncRevamped.Protocol;

namespace EnemySyncRevamped.Server {
    /// <summary>The authoritative half of EnemySyncRevamped: server-side handling of enemy sync
    /// packets, pure server logic — it never touches Unity or the mod host.</summary>
    public sealed class EnemySyncServer {
        public const ushort NoOwner = ProtocolInfo.NoPlayer;

        private readonly IServerOutbox _outbox;
        private readonly Func<double> _clock;
        private readonly Func<ushort, (float X, float Y)?> _positions;
        private readonly Func<SyncSettings> _settings;
        private readonly Action<string> _log;
        private long _enterCounter;
        private uint _cocoonSeq;

        // Ownership tuning. Distances are in world units; times are seconds.
        public float OwnerSilenceTimeout = 4.0f;
        public float DormantStealSeconds = 1.5f;
        public float StealOwnerDistance = 30f;
        public float StealClaimerDistance = 15f;
        public float StealMargin = 8f;
        public float HostPreferenceDistance = 10f;
        public float SuccessorDistance = 30f;
        public float RecentReleaseSeconds = 5f;

        // Everything below is lock-protected: handlers run on network threads too.
        private readonly object _lock = new object();
        private readonly Dictionary<ushort, PlayerRecord> _players = new Dictionary<ushort, PlayerRecord>();
        private readonly Dictionary<string, SceneRecord> _scenes = new Dictionary<string, SceneRecord>(StringComparer.Ordinal);
        private uint _luck = NewLuck();

        public EnemySyncServer(IServerOutbox outbox, Func<double> clock, Func<ushort, (float X, float Y)?> positions, Func<SyncSettings> settings, Action<string> log = null) {
            _outbox = outbox;
            _clock = clock;
            _positions = positions;
            _settings = settings;
            _log = log;
        }

        public void HandleHello(ushort playerId, HelloPacket packet) {
            lock (_lock) {
                if (_players.TryGetValue(playerId, out var old)) {
                    LeaveScene(old);
                    _players.Remove(playerId);
                }

                var player = GetOrCreatePlayer(playerId);
                player.Welcomed = true;
                player.IsServerHost = packet.IsServerHost;
                _outbox.Send(PacketId.Welcome, new WelcomePacket {
                    PlayerId = playerId,
                    ProtocolVersion = ProtocolInfo.Version,
                    Settings = _settings().Clone(),
                    // The session luck: a fresh value each time the server is reset.
                    Luck = _luck
                }, playerId);
                TellAboutVisitor();
            }
        }

        /// <summary>Clears every room, pending cocoon, visitor declaration and the session luck. The dedicated server has no quit message: a game that is no longer running has left without saying so.</summary>
        public void Reset() {
            lock (_lock) {
                _players.Clear();
                _scenes.Clear();
                _luck = NewLuck();
            }
        }

        /// <summary>Non-deterministic, and never 0: the luck assigned when the server starts.</summary>
        private static uint NewLuck() => (uint)(Guid.NewGuid().GetHashCode() | 1);

        public void HandlePlayerDisconnect(ushort playerId) {
            lock (_lock) {
                if (!_players.TryGetValue(playerId, out var player)) return;
                LeaveScene(player);
                _players.Remove(playerId);
                TellAboutVisitor();
            }
        }

        /// <summary>Relays the visitor declaration ("a second player is coming") to everyone currently seated. The client's declaration is tracked with its own sequence number; the server state is the OR of the declarations, and a change of that state is what everyone hears.</summary>
        public void HandleVisitor(ushort playerId, VisitorPacket packet) {
            lock (_lock) {
                var player = GetOrCreatePlayer(playerId);
                if ((short)(packet.Seq - player.VisitorSeq) <= 0) return;
                player.VisitorSeq = packet.Seq;
                player.VisitorComing = packet.Coming;
                TellAboutVisitor();
            }
        }

        private void TellAboutVisitor() {
            foreach (var listener in _players.Values) {
                if (!listener.Welcomed) continue;
                bool coming = false;
                foreach (var other in _players.Values) coming |= other.Id != listener.Id && other.VisitorComing;
                if (coming == listener.ToldVisitorComing) continue;
                listener.ToldVisitorComing = coming;
                _outbox.Send(PacketId.Visitor, new VisitorPacket { Seq = ++listener.ToldVisitorSeq, Coming = coming }, listener.Id);
            }
        }

        /// <summary>A player entered (or re-entered) a scene: leave the previous scene, seat them in the new one, and send that scene's full current state in one batch.</summary>
        public void HandleSceneEnter(ushort playerId, SceneEnterPacket packet) {
            lock (_lock) {
                var player = GetOrCreatePlayer(playerId);
                var scene = packet.Scene ?? string.Empty;
                // Entering the same scene again is a roster refresh — it must never reset the admission order.
                if (scene.Length > 0 && player.Scene == scene && _scenes.TryGetValue(scene, out var current)) {
                    SendSnapshot(player, current);
                    return;
                }

                LeaveScene(player);
                if (scene.Length == 0) return;

                if (!_scenes.TryGetValue(scene, out var target)) {
                    target = new SceneRecord(scene);
                    _scenes[scene] = target;
                }

                player.Scene = scene;
                player.EnterOrder = ++_enterCounter;
                // A player who just appeared is standing; a cocoon is declared explicitly.
                player.Status = CocoonStatus.Standing;
                target.Members.Add(playerId);
                SendSnapshot(player, target);
            }
        }

        private void LeaveScene(PlayerRecord player) {
            var scene = player.Scene;
            if (scene == null) return;
            player.Scene = null;

            // A cocoon leaves with the player: a new scene must never inherit it.
            if (player.Status != CocoonStatus.Standing) {
                player.Status = CocoonStatus.Standing;
                var packet = NextCocoonPacket(player, CocoonStatus.Standing, 0, 0);
                foreach (var other in _players.Values) {
                    if (other.Id != player.Id && other.Welcomed) _outbox.Send(PacketId.CocoonState, packet, other.Id);
                }
            }

            if (!_scenes.TryGetValue(scene, out var record)) return;
            record.Members.Remove(player.Id);
            if (record.Members.Count == 0) {
                _scenes.Remove(scene);
                return;
            }

            // Re-home every group the leaver owned.
            foreach (var group in record.Groups.Values) {
                if (group.Owner == player.Id) SetOwner(record, group, PickNewOwner(record, group));
            }
        }

        /// <summary>Who should own a group whose owner just left. Living players beat cocooned ones; nearest to the group's position next; the host a little; longest-standing last (the stable tie-break).</summary>
        private ushort PickNewOwner(SceneRecord scene, GroupRecord group) {
            ushort best = NoOwner;
            double bestScore = double.MaxValue;
            foreach (var memberId in scene.Members) {
                if (!_players.TryGetValue(memberId, out var member)) continue;
                double score = 0;
                if (member.Status != CocoonStatus.Standing) score += 1_000_000;
                var pos = _positions(memberId);
                score += (group.HasPos && pos.HasValue) ? Distance(pos.Value.X, pos.Value.Y, group.X, group.Y) : 1000;
                if (!member.IsServerHost) score += HostPreferenceDistance;
                score += member.EnterOrder * 1e-9;
                if (score < bestScore) {
                    bestScore = score;
                    best = memberId;
                }
            }
            return best;
        }

        public void HandleClaim(ushort playerId, ClaimPacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                var group = GetOrCreateGroup(scene, packet.GroupId);
                // First position reported anywhere wins; the owner's first state packet refines it.
                if (!group.HasPos) {
                    group.X = packet.X;
                    group.Y = packet.Y;
                    group.HasPos = true;
                }

                if (group.Owner == playerId || player.Status != CocoonStatus.Standing) {
                    SendOwner(group, playerId);
                    return;
                }

                if (CanTakeOver(scene, group, player, packet.Reason)) SetOwner(scene, group, playerId);
                else SendOwner(group, playerId);
            }
        }

        public void HandleRelease(ushort playerId, ReleasePacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                if (!scene.Groups.TryGetValue(packet.GroupId, out var group)) return;
                if (group.Owner != playerId || group.Epoch != packet.Epoch) return;
                group.RecentReleases[playerId] = _clock();
                // A graceful release hands the group up; a cocoon/leave release must not, or the departing player is instantly re-granted it.
                SetOwner(scene, group, packet.HandOver ? PickSuccessor(scene, group) : NoOwner);
            }
        }

        /// <summary>Who should sit down when the current owner says they are leaving the scene: a living active member whose recent reports put them nearest the group. Skipping recent releasers is what stops two members of a trio handing a group to each other forever.</summary>
        private ushort PickSuccessor(SceneRecord scene, GroupRecord group) {
            if (!group.HasPos) return NoOwner;
            double now = _clock();
            ushort best = NoOwner;
            double bestDist = SuccessorDistance;
            foreach (var memberId in scene.Members) {
                if (!_players.TryGetValue(memberId, out var member) || member.Status != CocoonStatus.Standing) continue;
                if (group.RecentReleases.TryGetValue(memberId, out var releasedAt) && now - releasedAt < RecentReleaseSeconds) continue;
                var pos = _positions(memberId);
                if (!pos.HasValue) continue;
                double dist = Distance(pos.Value.X, pos.Value.Y, group.X, group.Y);
                if (dist >= bestDist) continue;
                bestDist = dist;
                best = memberId;
            }
            return best;
        }

        /// <summary>May <paramref name="claimer"/> take <paramref name="group"/> from its current owner? Yes when the owner is gone, cocooned or silent, when a stimulus claim meets an owner that has not acted, or when the owner is far away and the claimer clearly closer.</summary>
        private bool CanTakeOver(SceneRecord scene, GroupRecord group, PlayerRecord claimer, ClaimReason reason) {
            if (!OwnerIsValid(scene, group)) return true;
            var owner = _players[group.Owner];
            if (owner.Status != CocoonStatus.Standing) return true;

            double now = _clock();
            if (now - group.LastOwnerPacket > OwnerSilenceTimeout) return true;

            // A group whose owner has not changed its FSMs since taking it looks like dead ownership: a stimulus claim may take it.
            if (reason == ClaimReason.Stimulus && !group.OwnerHasActed && now - group.LastFsmChange > DormantStealSeconds) return true;

            if (group.HasPos) {
                var ownerPos = _positions(owner.Id);
                var claimerPos = _positions(claimer.Id);
                if (ownerPos.HasValue && claimerPos.HasValue) {
                    double ownerDist = Distance(ownerPos.Value.X, ownerPos.Value.Y, group.X, group.Y);
                    double claimerDist = Distance(claimerPos.Value.X, claimerPos.Value.Y, group.X, group.Y);
                    if (ownerDist > StealOwnerDistance && claimerDist < StealClaimerDistance && claimerDist + StealMargin < ownerDist) return true;
                }
            }
            return false;
        }

        private bool OwnerIsValid(SceneRecord scene, GroupRecord group) =>
            group.Owner != NoOwner && scene.Members.Contains(group.Owner) && _players.ContainsKey(group.Owner);

        /// <summary>Changes the owner, bumps the epoch and the owner-silence clock, resets the dormancy clock, and announces it to everyone in the scene (the new owner included) so stale clients discard straggler packets.</summary>
        private void SetOwner(SceneRecord scene, GroupRecord group, ushort owner) {
            double now = _clock();
            group.Owner = owner;
            group.Epoch += 1;
            group.LastOwnerPacket = now;
            group.LastFsmChange = now;
            group.OwnerHasActed = false;
            var packet = new EntityOwnerPacket { GroupId = group.Id, OwnerId = owner, Epoch = group.Epoch };
            foreach (var memberId in scene.Members) _outbox.Send(PacketId.EntityOwner, packet, memberId);
        }

        private void SendOwner(GroupRecord group, ushort recipient) =>
            _outbox.Send(PacketId.EntityOwner, new EntityOwnerPacket { GroupId = group.Id, OwnerId = group.Owner, Epoch = group.Epoch }, recipient);

        public void HandleEntityState(ushort playerId, EntityStatePacket packet) {
            lock (_lock) {
                if (!TryGetOwnedGroup(playerId, packet.GroupId, packet.Epoch, out var scene, out var group)) return;
                group.LastOwnerPacket = _clock();
                if (packet.EntityId == packet.GroupId) {
                    group.X = packet.X;
                    group.Y = packet.Y;
                    group.HasPos = true;
                }

                var entity = GetOrCreateEntity(scene, packet.EntityId, packet.GroupId);
                if (packet.Life > entity.Life) entity.Life = packet.Life;
                entity.State = packet;
                Relay(scene, playerId, PacketId.EntityState, packet);
            }
        }

        public void HandleFsmState(ushort playerId, FsmStatePacket packet) {
            lock (_lock) {
                if (!TryGetOwnedGroup(playerId, packet.GroupId, packet.Epoch, out var scene, out var group)) return;
                double now = _clock();
                group.LastOwnerPacket = now;
                if (!packet.IsRefresh) {
                    group.LastFsmChange = now;
                    group.OwnerHasActed = true;
                }
                // Stored only when newer than the stored state; the relay goes out either way.
                if (!group.FsmStates.TryGetValue(packet.FsmId, out var known) || Core.Versions.IsNewer(packet.Epoch, packet.Seq, known.Epoch, known.Seq)) group.FsmStates[packet.FsmId] = packet;
                Relay(scene, playerId, PacketId.FsmState, packet);
            }
        }

        public void HandleSpawnNotice(ushort playerId, SpawnNoticePacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                // A live spawn comes from the group's owner of that epoch; a removal may come from whoever spawned the instance.
                bool isGroupOwner = scene.Groups.TryGetValue(packet.GroupId, out var group) && group.Owner == playerId && group.Epoch == packet.Epoch;
                if (packet.IsRemoved) {
                    bool isSpawner = scene.Groups.TryGetValue(packet.SpawnId, out var spawnGroup) && spawnGroup.Owner == playerId;
                    if (!isGroupOwner && !isSpawner) return;
                    scene.Spawns.Remove(packet.SpawnId);
                    Relay(scene, playerId, PacketId.SpawnNotice, packet);
                    return;
                }
                if (!isGroupOwner) return;

                group.LastOwnerPacket = _clock();
                var floorKey = (packet.GroupId, packet.PrefabHash);
                if (!scene.SpawnFloors.TryGetValue(floorKey, out var floor) || packet.Ordinal > floor) scene.SpawnFloors[floorKey] = packet.Ordinal;
                if (scene.Entities.TryGetValue(packet.SpawnId, out var existing) && existing.IsDead) return;
                var stored = packet.Copy();
                stored.Flags = 0;
                scene.Spawns[packet.SpawnId] = stored;
                Relay(scene, playerId, PacketId.SpawnNotice, packet);
            }
        }

        public void HandleHp(ushort playerId, EntityHpPacket packet) {
            lock (_lock) {
                if (!TryGetOwnedGroup(playerId, packet.GroupId, packet.Epoch, out var scene, out var group)) return;
                group.LastOwnerPacket = _clock();
                var entity = GetOrCreateEntity(scene, packet.EntityId, packet.GroupId);
                if (packet.Life > entity.Life) entity.Life = packet.Life;
                if (entity.Hp == null || Core.Versions.IsNewer(packet.Epoch, packet.HpSeq, entity.Hp.Epoch, entity.Hp.HpSeq)) entity.Hp = packet;
                Relay(scene, playerId, PacketId.EntityHp, packet);
            }
        }

        public void HandleDamage(ushort playerId, DamagePacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                var group = GetOrCreateGroup(scene, packet.GroupId);
                var entity = GetOrCreateEntity(scene, packet.EntityId, packet.GroupId);
                if (entity.IsDead) return;
                packet.AttackerId = playerId;
                if (!OwnerIsValid(scene, group)) {
                    // A standing hit against an ownerless group promotes its sender: the group gets a real authority.
                    if (player.Status == CocoonStatus.Standing) SetOwner(scene, group, playerId);
                    return;
                }
                if (group.Owner == playerId) return;
                _outbox.Send(PacketId.Damage, packet, group.Owner);
            }
        }

        public void HandleHitEffect(ushort playerId, HitEffectPacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                if (!scene.Groups.TryGetValue(packet.GroupId, out var group) || group.Owner != playerId) return;
                foreach (var memberId in scene.Members) {
                    if (memberId == playerId || memberId == packet.AttackerId) continue;
                    _outbox.Send(PacketId.HitEffect, packet, memberId);
                }
            }
        }

        public void HandleDamageEffect(ushort playerId, DamageEffectPacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                Relay(scene, playerId, PacketId.DamageEffect, packet);
            }
        }

        public void HandleTool(ushort playerId, ToolPacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                packet.PlayerId = playerId;
                Relay(scene, playerId, PacketId.Tool, packet);
            }
        }

        public void HandleToolSound(ushort playerId, ToolSoundPacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                packet.PlayerId = playerId;
                Relay(scene, playerId, PacketId.ToolSound, packet);
            }
        }

        public void HandleDeath(ushort playerId, EntityDeathPacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                var group = GetOrCreateGroup(scene, packet.GroupId);
                var entity = GetOrCreateEntity(scene, packet.EntityId, packet.GroupId);
                // Deaths are recorded from whoever reports them, but never from an older life.
                if (packet.Life < entity.Life || entity.DeadLife >= packet.Life) return;
                if (!OwnerIsValid(scene, group)) SetOwner(scene, group, playerId);
                entity.DeadLife = packet.Life;
                if (packet.Life > entity.Life) entity.Life = packet.Life;
                entity.Death = packet;
                scene.Spawns.Remove(packet.EntityId);
                Relay(scene, playerId, PacketId.EntityDeath, packet);
            }
        }

        public void HandleCocoonState(ushort playerId, CocoonStatePacket packet) {
            lock (_lock) {
                var player = GetOrCreatePlayer(playerId);
                // Seq 0 is unsequenced; otherwise stale or repeated reports are dropped.
                if (packet.Seq != 0 && packet.Seq <= player.ClientCocoonSeq) return;
                if (packet.Seq != 0) player.ClientCocoonSeq = packet.Seq;
                player.Status = packet.Status;
                var broadcast = NextCocoonPacket(player, packet.Status, packet.Hp, packet.MaxHp);
                if (player.Scene == null || !_scenes.TryGetValue(player.Scene, out var scene)) return;
                Relay(scene, playerId, PacketId.CocoonState, broadcast);
            }
        }

        public void HandleCocoonHit(ushort playerId, CocoonHitPacket packet) {
            lock (_lock) {
                if (!TryGetRoom(playerId, out var player, out var scene)) return;
                // Only a player in the same room can be hit, and only one who actually cocoons.
                if (!scene.Members.Contains(packet.TargetPlayerId)) return;
                if (!_players.TryGetValue(packet.TargetPlayerId, out var target) || target.Status != CocoonStatus.Cocooned) return;
                packet.AttackerId = playerId;
                _outbox.Send(PacketId.CocoonHit, packet, packet.TargetPlayerId);
            }
        }

        /// <summary>Stamps the next cocoon sequence on the player, builds their broadcast packet, keeps it for later joiners and hands it back for relaying.</summary>
        private CocoonStatePacket NextCocoonPacket(PlayerRecord player, CocoonStatus status, ushort hp, ushort maxHp) {
            player.CocoonSeq = ++_cocoonSeq;
            var packet = new CocoonStatePacket { PlayerId = player.Id, Status = status, Hp = hp, MaxHp = maxHp, Seq = player.CocoonSeq };
            player.LastCocoon = packet;
            return packet;
        }

        /// <summary>Sends everything the entering player needs about the scene they joined: live spawns, spawn floors, each group's owner and current-epoch FSM states, each entity's death, HP and state, and the cocoons of members already there.</summary>
        private void SendSnapshot(PlayerRecord player, SceneRecord scene) {
            foreach (var spawn in scene.Spawns.Values) {
                // Mid-game joiners get the stored copy: current position, with Flags marking it a snapshot.
                var snapshot = spawn.Copy();
                snapshot.Flags = SpawnNoticePacket.FlagSnapshot;
                if (scene.Entities.TryGetValue(spawn.SpawnId, out var entity) && entity.State != null) {
                    snapshot.X = entity.State.X;
                    snapshot.Y = entity.State.Y;
                }
                _outbox.Send(PacketId.SpawnNotice, snapshot, player.Id);
            }
            // The scene's spawn floors, also for spawners none of whose spawns survive.
            foreach (var floor in scene.SpawnFloors) _outbox.Send(PacketId.SpawnNotice, new SpawnNoticePacket { GroupId = floor.Key.GroupId, PrefabHash = floor.Key.PrefabHash, Ordinal = floor.Value, Flags = SpawnNoticePacket.FlagFloor }, player.Id);
            foreach (var group in scene.Groups.Values) {
                SendOwner(group, player.Id);
                foreach (var state in group.FsmStates.Values) {
                    // Only the current epoch is worth carrying; refresh marked, so a client holding the live FSM keeps running instead of restarting.
                    if (state.Epoch != group.Epoch) continue;
                    _outbox.Send(PacketId.FsmState, new FsmStatePacket { GroupId = state.GroupId, Epoch = state.Epoch, FsmId = state.FsmId, Seq = state.Seq, IsRefresh = true, StateName = state.StateName, Seed = state.Seed }, player.Id);
                }
            }
            foreach (var entity in scene.Entities.Values) {
                if (entity.IsDead && entity.Death != null) _outbox.Send(PacketId.EntityDeath, entity.Death, player.Id);
                if (entity.Hp != null) _outbox.Send(PacketId.EntityHp, entity.Hp, player.Id);
                if (entity.State != null) _outbox.Send(PacketId.EntityState, entity.State, player.Id);
            }
            // Players already cocooned when this one arrived.
            foreach (var memberId in scene.Members) {
                if (memberId == player.Id || !_players.TryGetValue(memberId, out var member)) continue;
                if (member.Status != CocoonStatus.Standing && member.LastCocoon != null)
                    _outbox.Send(PacketId.CocoonState, member.LastCocoon, player.Id);
            }
        }

        // ---- helpers -------------------------------------------------------

        private PlayerRecord GetOrCreatePlayer(ushort id) {
            if (!_players.TryGetValue(id, out var player)) {
                player = new PlayerRecord { Id = id };
                _players[id] = player;
            }
            return player;
        }

        private bool TryGetRoom(ushort playerId, out PlayerRecord player, out SceneRecord scene) {
            player = null;
            scene = null;
            if (!_players.TryGetValue(playerId, out var p) || p.Scene == null) return false;
            if (!_scenes.TryGetValue(p.Scene, out var s)) return false;
            player = p;
            scene = s;
            return true;
        }

        private bool TryGetOwnedGroup(ushort playerId, uint groupId, uint epoch, out SceneRecord scene, out GroupRecord group) {
            group = null;
            if (!TryGetRoom(playerId, out _, out scene)) return false;
            if (!scene.Groups.TryGetValue(groupId, out var g)) return false;
            // A packet for a superseded epoch means this player kept simulating after losing ownership.
            if (g.Owner != playerId || g.Epoch != epoch) return false;
            group = g;
            return true;
        }

        private static GroupRecord GetOrCreateGroup(SceneRecord scene, uint groupId) {
            if (!scene.Groups.TryGetValue(groupId, out var group)) {
                group = new GroupRecord { Id = groupId };
                scene.Groups[groupId] = group;
            }
            return group;
        }

        private static EntityRecord GetOrCreateEntity(SceneRecord scene, uint entityId, uint groupId) {
            if (!scene.Entities.TryGetValue(entityId, out var entity)) {
                entity = new EntityRecord { Id = entityId, GroupId = groupId };
                scene.Entities[entityId] = entity;
            }
            return entity;
        }

        private void Relay<T>(SceneRecord scene, ushort sender, PacketId id, T packet) where T : SSMP.Networking.Packet.IPacketData, new() {
            foreach (var memberId in scene.Members) {
                if (memberId != sender) _outbox.Send(id, packet, memberId);
            }
        }

        private static double Distance(float ax, float ay, float bx, float by) {
            double dx = ax - bx;
            double dy = ay - by;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // Test hooks: read-only views of the room state.
        public ushort GetOwner(string scene, uint groupId) {
            lock (_lock) {
                return _scenes.TryGetValue(scene, out var s) && s.Groups.TryGetValue(groupId, out var g) ? g.Owner : NoOwner;
            }
        }

        public uint GetEpoch(string scene, uint groupId) {
            lock (_lock) {
                return _scenes.TryGetValue(scene, out var s) && s.Groups.TryGetValue(groupId, out var g) ? g.Epoch : 0;
            }
        }

        public bool IsDead(string scene, uint entityId) {
            lock (_lock) {
                return _scenes.TryGetValue(scene, out var s) && s.Entities.TryGetValue(entityId, out var e) && e.IsDead;
            }
        }

        public bool HasScene(string scene) {
            lock (_lock) {
                return _scenes.ContainsKey(scene);
            }
        }

        public IReadOnlyList<ushort> GetMembers(string scene) {
            lock (_lock) {
                return _scenes.TryGetValue(scene, out var s) ? s.Members.ToArray() : Array.Empty<ushort>();
            }
        }

        // ---- records -------------------------------------------------------

        private sealed class PlayerRecord {
            public ushort Id;
            public bool Welcomed;
            public bool IsServerHost;
            public string Scene;
            public long EnterOrder;
            public CocoonStatus Status;
            /// <summary>Sequence number of the player's last cocoon broadcast, and the last one the client sent.</summary>
            public uint CocoonSeq;
            public uint ClientCocoonSeq;
            /// <summary>The latest cocoon broadcast, replayed to anyone who enters the scene later.</summary>
            public CocoonStatePacket LastCocoon;
            /// <summary>The client's visitor declaration as last reported (sequence-numbered), and the last one told to this player — the state the server relays is the OR of the others.</summary>
            public bool VisitorComing;
            public ushort VisitorSeq;
            public bool ToldVisitorComing;
            public ushort ToldVisitorSeq;
        }

        private sealed class SceneRecord {
            public readonly string Name;
            public readonly List<ushort> Members = new List<ushort>();
            public readonly Dictionary<uint, GroupRecord> Groups = new Dictionary<uint, GroupRecord>();
            public readonly Dictionary<uint, EntityRecord> Entities = new Dictionary<uint, EntityRecord>();

            /// <summary>Last owner-reported live spawn notice per spawn entity, replayed to players who enter later. Removals and deaths erase the entry.</summary>
            public readonly Dictionary<uint, SpawnNoticePacket> Spawns = new Dictionary<uint, SpawnNoticePacket>();
            /// <summary>Highest spawn ordinal per (group, prefab) seen — the scene's floor per spawner, kept even when none of its spawns survive.</summary>
            public readonly Dictionary<(uint GroupId, uint PrefabHash), uint> SpawnFloors = new Dictionary<(uint, uint), uint>();

            public SceneRecord(string name) { Name = name; }
        }

        private sealed class GroupRecord {
            public uint Id;
            public ushort Owner = NoOwner;
            public uint Epoch;
            public double LastOwnerPacket;
            public double LastFsmChange;
            public bool OwnerHasActed;
            public bool HasPos;
            public float X;
            public float Y;
            public readonly Dictionary<uint, FsmStatePacket> FsmStates = new Dictionary<uint, FsmStatePacket>();
            public readonly Dictionary<ushort, double> RecentReleases = new Dictionary<ushort, double>();
        }

        private sealed class EntityRecord {
            public uint Id;
            public uint GroupId;
            public byte Life;
            public int DeadLife = -1;
            public EntityDeathPacket Death;
            public EntityHpPacket Hp;
            public EntityStatePacket State;
            public bool IsDead => DeadLife >= Life;
        }
    }
}
