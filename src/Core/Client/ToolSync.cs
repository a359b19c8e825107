/*
 * Mirrors each local player's thrown tools onto other players in the same room and plays their
 * tool sounds there. Track registers a local tool, and Update, run each frame, first sends pose
 * packets for local tools and then slides remote copies toward the last pose received. OnTool and
 * OnSound handle incoming packets. Each remote tool is keyed by sender and tool id, and its
 * sequence number lets late packets be dropped. A finished tool is sent with a gone flag, and its
 * copy is removed after its last glide, or after CopyTimeout with nothing heard.
 */
using EnemySyncRevamped.Protocol;

namespace EnemySyncRevamped.Core.Client {
    public sealed class ToolSync {
        /// <summary>Minimum time between pose packets.</summary>
        public const double SendInterval = 0.04;
        /// <summary>
        /// Spreads out settling tools: with N tools settling, each waits at least N / 60 s between
        /// sends.
        /// </summary>
        public const double PacketsPerSecond = 60;
        /// <summary>After movement stops, resend this often so a lost packet cannot leave a copy stale.</summary>
        public const double RepeatInterval = 1;
        /// <summary>
        /// For this long after a pose or look change, a tool counts as settling and is resent every
        /// SettleRepeatInterval instead of every RepeatInterval.
        /// </summary>
        private const double SettleTime = 0.6;
        private const double SettleRepeatInterval = 0.1;
        /// <summary>How long a copy sticks around when the runner stops reporting it.</summary>
        public const double CopyTimeout = 3.5;
        /// <summary>
        /// Token bucket for sounds that refills at 20 per second and holds at most 10, so a burst
        /// of 10 passes and after that about one every 0.05 s.
        /// </summary>
        public const int SoundsPerSecond = 20;
        public const int SoundsAtOnce = 10;
        /// <summary>
        /// A finished tool is announced this many times, GoneRepeatInterval apart.
        /// </summary>
        private const int GoneRepeats = 3;
        private const double GoneRepeatInterval = 0.1;
        /// <summary>
        /// Clamp on how long a remote copy takes to glide to a new pose.
        /// </summary>
        private const double ShortestMove = 0.02;
        private const double LongestMove = 0.15;
        /// <summary>
        /// Summed X and Y distance beyond which a copy snaps to the new pose instead of gliding.
        /// </summary>
        private const float JumpDistance = 25f;
        private readonly EnemySyncClient _client;
        /// <summary>
        /// Last id handed out by Track; the first tool gets 1.
        /// </summary>
        private ushort _lastId;
        public ToolSync(EnemySyncClient client) {
            _client = client;
        }
        private readonly System.Collections.Generic.List<LocalTool> _local = new();
        /// <summary>
        /// Keyed by sender id in the high 16 bits and tool id in the low 16; player 3, tool 7 gives
        /// 0x00030007.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<uint, RemoteTool> _remote = new();
        /// <summary>
        /// Scratch list reused by MoveCopies, so entries are not removed from _remote while it is
        /// being enumerated.
        /// </summary>
        private readonly System.Collections.Generic.List<uint> _expired = new();
        /// <summary>
        /// Ignored while the client is inactive. Each call takes the next id, so tracking the same
        /// source twice makes two tools.
        /// </summary>
        public void Track(IToolSource source, uint prefab, bool poisoned) {
            if (_client.Active) _local.Add(new LocalTool { Source = source, Id = ++_lastId, Prefab = prefab, Poisoned = poisoned });
        }
        /// <summary>
        /// Removes every remote copy from the scene; local tools are kept.
        /// </summary>
        public void Reset() {
            foreach (RemoteTool tool in _remote.Values) tool.Copy?.Remove();
            _remote.Clear();
        }
        /// <summary>
        /// Sends first, so local changes go out before remote copies are moved this frame.
        /// </summary>
        public void Update() {
            double now = _client.Now;
            SendLocal(now);
            MoveCopies(now);
        }
        private void SendLocal(double now) {
            if (_local.Count == 0) return;
            // Local tools queued before the client went inactive are dropped without a gone
            // announcement.
            if (!_client.Active) { _local.Clear(); return; }
            bool watched = _client.HasAudience;
            // Many tools can snap at once when the player enters a room. Space out those
            // first updates so one room change cannot put hundreds of packets in the same frame.
            int unsettled = 0;
            foreach (LocalTool tool in _local)
                if (now - tool.ChangedAt < SettleTime) ++unsettled;
            // Example: 12 tools changed within SettleTime give 12 / 60 = 0.2 s between sends per
            // tool; with only 1 such tool the value is 1 / 60, so the 0.04 s floor applies.
            double minimumInterval = System.Math.Max(SendInterval, unsettled / PacketsPerSecond);
            // Walks backwards so RemoveAt does not skip the next tool.
            for (int index = _local.Count - 1; index >= 0; --index) {
                LocalTool tool = _local[index];
                // The finished check runs before the audience check, so gone packets still go out
                // when nobody is watching.
                if (!tool.Source.IsActive) {
                    // A finished tool is announced a few times so one lost packet cannot leave its copy behind.
                    if (!tool.Sent || tool.GoneLeft == 0) _local.RemoveAt(index);
                    else if (tool.GoneLeft == GoneRepeats || now - tool.SentAt >= GoneRepeatInterval) {
                        // GoneLeft starts at 3, so the first gone packet goes out at once and the
                        // next two go out 0.1 s apart. At 0 the tool is removed on a later pass. A
                        // tool never sent is dropped with no packet.
                        tool.GoneLeft--;
                        Send(tool, now, ToolPacket.FlagGone);
                    }
                    continue;
                }
                // With nobody to receive them, pose sends are skipped, but the tool stays tracked.
                if (!watched) continue;
                // The rate limit applies only after the first send, so a new tool goes out at
                // once.
                if (tool.Sent && now - tool.SentAt < minimumInterval) continue;
                ToolPose pose = tool.Source.Pose;
                byte[] look = tool.Source.Look;
                // A change, or a first send, restarts the settle window and sends now. An
                // unchanged tool is resent every 0.1 s within 0.6 s of its last change and every 1
                // s after that, so a lost packet gets repaired.
                if (!tool.Sent || !IsSame(pose, tool.Pose) || !IsSame(look, tool.Look))
                    tool.ChangedAt = now;
                else if (now - tool.SentAt < (now - tool.ChangedAt < SettleTime ? SettleRepeatInterval : RepeatInterval)) continue;
                tool.Pose = pose; tool.Look = look;
                Send(tool, now, 0);
            }
        }
        /// <summary>
        /// Flag bit 1 marks a gone tool and bit 2 a poisoned one. The room is sent as a hash of the
        /// current room name, which receivers compare with their own. Seq grows by one per packet
        /// and lets receivers drop late ones.
        /// </summary>
        private void Send(LocalTool tool, double now, byte flags) {
            tool.Sent = true;
            tool.SentAt = now;
            if (tool.Poisoned) flags |= ToolPacket.FlagPoisoned;
            _client.Host.Send(PacketId.Tool, new ToolPacket {
                ToolId = tool.Id, Seq = ++tool.Seq, Room = Fnv1a.Hash(_client.CurrentRoom), Prefab = tool.Prefab, Flags = flags,
                X = tool.Pose.X, Y = tool.Pose.Y, Z = tool.Pose.Z, Rotation = tool.Pose.Rotation,
                ScaleX = tool.Pose.ScaleX, ScaleY = tool.Pose.ScaleY, Look = tool.Look
            });
        }
        /// <summary>
        /// Limited by the token bucket in _soundsUsed and _soundAt; a sound over the limit is
        /// dropped, not delayed. Example: 10 sounds in one frame fill the bucket, and 0.1 s later 2
        /// more fit.
        /// </summary>
        public void SendSound(uint clip, float x, float y, float pitch, float volume) {
            if (!_client.Active || !_client.HasAudience) return;
            double now = _client.Now;
            _soundsUsed = System.Math.Max(0, _soundsUsed - (now - _soundAt) * SoundsPerSecond);
            _soundAt = now;
            if (_soundsUsed + 1 > SoundsAtOnce) return;
            _soundsUsed += 1;
            _client.Host.Send(PacketId.ToolSound, new ToolSoundPacket {
                Room = Fnv1a.Hash(_client.CurrentRoom), Clip = clip, X = x, Y = y, Pitch = pitch, Volume = volume
            });
        }
        private double _soundsUsed, _soundAt;
        /// <summary>
        /// Tolerances are 0.01 units on X, Y and scale, 0.001 on Z and 0.5 degrees on rotation;
        /// smaller differences do not count as movement.
        /// </summary>
        private static bool IsSame(in ToolPose a, in ToolPose b) {
            return System.Math.Abs(a.X - b.X) < 0.01f && System.Math.Abs(a.Y - b.Y) < 0.01f && System.Math.Abs(a.Z - b.Z) < 0.001f
                && System.Math.Abs(a.Rotation - b.Rotation) < 0.5f && System.Math.Abs(a.ScaleX - b.ScaleX) < 0.01f && System.Math.Abs(a.ScaleY - b.ScaleY) < 0.01f;
        }
        /// <summary>
        /// Compares byte by byte; arrays of different lengths count as different.
        /// </summary>
        private static bool IsSame(byte[] a, byte[] b) {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        /// <summary>
        /// Packets from the local player or from another room are ignored.
        /// </summary>
        public void OnTool(ToolPacket packet) {
            if (!_client.Active || packet.PlayerId == _client.LocalId || packet.Room != Fnv1a.Hash(_client.CurrentRoom)) return;
            double now = _client.Now;
            uint key = ((uint)packet.PlayerId << 16) | packet.ToolId;
            bool gone = (packet.Flags & ToolPacket.FlagGone) != 0;
            // Seq is compared with wraparound: the difference cast to short is positive when the
            // packet is newer. A stored 65535 and an incoming 2 give 3, so the packet is accepted.
            // A tool already marked gone accepts nothing more.
            if (_remote.TryGetValue(key, out RemoteTool tool)) {
                if (tool.Gone || (short)(packet.Seq - tool.Seq) <= 0) return;   // older than what we already have
            } else {
                if (gone) return;        // never seen, nothing to remove
                // The copy takes its prefab and poison flag from the first packet; later packets
                // do not change them.
                _remote[key] = tool = new RemoteTool();
                tool.Copy = _client.Host.CreateToolCopy(packet.PlayerId, packet.Prefab, (packet.Flags & ToolPacket.FlagPoisoned) != 0);
            }
            bool firstPacket = !tool.Heard;
            tool.Heard = true;
            // For a new entry HeardAt is 0, so heardIn is large and the glide time clamps to 0.15
            // s.
            double heardIn = now - tool.HeardAt;
            tool.Seq = packet.Seq; tool.HeardAt = now; tool.Gone = gone;
            var pose = new ToolPose {
                X = packet.X, Y = packet.Y, Z = packet.Z, Rotation = packet.Rotation, ScaleX = packet.ScaleX, ScaleY = packet.ScaleY
            };
            bool moved = firstPacket || !IsSame(pose, tool.To);
            // The pending look belongs to the pose we are leaving; show it before queueing the new one.
            if (moved) ShowNextLook(tool);
            // The look is only queued; it appears when the glide finishes or when the next moved
            // pose arrives.
            tool.NextLook = packet.Look;
            if (!moved) return;
            // Glide over the time since the last packet. A long jump snaps instead of sliding across the room.
            tool.From = firstPacket || System.Math.Abs(pose.X - tool.Shown.X) + System.Math.Abs(pose.Y - tool.Shown.Y) > JumpDistance ? pose : tool.Shown;
            tool.To = pose;
            tool.MoveStart = now;
            // Example: packets 0.04 s apart glide over 0.04 s; a 1 s gap clamps to 0.15 s and a
            // 0.01 s gap to 0.02 s.
            tool.MoveTime = System.Math.Min(LongestMove, System.Math.Max(ShortestMove, heardIn));
            // A first packet is moved as if its glide were already done, so the copy appears at
            // once at its pose and with its look.
            if (firstPacket) Move(tool, now + tool.MoveTime);
        }
        public void OnSound(ToolSoundPacket packet) {
            if (!_client.Active || packet.PlayerId == _client.LocalId || packet.Room != Fnv1a.Hash(_client.CurrentRoom)) return;
            _client.Host.PlayToolSound(packet);
        }
        /// <summary>
        /// That player's copies finish their glide and are removed in MoveCopies; their entries
        /// stay until CopyTimeout.
        /// </summary>
        public void OnPlayerGone(ushort player) {
            foreach (System.Collections.Generic.KeyValuePair<uint, RemoteTool> pair in _remote)
                if (pair.Key >> 16 == player) pair.Value.Gone = true;
        }
        private void MoveCopies(double now) {
            foreach (System.Collections.Generic.KeyValuePair<uint, RemoteTool> pair in _remote) {
                RemoteTool tool = pair.Value;
                Move(tool, now);
                // A gone copy finishes its slide before it is removed.
                if (tool.Gone && now >= tool.MoveStart + tool.MoveTime) { tool.Copy?.Remove(); tool.Copy = null; }
                // An entry, gone or not, stays until nothing has been heard for 3.5 s. Meanwhile
                // the Gone check in OnTool drops late packets for a gone tool.
                if (now - tool.HeardAt > CopyTimeout) _expired.Add(pair.Key);
            }
            foreach (uint id in _expired) { _remote[id].Copy?.Remove(); _remote.Remove(id); }
            _expired.Clear();
        }
        private static void Move(RemoteTool tool, double now) {
            if (tool.Copy == null) return;
            // Fraction of the glide completed, clamped to 0..1. Z and scale take the target value
            // at once; only X, Y and rotation are interpolated.
            float time = (float)System.Math.Min(1, System.Math.Max(0, (now - tool.MoveStart) / tool.MoveTime));
            var pose = tool.To;
            pose.X = tool.From.X + (tool.To.X - tool.From.X) * time;
            pose.Y = tool.From.Y + (tool.To.Y - tool.From.Y) * time;
            // Example: a turn from 350 to 10 degrees gives -340, wrapped to +20, so the copy turns
            // 20 degrees forward instead of 340 back.
            float angle = (tool.To.Rotation - tool.From.Rotation) % 360f;      // the long way round is never the way
            if (angle > 180) angle -= 360; if (angle < -180) angle += 360;
            pose.Rotation = tool.From.Rotation + angle * time;
            // Shown records the pose actually drawn; OnTool uses it as the start of the next
            // glide.
            tool.Shown = pose;
            tool.Copy.Move(pose);
            // The new look shows once the pose has arrived.
            if (time >= 1) ShowNextLook(tool);
        }
        /// <summary>
        /// Clearing NextLook keeps the same look from being applied again on every frame.
        /// </summary>
        private static void ShowNextLook(RemoteTool tool) {
            if (tool.NextLook == null) return;
            tool.Copy?.SetLook(tool.NextLook);
            tool.NextLook = null;
        }
        /// <summary>
        /// Send state for one tool. Pose and Look hold the last values sent and are used to detect
        /// change.
        /// </summary>
        private sealed class LocalTool {
            public IToolSource Source;
            public ushort Id;
            public ushort Seq;
            public uint Prefab;
            public bool Poisoned;
            public ToolPose Pose;
            public bool Sent;
            public double SentAt;
            public byte[] Look = System.Array.Empty<byte>();
            public double ChangedAt = double.MinValue;
            public int GoneLeft = GoneRepeats;
        }
        /// <summary>
        /// Receive state for one copy. From, To, MoveStart and MoveTime describe the current glide.
        /// </summary>
        private sealed class RemoteTool {
            public IToolCopy Copy;
            public bool Heard;
            public ushort Seq;
            public double HeardAt;
            public ToolPose From;
            public ToolPose To;
            public ToolPose Shown;
            public double MoveStart;
            public double MoveTime;
            public byte[] NextLook;
            public bool Gone;
        }
    }
}
