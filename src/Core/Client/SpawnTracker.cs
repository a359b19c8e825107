/*
 * Matches enemies that spawners create during play across clients. OnSpawned routes a local spawn:
 * under a live puppeted spawner it adopts the lowest waiting announcement or waits in _pending;
 * otherwise it is numbered here from _nextOrdinal. OnNotice feeds announcements into adoption,
 * removal or the _notices queue. Update creates due announcements, settles pending spawns, then
 * checks tracked ones for a missed confirmation or a silent removal. OnGroupOwned and
 * OnGroupPuppeted move deadlines when spawner ownership changes, and announced removals go into
 * _gone so late announcements for them are ignored.
 */
using System;
using System.Collections.Generic;
using EnemySyncRevamped.Protocol;

namespace EnemySyncRevamped.Core.Client
{
    // Gives each enemy a spawner makes an identity the others can match. The spawner's owner
    // numbers its spawns per spawner and prefab and announces them; everyone else adopts an
    // announcement for the enemy their own game made, or creates the enemy themselves when their
    // game did not make it.
    public sealed class SpawnTracker
    {
        // How long a spawn made under a puppeted spawner waits for an announcement before it is
        // numbered here (when this game owns the spawner by then) or discarded.
        public const double AdoptionWait = 1.5;
        // How long an announcement waits before it is created here, so this game's own spawn
        // can adopt it first.
        public const double CreateDelay = 1.5;
        // An announcement is dropped once it is this old.
        public const double NoticeLifetime = 10.0;
        // How long the spawner's owner has to say it has the spawner before a self-numbered
        // spawn is dropped.
        public const double ConfirmWait = 3.0;
        /// <summary>
        /// How long an alive spawn must stay disabled, with its spawner active and the room
        /// unchanged, before it is reported removed.
        /// </summary>
        public const double RemovedAfter = 1.0;
        // A replica that has just adopted a spawn holds off claiming it this long.
        public const double AnnouncedClaimHoldoff = 2.0;

        private readonly EnemySyncClient _client;

        // The next ordinal per spawner and prefab.
        private readonly Dictionary<(uint SpawnerId, uint PrefabHash), uint> _nextOrdinal = new();

        // Spawns an owner announced that have not been created here yet.
        private readonly List<Notice> _notices = new();
        // Spawns this game created that no announcement adopted yet, in creation order.
        private readonly List<Pending> _pending = new();
        // Registered spawns, so their removal can be told to the others.
        private readonly List<Tracked> _tracked = new();
        // Spawn IDs that are gone, so a late announcement is not re-created.
        private readonly HashSet<uint> _gone = new();

        public SpawnTracker(EnemySyncClient client)
        {
            _client = client;
        }

        public int PendingCount => _pending.Count;
        public int WaitingAnnouncements => _notices.Count;

        public void OnSpawned(uint spawnerKey, EnemyCore spawnerRoot, string prefabName, ISpawnedEnemy target)
        {
            if (!_client.Active)
                return;

            // The kind pairs the spawner key with a hash of the prefab name; ordinals are counted
            // per kind.
            var kind = (spawnerKey, Fnv1a.Hash(prefabName));

            // Under a live puppeted spawner the owner does the numbering, so this spawn takes a
            // waiting announcement or queues for AdoptionWait.
            if (spawnerRoot is { EffectiveRole: GroupRole.Puppet } and { IsDeadNet: false })
            {
                var notice = TakeNotice(kind);
                if (notice != null)
                    Adopt(target, notice.Packet, prefabName);
                else
                    _pending.Add(new Pending { Kind = kind, Prefab = prefabName, Target = target, Since = _client.Now });
                return;
            }

            // Every other case, including an unknown or dead spawner, is numbered here; only a
            // live owned spawner also claims the result.
            var owned = spawnerRoot is { EffectiveRole: GroupRole.Owner } and { IsDeadNet: false }
                ? spawnerRoot : null;
            RegisterNumbered(target, kind, prefabName, owned);
        }

        // The first free ordinal from the next one on, so a spawner's first enemy is ordinal 0.
        private void RegisterNumbered(ISpawnedEnemy target, (uint SpawnerId, uint PrefabHash) kind, string prefab, EnemyCore ownedSpawner)
        {
            // A kind never seen starts at ordinal 0, because TryGetValue leaves the default.
            _nextOrdinal.TryGetValue(kind, out var ordinal);

            // Up to 16 ordinals are tried: with next ordinal 3 and the IDs for 3 and 4 already
            // registered, the enemy becomes ordinal 5. After 16 misses it stays unregistered and
            // only a log line is written.
            for (int attempt = 0; attempt < 16; attempt++)
            {
                var key = Key(kind.SpawnerId, prefab, ordinal);
                var id = Fnv1a.Hash(key);

                if (_client.Get(id) == null)
                {
                    var registered = Register(target, id, key, kind, ordinal, true);
                    // An owner takes the enemy it numbered, so the enemies the group owns are
                    // counted while they are alive.
                    if (registered != null && ownedSpawner != null)
                        _client.RequestClaim(registered.Core.Root, ClaimReason.Proximity);
                    return;
                }

                ordinal++;
            }

            _client.Host.Verbose($"No free spawn ID for '{prefab}' from {kind.SpawnerId}; keeping it local");
        }

        // Registers under the owner's identity so replicas match the same enemy, and discards a
        // second copy when the identity is already taken.
        private void Adopt(ISpawnedEnemy target, SpawnNoticePacket notice, string prefab)
        {
            // The ID is already registered, so this target is a second copy and is discarded.
            if (_client.Get(notice.SpawnId) != null)
            {
                target.Discard();
                return;
            }

            Register(target, notice.SpawnId, Key(notice.GroupId, prefab, notice.Ordinal),
                (notice.GroupId, notice.PrefabHash), notice.Ordinal, false);
        }

        private Tracked Register(ISpawnedEnemy target, uint id, string key, (uint SpawnerId, uint PrefabHash) kind, uint ordinal,
            bool selfNumbered)
        {
            // Noted before target.Register, so the ordinal is used up even when registration
            // returns null.
            NoteOrdinal(kind, ordinal);

            var core = target.Register(id, key);
            if (core == null)
                return null;

            core.IsRuntimeSpawn = true;
            if (!selfNumbered)
            {
                // An adopted or created spawn pushes its earliest claim time at least
                // AnnouncedClaimHoldoff ahead, keeping a later time already set.
                core.Root.NextClaimAllowed = Math.Max(core.Root.NextClaimAllowed, _client.Now + AnnouncedClaimHoldoff);
            }

            var tracked = new Tracked
            {
                Core = core, Handle = target, Kind = kind, Ordinal = ordinal, SelfNumbered = selfNumbered,
                Room = _client.CurrentRoom,
            };
            _tracked.Add(tracked);
            _client.Host.Verbose($"Spawned enemy registered as '{key}'");

            _client.ReplayEarlyPackets();

            // Announced only where this game owns the live spawner, which covers self-numbered
            // spawns and announced ones created here after the group became owned.
            var spawner = _client.Get(kind.SpawnerId)?.Root;
            if (spawner is { EffectiveRole: GroupRole.Owner } and { IsDeadNet: false })
                Announce(tracked, spawner);

            return tracked;
        }

        private void Announce(Tracked tracked, EnemyCore spawner)
        {
            // This position is what a receiving client uses in CreateAnnouncedSpawns to place the
            // enemy.
            var pose = tracked.Core.Body.Pose;
            _client.Host.Send(PacketId.SpawnNotice, new SpawnNoticePacket
            {
                GroupId = spawner.Id,
                Epoch = spawner.Epoch,
                PrefabHash = tracked.Kind.PrefabHash,
                Ordinal = tracked.Ordinal,
                SpawnId = tracked.Core.Id,
                X = pose.X,
                Y = pose.Y,
            });
        }

        public void OnNotice(SpawnNoticePacket packet)
        {
            if (!_client.Active)
                return;

            var kind = (packet.GroupId, packet.PrefabHash);
            // Every announcement, even a floor or a removal, raises the next ordinal, so later
            // local numbering starts past ordinals others have used.
            NoteOrdinal(kind, packet.Ordinal);

            if (packet.IsFloor)
                return;

            if (packet.IsRemoved)
            {
                Remove(packet.SpawnId);
                return;
            }

            if (_gone.Contains(packet.SpawnId))
                return;

            // Clearing ConfirmBy cancels the deadline that OnGroupPuppeted set for a self-numbered
            // spawn.
            if (_client.Get(packet.SpawnId) != null)
            {
                // Already here: being announced confirms it.
                var known = _tracked.Find(t => t.Core.Id == packet.SpawnId);
                if (known != null)
                    known.ConfirmBy = -1;
                return;
            }

            // A repeated announcement for an ID already queued is ignored.
            if (_notices.Exists(n => n.Packet.SpawnId == packet.SpawnId))
                return;

            // Our own made one waiting for it: someone else announced it first, so that is the enemy.
            for (int i = 0; i < _pending.Count && !packet.IsSnapshot; i++)
            {
                // _pending is in creation order, so the oldest valid spawn of the same kind
                // adopts; snapshot announcements skip this loop and never adopt.
                var pending = _pending[i];
                if (pending.Kind == kind && pending.Target.IsValid)
                {
                    _pending.RemoveAt(i);
                    Adopt(pending.Target, packet, pending.Prefab);
                    return;
                }
            }

            var now = _client.Now;
            // A snapshot is due at once; otherwise creation waits CreateDelay, so a notice
            // received at 4.0 is due at 5.5.
            _notices.Add(new Notice
            {
                Packet = packet,
                ReceivedAt = now,
                CreateAt = packet.IsSnapshot ? now : now + CreateDelay,
            });
        }

        // The lowest-numbered waiting ordinal of the kind, so wave after wave is taken in order.
        private Notice TakeNotice((uint SpawnerId, uint PrefabHash) kind)
        {
            // Snapshot notices are never taken here. Among queued ordinals 7, 5 and 6 of the kind,
            // 5 is taken and removed from the queue.
            Notice best = null;
            foreach (var notice in _notices)
            {
                if (notice.Packet.IsSnapshot || notice.Packet.GroupId != kind.SpawnerId ||
                    notice.Packet.PrefabHash != kind.PrefabHash)
                    continue;
                if (best == null || notice.Packet.Ordinal < best.Packet.Ordinal)
                    best = notice;
            }

            if (best != null)
                _notices.Remove(best);
            return best;
        }

        private void Remove(uint spawnId)
        {
            // Marked gone first, so the ID blocks later announcements even when nothing here is
            // discarded.
            _gone.Add(spawnId);
            _notices.RemoveAll(n => n.Packet.SpawnId == spawnId);

            var tracked = _tracked.Find(t => t.Core.Id == spawnId);
            // Only a current, still-alive tracked spawn is discarded; a dead or stale record stays
            // in _tracked.
            if (tracked == null || !IsCurrent(tracked) || tracked.Core.IsDeadNet || tracked.Core.Body.IsDead)
                return;

            _tracked.Remove(tracked);
            _client.Host.Verbose($"'{tracked.Core.Key}' was removed in its owner's game; removing it here");
            tracked.Handle.Discard();
        }

        // With the group there is a spawner here, so an announcement becomes an enemy outright.
        public void OnGroupOwned(EnemyCore root)
        {
            var now = _client.Now;
            foreach (var notice in _notices)
            {
                // Notices for this group become due at once, though CreateAnnouncedSpawns still
                // drops one whose ID is already registered.
                if (notice.Packet.GroupId == root.Id && notice.CreateAt > now)
                    notice.CreateAt = now;
            }

            foreach (var tracked in _tracked)
            {
                if (tracked.Kind.SpawnerId != root.Id || !IsCurrent(tracked))
                    continue;

                // Owning the group settles any pending confirmation, and live, active spawns are
                // announced again under this game's ownership.
                tracked.ConfirmBy = -1;
                var core = tracked.Core;
                if (!core.IsDeadNet && !core.Body.IsDead && core.Body.IsActive)
                    Announce(tracked, root);
            }
        }

        public void OnGroupPuppeted(EnemyCore root)
        {
            // Only self-numbered spawns of this group get the deadline; an announcement of the
            // same ID or owning the group again clears it.
            var waitUntil = _client.Now + ConfirmWait;
            foreach (var tracked in _tracked)
            {
                if (tracked.Kind.SpawnerId == root.Id && tracked.SelfNumbered)
                    tracked.ConfirmBy = waitUntil;
            }
        }

        public void Update(double now)
        {
            // Creating first means a spawn created this tick is already in _tracked when
            // CheckTracked runs.
            CreateAnnouncedSpawns(now);
            ResolvePending(now);
            CheckTracked(now);
        }

        private void CreateAnnouncedSpawns(double now)
        {
            // Walked backwards so RemoveAt does not shift the entries still to visit.
            for (int i = _notices.Count - 1; i >= 0; i--)
            {
                var notice = _notices[i];
                var packet = notice.Packet;

                // A notice is dropped once its ID is registered here or once it is older than
                // NoticeLifetime.
                if (_client.Get(packet.SpawnId) != null || now - notice.ReceivedAt > NoticeLifetime)
                {
                    _notices.RemoveAt(i);
                    continue;
                }

                // For a live notice received at 0 whose spawner is unknown here, CreateAt is 1.5
                // but creation waits until 3.0; each failed creation retries a second later, until
                // the notice expires after 10.0.
                if (now < notice.CreateAt)
                    continue;

                // No spawner here yet: the announcement may simply be ahead of the game, so keep
                // it a while before creating the enemy.
                if (_client.Get(packet.GroupId) == null && now - notice.ReceivedAt < ConfirmWait)
                    continue;

                var created = _client.Host.CreateSpawn(packet.PrefabHash, packet.X, packet.Y);
                if (created == null)
                {
                    // The prefab is not loaded in this room. Try again later; the notice's lifetime bounds the tries.
                    notice.CreateAt = now + 1.0;
                    continue;
                }

                _notices.RemoveAt(i);

                // The packet carries only the prefab hash, so the key puts '#' and the hash where
                // a name would be; the ID itself is the announced one.
                var tracked = Register(created, packet.SpawnId, Key(packet.GroupId, $"#{packet.PrefabHash}", packet.Ordinal),
                    (packet.GroupId, packet.PrefabHash), packet.Ordinal, false);
                if (tracked == null)
                {
                    // Registration failed, so the object created here is discarded rather than
                    // kept untracked.
                    created.Discard();
                    continue;
                }

                tracked.Core.Root.FollowOwnerNow();
                _client.Host.Verbose($"Created '{tracked.Core.Key}': the owner has it and this game did not spawn it");
            }
        }

        private void ResolvePending(double now)
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var pending = _pending[i];

                // A target that is no longer valid is dropped without waiting for AdoptionWait.
                if (!pending.Target.IsValid)
                {
                    _pending.RemoveAt(i);
                    continue;
                }

                if (now - pending.Since < AdoptionWait)
                    continue;

                _pending.RemoveAt(i);
                var owner = _client.Get(pending.Kind.SpawnerId)?.Root;
                // Once AdoptionWait passes with no announcement, a live spawner owned here numbers
                // the spawn itself; any other spawner state discards it.
                if (owner is { IsDeadNet: false } and { EffectiveRole: GroupRole.Owner })
                    RegisterNumbered(pending.Target, pending.Kind, pending.Prefab, owner);
                else
                {
                    _client.Host.Verbose($"'{pending.Prefab}' spawned here but not in the owner's game; removing it");
                    pending.Target.Discard();
                }
            }
        }

        private void CheckTracked(double now)
        {
            for (int i = _tracked.Count - 1; i >= 0; i--)
            {
                var tracked = _tracked[i];
                var core = tracked.Core;

                if (!IsCurrent(tracked))
                {
                    _tracked.RemoveAt(i);
                    continue;
                }

                var alive = !core.IsDeadNet && !core.Body.IsDead;

                // A spawner's owner never confirmed this self-numbered spawn.
                if (tracked.ConfirmBy >= 0 && now >= tracked.ConfirmBy)
                {
                    // Cleared first so the deadline acts once; a spawn that is already dead simply
                    // stays tracked.
                    tracked.ConfirmBy = -1;
                    if (alive)
                    {
                        _tracked.RemoveAt(i);
                        _client.Host.Verbose($"'{core.Key}' is not in the spawner owner's game; removing it");
                        tracked.Handle.Discard();
                        continue;
                    }
                }

                // An enemy that stays disabled while alive and its spawner is still active was
                // removed by the game without saying so; the others are told, so they stop
                // counting it.
                var spawner = _client.Get(tracked.Kind.SpawnerId)?.Root;
                var spawnerOwned = core.Root.EffectiveRole == GroupRole.Owner
                    || (spawner is { EffectiveRole: GroupRole.Owner });

                // Any of these resets the timer: the spawn is dead or active, neither it nor its
                // spawner is owned here, the room changed, or the spawner is missing or inactive.
                if (!alive || core.Body.IsActive || !spawnerOwned || tracked.Room != _client.CurrentRoom
                    || spawner is not { Body.IsActive: true })
                {
                    tracked.DisabledSince = -1;
                    continue;
                }

                // Timing example: first seen disabled at 10.0 stamps the time, at 10.6 it keeps
                // waiting, and from 11.0 it is reported removed and discarded.
                if (tracked.DisabledSince < 0)
                {
                    tracked.DisabledSince = now;
                    continue;
                }

                if (now - tracked.DisabledSince < RemovedAfter)
                    continue;

                _tracked.RemoveAt(i);
                SendRemoved(tracked, spawner);
                tracked.Handle.Discard();
            }
        }

        // A registered spawn was unregistered by the game; the others are told it is gone when
        // this game owns it or its spawner.
        public void OnUnregistered(EnemyCore core)
        {
            if (!_client.Active)
                return;

            // Matched by reference, the same test IsCurrent uses, rather than by ID.
            var index = _tracked.FindIndex(t => ReferenceEquals(t.Core, core));
            if (index < 0)
                return;

            var tracked = _tracked[index];
            _tracked.RemoveAt(index);
            // Only a spawn registered in the current room is marked gone or reported; a record
            // from an earlier room is just dropped.
            if (tracked.Room == _client.CurrentRoom)
                _gone.Add(core.Id);

            if (core.IsDeadNet || tracked.Room != _client.CurrentRoom)
                return;
            var spawner = _client.Get(tracked.Kind.SpawnerId)?.Root;
            // Reported when this game owns the enemy itself or its spawner.
            if (core.Root.EffectiveRole == GroupRole.Owner || (spawner is { EffectiveRole: GroupRole.Owner }))
                SendRemoved(tracked, spawner);
        }

        private void SendRemoved(Tracked tracked, EnemyCore spawner)
        {
            var core = tracked.Core;
            // Epoch is 0 when the spawner is not registered here, and a removal notice carries no
            // position.
            _client.Host.Send(PacketId.SpawnNotice, new SpawnNoticePacket
            {
                GroupId = tracked.Kind.SpawnerId,
                Epoch = spawner?.Epoch ?? 0,
                PrefabHash = tracked.Kind.PrefabHash,
                Ordinal = tracked.Ordinal,
                SpawnId = core.Id,
                Flags = SpawnNoticePacket.FlagRemoved,
            });
            _client.Host.Verbose($"'{core.Key}' was removed by the game; telling the room");
        }

        public void Reset()
        {
            _nextOrdinal.Clear();
            _notices.Clear();
            _pending.Clear();
            _tracked.Clear();
            _gone.Clear();
        }

        // A record is only trusted while its core still owns its registry entry.
        private bool IsCurrent(Tracked tracked)
            => ReferenceEquals(_client.Get(tracked.Core.Id), tracked.Core);

        /// <summary>
        /// Only raises the value: with next 4, noting 2 keeps 4 and noting 6 makes it 7.
        /// </summary>
        private void NoteOrdinal((uint SpawnerId, uint PrefabHash) kind, uint ordinal)
        {
            _nextOrdinal.TryGetValue(kind, out var next);
            if (ordinal + 1 > next)
                _nextOrdinal[kind] = ordinal + 1;
        }

        /// <summary>
        /// The room is part of the key, so the same spawner and ordinal hash to different IDs in
        /// different rooms.
        /// </summary>
        private string Key(uint spawner, string prefab, uint ordinal)
            => $"{_client.CurrentRoom}|spawn|{spawner}|{prefab}|{ordinal}";

        // Drops "(Clone)" and a trailing " (n)" that Unity adds to copies of a name.
        public static string NormalizePrefabName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            // For example, both 'Crawler(Clone)' and 'Crawler (12)' become 'Crawler', while
            // 'Crawler (a)' is kept because its suffix is not all digits.
            var trimmed = name.Replace("(Clone)", string.Empty).Trim();
            var open = trimmed.LastIndexOf(" (", StringComparison.Ordinal);
            if (open > 0 && trimmed.EndsWith(")", StringComparison.Ordinal))
            {
                // Takes the text between ' (' and the final ')': for 'Crawler (12)', open is 7 and
                // the inside is the two characters from index 9.
                var inside = trimmed.Substring(open + 2, trimmed.Length - open - 3);
                if (inside.Length > 0 && IsDigits(inside))
                    trimmed = trimmed.Substring(0, open).TrimEnd();
            }

            return trimmed;
        }

        private static bool IsDigits(string text)
        {
            foreach (var c in text)
            {
                if (c < '0' || c > '9')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A local spawn under a puppeted spawner waiting to be adopted; Since starts its
        /// AdoptionWait.
        /// </summary>
        private sealed class Pending
        {
            public (uint SpawnerId, uint PrefabHash) Kind;
            public ISpawnedEnemy Target;
            public string Prefab = string.Empty;
            public double Since;
        }

        /// <summary>
        /// ReceivedAt bounds both the lifetime and the wait for the spawner; CreateAt is when
        /// creation may next be tried.
        /// </summary>
        private sealed class Notice
        {
            public SpawnNoticePacket Packet;
            public double ReceivedAt;
            public double CreateAt;
        }

        private sealed class Tracked
        {
            public EnemyCore Core;
            public ISpawnedEnemy Handle;
            public (uint SpawnerId, uint PrefabHash) Kind;
            public uint Ordinal;
            /// <summary>
            /// The room at registration; after a room change, disabled checks and removal reports
            /// stop for this record.
            /// </summary>
            public string Room = string.Empty;
            public bool SelfNumbered;
            /// <summary>
            /// -1 means no deadline; OnGroupPuppeted sets one for self-numbered spawns.
            /// </summary>
            public double ConfirmBy = -1;
            /// <summary>
            /// -1 means the spawn is not currently seen disabled.
            /// </summary>
            public double DisabledSince = -1;
        }
    }
}
