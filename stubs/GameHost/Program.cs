/*
 * Stand-in for the game on Unity, BepInEx's loader and SSMP: loads the plug-in as BepInEx does,
 * starts an SSMP server or client over loopback TCP (127.0.0.1 only), carries the add-on packets
 * as bytes, runs a frame loop of about 60 frames a second and turns typed commands into the
 * player's play on the stand-in game classes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EnemySyncRevamped;
using EnemySyncRevamped.Client;
using HutongGames.PlayMaker;
using SSMP.Api.Client;
using SSMP.Api.Client.Networking;
using SSMP.Api.Server;
using SSMP.Api.Server.Networking;
using SSMP.Networking.Packet;
using SSMP.Networking.Packet.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Runs one process as either a server or a client. Main parses the mode, loads the plug-in through
/// a chainloader object and builds the network side. It then loops, running the console commands
/// and network receipts that background threads queue on MainThread, before a frame step drives
/// every live behaviour. Link frames packets over TCP. Server tracks players, relays their scene
/// and position updates and hands add-on packets to the registered handlers. Client mirrors remote
/// players as named objects and hands add-on packets to its handlers, while Player turns typed
/// commands into play on the local hero.
/// </summary>
internal static class Program
{
    /// <summary>The port used when none is given.</summary>
    private const int DefaultPort = 26950;
    internal static readonly ConcurrentQueue<Action> MainThread = new ConcurrentQueue<Action>();
    private static bool _quit;

    private static int Main(string[] args)
    {
        bool server = args.Length >= 1 && args[0] == "server";
        bool client = args.Length >= 2 && args[0] == "client";
        int port = DefaultPort;
        if ((!server && !client) || (args.Length > (server ? 1 : 2) && !int.TryParse(args[server ? 1 : 2], out port)))
        {
            Console.WriteLine("usage: server [port] | client NAME [port]");
            return 1;
        }

        // Config files come from the program's own folder, while BepInEx reads them from its
        // config folder.
        BepInEx.BaseUnityPlugin.ConfigFolder = AppContext.BaseDirectory;
        SceneManager.Load("Menu");
        new GameObject("BepInEx Chainloader").AddComponent<EnemySyncRevampedPlugin>();

        Player player = null;
        Server host = null;
        if (server)
        {
            host = new Server(port);
            foreach (SSMP.Api.Server.ServerAddon addon in SSMP.Api.Server.ServerAddon.Registered) addon.Initialize(host);
            Console.WriteLine($"Server listening on 127.0.0.1:{port}");
        }
        else
        {
            player = new Player(args[1]);
            var net = new Client();
            foreach (SSMP.Api.Client.ClientAddon addon in SSMP.Api.Client.ClientAddon.Registered) addon.Initialize(net);
            net.Connect(port, args[1]);
        }

        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) { string command = line; MainThread.Enqueue(() => Command(player, command)); }
            MainThread.Enqueue(() => _quit = true);
        }) { IsBackground = true }.Start();

        const float frame = 1f / 60f;
        while (!_quit)
        {
            while (MainThread.TryDequeue(out Action action)) Run(action);
            // Game time moves a fixed 1/60 s per loop, however long the loop really took, while
            // Unity's delta time follows the real frame length.
            Time.Tick(frame);
            Frame();
            Thread.Sleep((int)(frame * 1000));
        }
        host?.Shutdown();
        return 0;
    }

    private static void Run(Action action)
    {
        try { action(); }
        catch (Exception error) { Console.WriteLine("Error: " + error.Message); }
    }

    /// <summary>Start once, then Update, LateUpdate and a coroutine step on every active, enabled behaviour.</summary>
    private static void Frame()
    {
        MonoBehaviour[] behaviours = UnityEngine.Object.All.OfType<MonoBehaviour>().ToArray();
        bool Live(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;
        foreach (MonoBehaviour b in behaviours.Where(Live))
            if (!b.Started) { b.Started = true; Run(() => b.Call("Start")); }
        foreach (MonoBehaviour b in behaviours.Where(Live)) Run(() => b.Call("Update"));
        foreach (MonoBehaviour b in behaviours.Where(Live)) Run(() => b.Call("LateUpdate"));
        // Routines step after LateUpdate and simply wait while their behaviour is disabled or
        // inactive. Unity resumes yield-null routines after Update and before LateUpdate, keeps
        // running them on a disabled behaviour and stops them all when the object is deactivated.
        foreach (MonoBehaviour b in behaviours.Where(Live))
            foreach (System.Collections.IEnumerator routine in b.Routines.ToArray())
                Run(() => { if (!routine.MoveNext()) b.Routines.Remove(routine); });
    }

    private static void Command(Player player, string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (words[0] == "quit") { _quit = true; return; }
        if (player == null || !player.Play(words))
            Console.WriteLine(player == null ? "commands: quit" :
                "commands: scene NAME | enemy NAME [hp] | event NAME EVENT | push NAME X Y | hit NAME [damage] | move X Y | hurt [damage] | strike [damage] | hold [off] | tool | status | quit");
    }
}

/// <summary>The local game: the hero, the game manager and the player's commands.</summary>
internal sealed class Player
{
    private readonly HeroController _hero;
    private readonly DamageEnemies _nail;
    private readonly GameObject _pin;
    private readonly InputHandler _input;

    public Player(string name)
    {
        var managers = new GameObject("_GameManager");
        UnityEngine.Object.DontDestroyOnLoad(managers);
        managers.AddComponent<GameManager>();
        _input = managers.AddComponent<InputHandler>();

        var hero = new GameObject("Hero_Hornet");
        UnityEngine.Object.DontDestroyOnLoad(hero);
        hero.AddComponent<Rigidbody2D>();
        _hero = hero.AddComponent<HeroController>();
        Client.NameTag(hero, name);
        var attack = new GameObject("Attacks");
        attack.transform.SetParent(hero.transform);
        _nail = attack.AddComponent<DamageEnemies>();

        _pin = new GameObject("Tool Straight Pin");
        _pin.SceneName = null; // a prefab asset belongs to no scene
        _pin.SetActive(false);
        _pin.AddComponent<SpriteRenderer>();
        ToolItemManager.Tools.Add(new ToolItem { name = "Straight Pin", Usage = new ToolItem.UsageOptions { ThrowPrefab = _pin } });
    }

    public bool Play(string[] words)
    {
        string name = words.Length > 1 ? words[1] : null;
        int number = words.Length > 2 && int.TryParse(words[2], out int n) ? n : -1;
        switch (words[0])
        {
            case "scene" when name != null:
                SceneManager.Load(name);
                GameManager.instance.sceneName = name;
                GameManager.instance.SetupSceneRefs(true);
                Client.Instance.Send(Client.Scene, w => w.Write(name));
                return true;
            case "enemy" when name != null:
                var enemy = new GameObject(name);
                enemy.SetActive(false);
                enemy.transform.position = _hero.transform.position + new Vector3(2, 0);
                enemy.AddComponent<HealthManager>().hp = number > 0 ? number : 10;
                enemy.AddComponent<Recoil>();
                PlayMakerFSM fsm = enemy.AddComponent<PlayMakerFSM>();
                fsm.FsmName = "Control";
                fsm.Fsm.AddState("Idle").AddTransition("WALK", "Walk");
                fsm.Fsm.AddState("Walk").AddTransition("IDLE", "Idle");
                enemy.SetActive(true);
                return true;
            case "event" when words.Length == 3:
                PlayMakerFSM ai = Find(name)?.GetComponent<PlayMakerFSM>();
                if (ai == null) Console.WriteLine($"no enemy {name} here");
                else ai.SendEvent(words[2]);
                return true;
            case "push" when words.Length == 4 && float.TryParse(words[2], out float px) && float.TryParse(words[3], out float py):
                GameObject pushed = Find(name);
                if (pushed == null) Console.WriteLine($"no enemy {name} here");
                else pushed.transform.position = new Vector3(px, py);
                return true;
            case "hit" when name != null:
                _nail.damageDealt = number > 0 ? number : 1;
                _nail.DoDamage(Find(name), true);
                return true;
            case "strike":
                IHitResponder cocoon = UnityEngine.Object.All.OfType<MonoBehaviour>().OfType<IHitResponder>()
                    .FirstOrDefault(r => r.GetType().Name.Contains("Cocoon"));
                if (cocoon == null) { Console.WriteLine("no downed teammate here"); return true; }
                _nail.damageDealt = int.TryParse(name, out int strength) ? strength : 1;
                _nail.DoDamage(((Component)cocoon).gameObject, true);
                return true;
            case "move" when words.Length == 3 && float.TryParse(words[1], out float x) && float.TryParse(words[2], out float y):
                _hero.transform.position = new Vector3(x, y);
                Client.Instance.Send(Client.Position, w => { w.Write(x); w.Write(y); });
                return true;
            case "hurt":
                int damage = int.TryParse(name, out int d) && d > 0 ? d : 1;
                _hero.TakeDamage(Find("hazard") ?? _hero.gameObject, GlobalEnums.CollisionSide.other, damage,
                    GlobalEnums.HazardType.NONE, GlobalEnums.DamagePropertyFlags.None);
                return true;
            case "hold":
                _input.inputActions.QuickMap.IsPressed = name != "off";
                return true;
            case "tool":
                ObjectPool.Spawn(_pin, null, _hero.transform.position, Quaternion.identity, false).SetActive(true);
                return true;
            case "status":
                Status();
                return true;
            default:
                return false;
        }
    }

    private static GameObject Find(string name) =>
        UnityEngine.Object.All.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

    private void Status()
    {
        Console.WriteLine($"scene {SceneManager.GetActiveScene().name}, hero hp {_hero.playerData.health}"
            + $" at {_hero.transform.position.x},{_hero.transform.position.y}{(_hero.cState.dead ? ", dead" : "")}, player id {Players.LocalId}");
        foreach (HealthManager hm in UnityEngine.Object.All.OfType<HealthManager>())
        {
            SyncedEnemy synced = EnemyRegistry.Get(hm);
            Console.WriteLine($"  enemy {hm.name}: hp {hm.hp}{(hm.GetIsDead() ? " dead" : "")}, "
                + $"{(synced == null ? "not synced" : synced.Core.EffectiveRole.ToString().ToLowerInvariant())}, "
                + $"state {hm.GetComponent<PlayMakerFSM>()?.ActiveStateName} at {hm.transform.position.x},{hm.transform.position.y}");
        }
        foreach (TMPro.TextMeshPro tag in UnityEngine.Object.All.OfType<TMPro.TextMeshPro>())
            Console.WriteLine($"  player {tag.text}: nametag {(tag.color == Color.red ? "red" : "white")}");
        Console.WriteLine($"  cocooned teammates {RemoteCocoons.Count}");
        foreach (GameObject copy in UnityEngine.Object.All.OfType<GameObject>().Where(g => g.name.Contains("Straight Pin") && g != _pin && g.activeInHierarchy))
            Console.WriteLine($"  tool {copy.name} at {copy.transform.position.x},{copy.transform.position.y}");
    }
}

/// <summary>One TCP link: frames of a length, a kind byte and a body.</summary>
internal sealed class Link
{
    private readonly NetworkStream _stream;
    private readonly object _lock = new object();

    public Link(TcpClient tcp, Action<byte, Packet> received, Action closed)
    {
        _stream = tcp.GetStream();
        new Thread(() =>
        {
            var reader = new BinaryReader(_stream);
            try
            {
                while (true)
                {
                    byte[] frame = reader.ReadBytes(reader.ReadInt32());
                    Program.MainThread.Enqueue(() => received(frame[0], new Packet(frame.Skip(1).ToArray())));
                }
            }
            catch (Exception) { Program.MainThread.Enqueue(closed); }
        }) { IsBackground = true }.Start();
    }

    public void Send(byte kind, Action<Packet> write)
    {
        var packet = new Packet();
        packet.Write(kind);
        write(packet);
        byte[] body = packet.ToArray();
        lock (_lock)
        {
            try { _stream.Write(BitConverter.GetBytes(body.Length)); _stream.Write(body); }
            catch (IOException) { }
        }
    }

    /// <summary>An add-on packet travels as a collection of one.</summary>
    public static void WriteData<T>(Packet packet, Enum id, T data) where T : IPacketData, new()
    {
        var collection = new PacketDataCollection<T>();
        collection.DataInstances.Add(data);
        packet.Write(Convert.ToUInt16(id));
        collection.WriteData(packet);
    }

    /// <summary>Reads an add-on packet back and hands each instance to the handler for its id.</summary>
    public static void Dispatch(Packet packet, Func<ushort, IPacketData> instantiate, Func<ushort, Action<IPacketData>> handlerFor)
    {
        ushort id = packet.ReadUShort();
        IPacketData data = instantiate(id);
        Action<IPacketData> handler = handlerFor(id);
        if (data == null || handler == null) return;
        data.ReadData(packet);
        var instances = data.GetType().GetProperty("DataInstances")?.GetValue(data) as IEnumerable<IPacketData>;
        foreach (IPacketData instance in instances?.ToArray() ?? new[] { data }) handler(instance);
    }
}

/// <summary>SSMP's server: tracks players, their scenes and positions, and relays add-on packets.</summary>
internal sealed class Server : IServerApi, IServerManager, INetServer
{
    private sealed class Remote : IServerPlayer
    {
        public ushort Id { get; set; }
        public string Name, Scene = "";
        public Link Link;
        public SSMP.Math.Vector2 Position { get; set; } = new SSMP.Math.Vector2(0, 0);
    }

    private sealed class Addon<TPacketId> : IServerAddonNetworkSender<TPacketId>, IServerAddonNetworkReceiver<TPacketId> where TPacketId : Enum
    {
        public Server Server;

        public void SendCollectionData<TPacketData>(TPacketId packetId, TPacketData packetData, ushort playerId) where TPacketData : IPacketData, new()
        {
            if (Server._players.TryGetValue(playerId, out Remote to)) to.Link.Send(Client.AddonData, p => Link.WriteData(p, packetId, packetData));
        }

        public void RegisterPacketHandler<TPacketData>(TPacketId packetId, Action<ushort, TPacketData> handler) where TPacketData : IPacketData =>
            Server._handlers[Convert.ToUInt16(packetId)] = (from, data) => handler(from, (TPacketData)data);
    }

    private readonly Dictionary<ushort, Remote> _players = new Dictionary<ushort, Remote>();
    private readonly Dictionary<ushort, Action<ushort, IPacketData>> _handlers = new Dictionary<ushort, Action<ushort, IPacketData>>();
    private Func<ushort, IPacketData> _instantiate = _ => null;
    private ushort _nextId;

    public Server(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        IsStarted = true;
        new Thread(() =>
        {
            while (true)
            {
                TcpClient tcp = listener.AcceptTcpClient();
                Program.MainThread.Enqueue(() => Accept(tcp));
            }
        }) { IsBackground = true }.Start();
    }

    public IServerManager ServerManager => this;
    public INetServer NetServer => this;
    public bool IsStarted { get; }
    public event Action<IServerPlayer> PlayerDisconnectEvent;
    public event Action ServerShutdownEvent;
    public void Shutdown() => ServerShutdownEvent?.Invoke();
    public IServerPlayer GetPlayer(ushort id) => _players.TryGetValue(id, out Remote player) ? player : null;

    public IServerAddonNetworkSender<TPacketId> GetNetworkSender<TPacketId>(SSMP.Api.Server.ServerAddon addon) where TPacketId : Enum =>
        new Addon<TPacketId> { Server = this };

    public IServerAddonNetworkReceiver<TPacketId> GetNetworkReceiver<TPacketId>(SSMP.Api.Server.ServerAddon addon,
        Func<TPacketId, IPacketData> packetInstantiator) where TPacketId : Enum
    {
        _instantiate = id => packetInstantiator((TPacketId)Enum.ToObject(typeof(TPacketId), id));
        return new Addon<TPacketId> { Server = this };
    }

    private void Accept(TcpClient tcp)
    {
        var player = new Remote { Id = _nextId++ };
        player.Link = new Link(tcp, (kind, packet) => Received(player, kind, packet), () => Gone(player));
    }

    private void Received(Remote player, byte kind, Packet packet)
    {
        switch (kind)
        {
            case Client.Hello:
                player.Name = packet.ReadString();
                player.Link.Send(Client.Hello, p => p.Write(player.Id));
                foreach (Remote other in _players.Values) player.Link.Send(Client.Scene, p => Describe(p, other));
                _players[player.Id] = player;
                Console.WriteLine($"{player.Name} joined as player {player.Id}");
                break;
            case Client.Scene:
                player.Scene = packet.ReadString();
                Broadcast(player, Client.Scene, p => Describe(p, player));
                break;
            case Client.Position:
                player.Position = new SSMP.Math.Vector2(packet.ReadFloat(), packet.ReadFloat());
                Broadcast(player, Client.Position, p => { p.Write(player.Id); p.Write(player.Position.X); p.Write(player.Position.Y); });
                break;
            case Client.AddonData:
                Link.Dispatch(packet, _instantiate, id => _handlers.TryGetValue(id, out var handler) ? d => handler(player.Id, d) : null);
                break;
        }
    }

    private static void Describe(Packet p, Remote player) { p.Write(player.Id); p.Write(player.Name ?? ""); p.Write(player.Scene); }

    private void Broadcast(Remote from, byte kind, Action<Packet> write)
    {
        foreach (Remote other in _players.Values) if (other != from) other.Link.Send(kind, write);
    }

    private void Gone(Remote player)
    {
        if (!_players.Remove(player.Id)) return;
        Console.WriteLine($"{player.Name} left");
        PlayerDisconnectEvent?.Invoke(player);
        Broadcast(player, Client.Gone, p => p.Write(player.Id));
    }
}

/// <summary>SSMP's client: the connection, the other players and the add-on packets.</summary>
internal sealed class Client : IClientApi, IClientManager, INetClient, IServerSettings
{
    public const byte Hello = 1, Scene = 2, Position = 3, AddonData = 4, Gone = 5;
    public static Client Instance;

    private sealed class Remote : IClientPlayer
    {
        public ushort Id { get; set; }
        public string Name, Scene;
        public bool IsInLocalScene => Scene == SceneManager.GetActiveScene().name;
        public GameObject PlayerObject { get; set; }
        public GameObject PlayerContainer { get; set; }
    }

    private sealed class Addon<TPacketId> : IClientAddonNetworkSender<TPacketId>, IClientAddonNetworkReceiver<TPacketId> where TPacketId : Enum
    {
        public Client Client;

        public void SendCollectionData<TPacketData>(TPacketId packetId, TPacketData packetData) where TPacketData : IPacketData, new() =>
            Client.Send(AddonData, p => Link.WriteData(p, packetId, packetData));

        public void RegisterPacketHandler<TPacketData>(TPacketId packetId, Action<TPacketData> handler) where TPacketData : IPacketData =>
            Client._handlers[Convert.ToUInt16(packetId)] = data => handler((TPacketData)data);
    }

    private readonly Dictionary<ushort, Remote> _players = new Dictionary<ushort, Remote>();
    private readonly Dictionary<ushort, Action<IPacketData>> _handlers = new Dictionary<ushort, Action<IPacketData>>();
    private Func<ushort, IPacketData> _instantiate = _ => null;
    private Link _link;

    public Client() { Instance = this; }

    public IClientManager ClientManager => this;
    public INetClient NetClient => this;
    public IEnumerable<IClientPlayer> Players => _players.Values;
    public IServerSettings ServerSettings => this;
    /// <summary>
    /// Always false here, while SSMP takes this from the server's settings.
    /// </summary>
    public bool IsPvpEnabled => false;
    public bool IsConnected { get; private set; }
    public event Action ConnectEvent;
    public event Action DisconnectEvent;
    public event Action<IClientPlayer> PlayerLeaveSceneEvent;
    public event Action<IClientPlayer> PlayerDisconnectEvent;

    public IClientAddonNetworkSender<TPacketId> GetNetworkSender<TPacketId>(SSMP.Api.Client.ClientAddon addon) where TPacketId : Enum =>
        new Addon<TPacketId> { Client = this };

    public IClientAddonNetworkReceiver<TPacketId> GetNetworkReceiver<TPacketId>(SSMP.Api.Client.ClientAddon addon,
        Func<TPacketId, IPacketData> packetInstantiator) where TPacketId : Enum
    {
        _instantiate = id => packetInstantiator((TPacketId)Enum.ToObject(typeof(TPacketId), id));
        return new Addon<TPacketId> { Client = this };
    }

    public void Connect(int port, string name)
    {
        var tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, port);
        _link = new Link(tcp, Received, () =>
        {
            IsConnected = false;
            DisconnectEvent?.Invoke();
            Console.WriteLine("Disconnected");
        });
        _link.Send(Hello, p => p.Write(name));
    }

    public void Send(byte kind, Action<Packet> write) => _link?.Send(kind, write);

    /// <summary>SSMP's name tag above a player: a "Username" child with the player's name.</summary>
    public static void NameTag(GameObject player, string name)
    {
        Transform tag = player.transform.Find("Username");
        if (tag == null)
        {
            tag = new GameObject("Username").transform;
            tag.SetParent(player.transform);
            tag.gameObject.AddComponent<TMPro.TextMeshPro>();
        }
        tag.GetComponent<TMPro.TextMeshPro>().text = name;
    }

    private void Received(byte kind, Packet packet)
    {
        switch (kind)
        {
            case Hello:
                IsConnected = true;
                Console.WriteLine($"Connected as player {packet.ReadUShort()}");
                ConnectEvent?.Invoke();
                Send(Scene, p => p.Write(SceneManager.GetActiveScene().name));
                break;
            case Scene:
                ushort id = packet.ReadUShort();
                if (!_players.TryGetValue(id, out Remote player))
                {
                    player = _players[id] = new Remote { Id = id, PlayerObject = new GameObject("Player " + id) };
                    player.PlayerContainer = player.PlayerObject;
                    UnityEngine.Object.DontDestroyOnLoad(player.PlayerObject);
                }
                bool was = player.IsInLocalScene;
                player.Name = packet.ReadString();
                NameTag(player.PlayerObject, player.Name);
                player.Scene = packet.ReadString();
                if (was && !player.IsInLocalScene) PlayerLeaveSceneEvent?.Invoke(player);
                break;
            case Position:
                if (_players.TryGetValue(packet.ReadUShort(), out Remote moved))
                    moved.PlayerObject.transform.position = new Vector3(packet.ReadFloat(), packet.ReadFloat());
                break;
            case AddonData:
                Link.Dispatch(packet, _instantiate, _handlers.GetValueOrDefault);
                break;
            case Gone:
                if (_players.Remove(packet.ReadUShort(), out Remote gone))
                {
                    if (gone.IsInLocalScene) PlayerLeaveSceneEvent?.Invoke(gone);
                    PlayerDisconnectEvent?.Invoke(gone);
                    UnityEngine.Object.Destroy(gone.PlayerObject);
                }
                break;
        }
    }
}
