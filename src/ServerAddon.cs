/*
 * Runs the server side of enemy sync. It wraps an SSMP sender in a pacing outbox, drains that
 * outbox on a timer, and builds the EnemySyncServer with a shared clock, a player-position lookup,
 * the settings provider and a logger. Each client packet id is registered to the matching
 * EnemySyncServer handler. Outgoing traffic flows from the server to PacedOutbox, then to Outbox,
 * then to the SSMP sender, and a failed send becomes a warning. A player disconnect clears that
 * player's server state and queued packets, and server shutdown resets both.
 */
using System;
using System.Diagnostics;
using System.Threading;
using EnemySyncRevamped.Protocol;
using EnemySyncRevamped.Server;
using SSMP.Api.Server;
using SSMP.Api.Server.Networking;
using SSMP.Math;
using SSMP.Networking.Packet;

namespace EnemySyncRevamped;

public class ServerAddon : SSMP.Api.Server.ServerAddon
{
    /// <summary>
    /// Static, so the plugin can swap it before the addon is registered; the default builds a new
    /// SyncSettings on each call.
    /// </summary>
    public static Func<SyncSettings> SettingsProvider = () => new SyncSettings();

    // How often, in milliseconds, the pacer's outbox is drained.
    private const int FlushInterval = 15;

    /// <summary>
    /// Static because IsHostingLocally is static; it holds the API from the most recent Initialize.
    /// </summary>
    private static IServerApi _serverApi;
    private EnemySyncServer _server;
    /// <summary>
    /// Holding the timer in a field keeps it referenced, so it keeps firing for the life of the
    /// addon.
    /// </summary>
    private Timer _flush;

    protected override string Name => ClientAddon.AddonName;
    protected override string Version => ClientAddon.AddonVersion;

    public override bool NeedsNetwork => true;
    public override uint ApiVersion => 1;

    public static bool IsHostingLocally
    {
        get
        {
            // If no server was initialized, or reading NetServer throws, this reports not hosting.
            try
            {
                return _serverApi != null && _serverApi.NetServer.IsStarted;
            }
            catch
            {
                return false;
            }
        }
    }

    public override void Initialize(IServerApi serverApi)
    {
        _serverApi = serverApi;
        IServerAddonNetworkSender<PacketId> sender =
            serverApi.NetServer.GetNetworkSender<PacketId>(this);

        Stopwatch clock = Stopwatch.StartNew();
        // Seconds since initialization as a double, for example 1.5 after 1500 ms. The outbox and
        // the server share this one time base.
        double Now() => clock.Elapsed.TotalSeconds;

        PacedOutbox outbox = new(
            new Outbox(sender, message => Logger.Warn(message)), Now);
        // System.Threading.Timer runs Flush on a thread-pool thread, first after 15 ms and then
        // every 15 ms.
        _flush = new Timer(_ => outbox.Flush(), null, FlushInterval, FlushInterval);

        // The position lookup returns null when the player is unknown or has no position, and
        // otherwise converts the SSMP vector to a float pair. Settings are read through a lambda,
        // so a later change to SettingsProvider still reaches the server.
        _server = new EnemySyncServer(outbox, Now,
            id =>
            {
                Vector2 position = serverApi.ServerManager.GetPlayer(id)?.Position;
                return position == null ? null : ((float)position.X, (float)position.Y);
            },
            () => SettingsProvider(),
            message => Logger.Info(message));
        // A local copy that the handlers and event lambdas below capture.
        EnemySyncServer server = _server;

        IServerAddonNetworkReceiver<PacketId> receiver = serverApi.NetServer
            .GetNetworkReceiver<PacketId>(this, PacketFactory.CreateCollection);
        receiver.RegisterPacketHandler<HelloPacket>(PacketId.Hello, server.HandleHello);
        receiver.RegisterPacketHandler<SceneEnterPacket>(PacketId.SceneEnter,
            server.HandleSceneEnter);
        receiver.RegisterPacketHandler<ClaimPacket>(PacketId.Claim, server.HandleClaim);
        receiver.RegisterPacketHandler<ReleasePacket>(PacketId.Release,
            server.HandleRelease);
        receiver.RegisterPacketHandler<EntityStatePacket>(PacketId.EntityState,
            server.HandleEntityState);
        receiver.RegisterPacketHandler<FsmStatePacket>(PacketId.FsmState,
            server.HandleFsmState);
        receiver.RegisterPacketHandler<DamagePacket>(PacketId.Damage,
            server.HandleDamage);
        receiver.RegisterPacketHandler<HitEffectPacket>(PacketId.HitEffect,
            server.HandleHitEffect);
        receiver.RegisterPacketHandler<DamageEffectPacket>(PacketId.DamageEffect,
            server.HandleDamageEffect);
        receiver.RegisterPacketHandler<ToolPacket>(PacketId.Tool, server.HandleTool);
        receiver.RegisterPacketHandler<ToolSoundPacket>(PacketId.ToolSound,
            server.HandleToolSound);
        receiver.RegisterPacketHandler<VisitorPacket>(PacketId.Visitor,
            server.HandleVisitor);
        receiver.RegisterPacketHandler<EntityDeathPacket>(PacketId.EntityDeath,
            server.HandleDeath);
        receiver.RegisterPacketHandler<EntityHpPacket>(PacketId.EntityHp,
            server.HandleHp);
        receiver.RegisterPacketHandler<SpawnNoticePacket>(PacketId.SpawnNotice,
            server.HandleSpawnNotice);
        receiver.RegisterPacketHandler<CocoonStatePacket>(PacketId.CocoonState,
            server.HandleCocoonState);
        receiver.RegisterPacketHandler<CocoonHitPacket>(PacketId.CocoonHit,
            server.HandleCocoonHit);

        serverApi.ServerManager.PlayerDisconnectEvent += player =>
        {
            // A null player carries no id, so nothing is cleared.
            if (player == null)
                return;
            server.HandlePlayerDisconnect(player.Id);
            // Queued packets for a player who left are dropped.
            outbox.Forget(player.Id);
        };

        // A new hosting session on the same process must not inherit the map
        // the previous one left behind.
        serverApi.ServerManager.ServerShutdownEvent += () =>
        {
            server.Reset();
            outbox.Clear();
        };

        Logger.Info($"Enemy sync server {ClientAddon.AddonVersion} initialized");
    }

    /// <summary>
    /// Adapts the SSMP sender to IServerOutbox so that the pacer sends one packet to one recipient
    /// per call.
    /// </summary>
    private sealed class Outbox : IServerOutbox
    {
        private readonly IServerAddonNetworkSender<PacketId> _sender;
        private readonly Action<string> _warn;

        public Outbox(IServerAddonNetworkSender<PacketId> sender, Action<string> warn)
        {
            _sender = sender;
            _warn = warn;
        }

        public void Send<T>(PacketId id, T packet, ushort recipient) where T : IPacketData, new()
        {
            // Exceptions are caught per packet, so one failed recipient becomes a warning instead
            // of escaping into the caller's flush.
            try
            {
                _sender.SendCollectionData(id, packet, recipient);
            }
            catch (Exception exception)
            {
                _warn($"[EnemySync] Could not send {id} to player {recipient}: {exception.Message}");
            }
        }
    }
}
