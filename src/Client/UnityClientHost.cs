/*
 * Adapts Unity, the game and the SSMP networking layer to the core client's host interface, so the
 * core sync logic reads the clock, connection state and hero or player positions, and sends
 * packets, through one object. The position lookups write zeros before checking for a missing
 * object, so a false result still leaves defined outputs. The owner-frame and stop-owning
 * callbacks reach boss targeting only when the enemy core's Tag holds a SyncedEnemy.
 */
using BepInEx;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using SSMP.Api.Client.Networking;

namespace EnemySyncRevamped.Client
{
    internal sealed class UnityClientHost : Core.Client.IClientHost
    {
        /// <summary>
        /// Unscaled time keeps advancing while the game's time scale is slowed or stuck near zero,
        /// so timing in the core does not freeze along with the game.
        /// </summary>
        public double Now => Time.unscaledTimeAsDouble;
        public bool IsConnected => Net.IsConnected;
        public int RemotePlayersInRoom => Players.RemoteInRoom().Count;
        public bool HeroCanFight => Players.LocalHeroCanFight;

        public bool TryGetHeroPosition(out float x, out float y)
        {
            GameObject hero = Players.HeroObject;
            x = y = 0;
            if (hero == null) return false;
            Vector3 position = hero.transform.position;
            x = position.x;
            y = position.y;
            return true;
        }

        public bool TryGetPlayerPosition(ushort player, out float x, out float y)
        {
            GameObject target = Players.GetPlayerObject(player);
            x = y = 0;
            if (target == null) return false;
            Vector3 position = target.transform.position;
            x = position.x;
            y = position.y;
            return true;
        }

        public EnemySyncRevamped.Protocol.CocoonStatus GetPlayerStatus(ushort player) => Players.GetStatus(player);

        public void Send<T>(EnemySyncRevamped.Protocol.PacketId id, T packet) where T : SSMP.Networking.Packet.IPacketData, new()
        {
            Net.Send(id, packet);
        }

        public Core.Client.ISpawnedEnemy CreateSpawn(uint prefabHash, float x, float y) => RuntimeSpawns.CreateForNetwork(prefabHash, x, y);
        public Core.Client.IToolCopy CreateToolCopy(ushort player, uint prefab, bool poisoned) => ToolCopy.Create(player, prefab, poisoned);
        public void PlayToolSound(EnemySyncRevamped.Protocol.ToolSoundPacket sound) => ToolSounds.Play(sound);

        /// <summary>
        /// Runs only for roots whose Tag is a SyncedEnemy. OnStopOwning pairs with it and hands the
        /// enemy to BossTargeting.Restore.
        /// </summary>
        public void OnOwnerFrame(Core.Client.EnemyCore root)
        {
            if (root.Tag is SyncedEnemy enemy) BossTargeting.UpdateOwner(enemy);
        }

        public void OnStopOwning(Core.Client.EnemyCore root)
        {
            if (root.Tag is SyncedEnemy enemy) BossTargeting.Restore(enemy);
        }

        public Core.Client.IVisitor Visitor { get; } = new SkullTyrant();
        public Core.Client.IGameRandom GameRandom { get; } = new UnityGameRandom();

        public void Log(string message) => Client.Log.Info(message);
        public void Verbose(string message) => Client.Log.Verbose(message);
    }
}
