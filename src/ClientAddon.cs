/*
 * Sets up the client side of enemy sync once per process. It stores the client API, gives Net a
 * sender and a connection check, and registers one handler per incoming packet id. Entity, tool
 * and visitor packets go to the EnemySync client core, cocoon packets go to the cocoon handlers,
 * and the welcome packet goes to EnemySync. It then hooks the connect, disconnect and player-leave
 * events, initializes the registry and sync state, creates a runner object that survives scene
 * loads, and registers the scenes that are already open.
 */
using EnemySyncRevamped.Client;
using EnemySyncRevamped.Protocol;
using SSMP.Api.Client;
using SSMP.Api.Client.Networking;
using SSMP.Networking.Packet;
using UnityEngine;

namespace EnemySyncRevamped;

public class ClientAddon : SSMP.Api.Client.ClientAddon
{
    public const string AddonName = "EnemySyncRevamped";
    public const string AddonVersion = "1.0.3";

    /// <summary>
    /// Static, so a repeated Initialize call or a second ClientAddon instance returns early instead
    /// of registering every handler and event twice.
    /// </summary>
    private static bool _initialized;

    protected override string Name => AddonName;
    protected override string Version => AddonVersion;

    public override bool NeedsNetwork => true;
    public override uint ApiVersion => 1;

    public override void Initialize(IClientApi clientApi)
    {
        if (_initialized)
            return;
        _initialized = true;

        Players.Api = clientApi;

        IClientAddonNetworkSender<PacketId> sender = clientApi.NetClient.GetNetworkSender<PacketId>(this);
        // The connection check is passed as a lambda, so it is read on each call rather than fixed
        // at initialization.
        Net.Init(sender, () => clientApi.NetClient.IsConnected);

        IClientAddonNetworkReceiver<PacketId> receiver = clientApi.NetClient
            .GetNetworkReceiver<PacketId>(this, PacketFactory.CreateCollection);

        receiver.RegisterPacketHandler<WelcomePacket>(PacketId.Welcome, EnemySync.OnWelcome);

        // The handlers below are method groups bound to this core instance, so this instance
        // receives all later packets even if EnemySync.Client is reassigned.
        Core.Client.EnemySyncClient core = EnemySync.Client;
        receiver.RegisterPacketHandler<EntityOwnerPacket>(PacketId.EntityOwner,
            core.OnOwner);
        receiver.RegisterPacketHandler<EntityStatePacket>(PacketId.EntityState,
            core.OnState);
        receiver.RegisterPacketHandler<FsmStatePacket>(PacketId.FsmState,
            core.OnFsmState);
        receiver.RegisterPacketHandler<DamagePacket>(PacketId.Damage,
            core.OnDamage);
        receiver.RegisterPacketHandler<HitEffectPacket>(PacketId.HitEffect,
            core.OnHitEffect);

        receiver.RegisterPacketHandler<DamageEffectPacket>(PacketId.DamageEffect,
            core.OnDamageEffect);

        receiver.RegisterPacketHandler<ToolPacket>(PacketId.Tool, core.Tools.OnTool);
        receiver.RegisterPacketHandler<ToolSoundPacket>(PacketId.ToolSound,
            core.Tools.OnSound);

        receiver.RegisterPacketHandler<VisitorPacket>(PacketId.Visitor,
            core.Visitor.OnTeammates);

        receiver.RegisterPacketHandler<EntityDeathPacket>(PacketId.EntityDeath,
            core.OnDeath);
        receiver.RegisterPacketHandler<EntityHpPacket>(PacketId.EntityHp,
            core.OnHp);

        receiver.RegisterPacketHandler<SpawnNoticePacket>(PacketId.SpawnNotice,
            core.OnSpawnNotice);

        receiver.RegisterPacketHandler<CocoonStatePacket>(PacketId.CocoonState,
            RemoteCocoons.OnState);
        receiver.RegisterPacketHandler<CocoonHitPacket>(PacketId.CocoonHit,
            LocalCocoon.OnStrike);

        IClientManager manager = clientApi.ClientManager;
        manager.ConnectEvent += EnemySync.OnConnected;
        manager.DisconnectEvent += EnemySync.OnDisconnected;
        // Leaving the scene and disconnecting both go through OnPlayerGone, so that player's
        // cocoon and tool state is cleared either way.
        manager.PlayerLeaveSceneEvent += OnPlayerGone;
        manager.PlayerDisconnectEvent += OnPlayerGone;

        EnemyRegistry.Init();
        EnemySync.Init();
        GameObject runnerObject = new("EnemySync Runner");
        // Keeping the runner across scene loads means a single SyncRunner exists for the whole
        // session, created here and never destroyed by level changes.
        Object.DontDestroyOnLoad(runnerObject);
        runnerObject.AddComponent<SyncRunner>();

        // Scenes that were already loaded before initialization are registered here.
        for (int n = 0; n < UnityEngine.SceneManagement.SceneManager.sceneCount; n++)
        {
            EnemyRegistry.RegisterScene(
                UnityEngine.SceneManagement.SceneManager.GetSceneAt(n));
        }

        Log.Info($"Client addon {AddonVersion} initialized");
    }

    private static void OnPlayerGone(IClientPlayer player)
    {
        // A null player is ignored because there is no id to clean up.
        if (player == null)
            return;

        RemoteCocoons.OnPlayerGone(player.Id);
        EnemySync.Client.Tools.OnPlayerGone(player.Id);
    }
}
