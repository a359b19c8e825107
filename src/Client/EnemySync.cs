/*
 * Holds one host and client pair for the whole process and passes connection, welcome,
 * scene-change and update events to it. Connecting resets player statuses before the client
 * starts. Disconnecting and changing rooms each clear cocoons and reset runtime spawn and FSM
 * state tracking. A room change also unregisters runtime-spawned enemies before the client is told
 * the new room.
 */
using System;
using EnemySyncRevamped.Core.Client;
using EnemySyncRevamped.Protocol;
using UnityEngine.SceneManagement;

namespace EnemySyncRevamped.Client;

/// <summary>
/// Wires Unity, BepInEx and SSMP into the portable <see cref="EnemySyncClient"/>.
/// </summary>
internal static class EnemySync
{
    public static readonly UnityClientHost Host = new();
    public static readonly EnemySyncClient Client = new(Host);

    public static bool Active => Client.Active;
    public static SyncSettings Settings => Client.Settings;

    public static void Init()
    {
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    public static void OnConnected()
    {
        Players.ResetStatuses();
        Client.OnConnected(ServerAddon.IsHostingLocally);
        Log.Info("Connected; waiting for the enemy sync server");
    }

    public static void OnWelcome(WelcomePacket packet)
    {
        Client.OnWelcome(packet, SceneManager.GetActiveScene().name);
        RoomLuck.PickGroups();
    }

    public static void OnDisconnected()
    {
        Client.OnDisconnected();
        LocalCocoon.ForceReset("disconnected", true);
        RemoteCocoons.ClearAll();
        Players.ForgetStatusSequences();
        BossTargeting.Reset();
        RuntimeSpawns.Reset();
        FsmStateEnd.Reset();
        Log.Info("Disconnected; enemies run locally again");
    }

    private static void OnActiveSceneChanged(Scene from, Scene to)
    {
        // A step that throws skips the steps after it and is logged once, so the error does not
        // leave the scene event.
        try
        {
            RemoteCocoons.ClearAll();
            LocalCocoon.ForceReset("room changed", false);
            RuntimeSpawns.Reset();
            FsmStateEnd.Reset();
            Client.Spawns.Reset();
            EnemyRegistry.UnregisterAllRuntime();
            Client.OnRoomChanged(to.name);
        }
        catch (Exception e)
        {
            Log.ErrorOnce("scene-change", e);
        }
    }

    public static void Update()
    {
        Client.Update();
    }
}

/// <summary>
/// Lets the client save, restore and seed Unity's global random state. In an unchecked context the
/// seed cast keeps the bits, so 4294967295 becomes -1.
/// </summary>
internal sealed class UnityGameRandom : IGameRandom
{
    public object Capture() => UnityEngine.Random.state;
    public void Restore(object state) => UnityEngine.Random.state = (UnityEngine.Random.State)state;
    public void Seed(uint seed) => UnityEngine.Random.InitState((int)seed);
}
