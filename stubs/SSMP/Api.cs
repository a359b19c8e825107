/*
 * Stand-in for SSMP's add-on API (SSMP.Api): the client and server add-on bases with their
 * registration, the APIs handed to Initialize, the add-on network senders and receivers, the
 * player managers with their events, and SSMP's vector. Only what the plug-in calls; the host
 * program implements the interfaces and carries the packets.
 */
using System;
using System.Collections.Generic;
using SSMP.Networking.Packet;

namespace SSMP.Math
{
    public sealed class Vector2
    {
        public Vector2(float x, float y) { X = x; Y = y; }
        public float X { get; }
        public float Y { get; }
    }
}

namespace SSMP.Api.Client
{
    public interface IClientApi
    {
        IClientManager ClientManager { get; }
        Networking.INetClient NetClient { get; }
    }

    public interface IClientPlayer
    {
        ushort Id { get; }
        bool IsInLocalScene { get; }
        UnityEngine.GameObject PlayerObject { get; }
        UnityEngine.GameObject PlayerContainer { get; }
    }

    public interface IServerSettings
    {
        bool IsPvpEnabled { get; }
    }

    public interface IClientManager
    {
        IEnumerable<IClientPlayer> Players { get; }
        IServerSettings ServerSettings { get; }
        event Action ConnectEvent;
        event Action DisconnectEvent;
        event Action<IClientPlayer> PlayerLeaveSceneEvent;
        event Action<IClientPlayer> PlayerDisconnectEvent;
    }

    public abstract class ClientAddon
    {
        /// <summary>Add-ons registered before SSMP starts; the host initializes each.</summary>
        public static readonly List<ClientAddon> Registered = new List<ClientAddon>();

        public static void RegisterAddon(ClientAddon addon) => Registered.Add(addon);

        protected abstract string Name { get; }
        protected abstract string Version { get; }
        public abstract bool NeedsNetwork { get; }
        public abstract uint ApiVersion { get; }
        public abstract void Initialize(IClientApi clientApi);
    }
}

namespace SSMP.Api.Client.Networking
{
    public interface INetClient
    {
        bool IsConnected { get; }
        IClientAddonNetworkSender<TPacketId> GetNetworkSender<TPacketId>(ClientAddon addon) where TPacketId : Enum;
        IClientAddonNetworkReceiver<TPacketId> GetNetworkReceiver<TPacketId>(ClientAddon addon, Func<TPacketId, IPacketData> packetInstantiator) where TPacketId : Enum;
    }

    public interface IClientAddonNetworkSender<TPacketId> where TPacketId : Enum
    {
        void SendCollectionData<TPacketData>(TPacketId packetId, TPacketData packetData) where TPacketData : IPacketData, new();
    }

    public interface IClientAddonNetworkReceiver<TPacketId> where TPacketId : Enum
    {
        void RegisterPacketHandler<TPacketData>(TPacketId packetId, Action<TPacketData> handler) where TPacketData : IPacketData;
    }
}

namespace SSMP.Api.Server
{
    public interface IServerApi
    {
        IServerManager ServerManager { get; }
        Networking.INetServer NetServer { get; }
    }

    public interface IServerPlayer
    {
        ushort Id { get; }
        SSMP.Math.Vector2 Position { get; }
    }

    public interface IServerManager
    {
        IServerPlayer GetPlayer(ushort id);
        event Action<IServerPlayer> PlayerDisconnectEvent;
        event Action ServerShutdownEvent;
    }

    /// <summary>An add-on's log, written to the console.</summary>
    public sealed class AddonLogger
    {
        private readonly string _name;
        internal AddonLogger(string name) { _name = name; }
        public void Info(string message) => Console.WriteLine($"[{_name}] {message}");
        public void Warn(string message) => Console.WriteLine($"[{_name}] Warning: {message}");
    }

    public abstract class ServerAddon
    {
        /// <summary>Add-ons registered before SSMP starts; the host initializes each.</summary>
        public static readonly List<ServerAddon> Registered = new List<ServerAddon>();

        public static void RegisterAddon(ServerAddon addon) => Registered.Add(addon);

        protected ServerAddon() { Logger = new AddonLogger(GetType().Name); }

        protected AddonLogger Logger { get; }
        protected abstract string Name { get; }
        protected abstract string Version { get; }
        public abstract bool NeedsNetwork { get; }
        public abstract uint ApiVersion { get; }
        public abstract void Initialize(IServerApi serverApi);
    }
}

namespace SSMP.Api.Server.Networking
{
    public interface INetServer
    {
        bool IsStarted { get; }
        IServerAddonNetworkSender<TPacketId> GetNetworkSender<TPacketId>(ServerAddon addon) where TPacketId : Enum;
        IServerAddonNetworkReceiver<TPacketId> GetNetworkReceiver<TPacketId>(ServerAddon addon, Func<TPacketId, IPacketData> packetInstantiator) where TPacketId : Enum;
    }

    public interface IServerAddonNetworkSender<TPacketId> where TPacketId : Enum
    {
        void SendCollectionData<TPacketData>(TPacketId packetId, TPacketData packetData, ushort playerId) where TPacketData : IPacketData, new();
    }

    public interface IServerAddonNetworkReceiver<TPacketId> where TPacketId : Enum
    {
        void RegisterPacketHandler<TPacketData>(TPacketId packetId, Action<ushort, TPacketData> handler) where TPacketData : IPacketData;
    }
}
