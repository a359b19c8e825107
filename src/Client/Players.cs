/*
 * Answers who is in the room and what state each player is in. The local player comes from the
 * game's HeroController and GameManager, remote players come from SSMP's player list through Api,
 * and remote downed states come from the tracker in Statuses. RemoteInRoom rebuilds one shared
 * list at most once per frame, and GetRemote, OtherStandingCount and FightCandidates all read
 * through it. Until Api is assigned, the room is empty and PvP reads as off.
 */
using System;
using System.Collections.Generic;
using EnemySyncRevamped.Core.Client;
using EnemySyncRevamped.Protocol;
using SSMP.Api.Client;
using UnityEngine;

namespace EnemySyncRevamped.Client
{
    /// <summary>
    /// Reads the local hero and the other players from SSMP. The players in the room are cached
    /// for a frame.
    /// </summary>
    internal static class Players
    {
        private const string ContainerPrefix = "Player Container";
        private static readonly string[] SsmpTools = { "STRAIGHT PIN", "THREEFOLD PIN", "LONGPIN", "TACK" };

        public static IClientApi Api;
        public static ushort LocalId => EnemySync.Client.LocalId;

        /// <summary>The local hero controller, or null when there is no hero.</summary>
        public static HeroController Hero
        {
            get
            {
                HeroController hc = HeroController.instance;
                // Unity's overloaded == counts a destroyed controller as null, so this returns a
                // real null that callers can test with ?. or ??.
                return hc == null ? null : hc;
            }
        }

        public static GameObject HeroObject
        {
            get { HeroController hc = Hero; return hc == null ? null : hc.gameObject; }
        }

        public static bool IsPaused
        {
            get { GameManager gm = GameManager.instance; return gm != null && gm.isPaused; }
        }

        public static bool CanHurtEachOther => Api != null && Api.ClientManager.ServerSettings.IsPvpEnabled;

        public static bool LocalHeroCanFight
        {
            get
            {
                HeroController hc = Hero;
                if (hc == null || hc.cState == null || hc.cState.dead) return false;
                // A cocooned, paused or stalled hero cannot fight, even though the game has not
                // marked it dead.
                if (LocalCocoon.IsDown || IsPaused || GamePace.Stalled) return false;
                return true;
            }
        }

        public static List<IClientPlayer> RemoteInRoom()
        {
            // Every call within a frame returns the same list instance, so callers must not keep
            // it or change it. The list excludes the local player and anyone in another scene.
            if (_roomCacheFrame == Time.frameCount) return RoomCache;

            _roomCacheFrame = Time.frameCount;
            RoomCache.Clear();
            if (Api == null) return RoomCache;

            try
            {
                foreach (IClientPlayer player in Api.ClientManager.Players)
                    if (player != null && player.Id != LocalId && player.IsInLocalScene)
                        RoomCache.Add(player);
            }
            catch { }

            return RoomCache;
        }

        public static IClientPlayer GetRemote(ushort id)
        {
            foreach (IClientPlayer player in RemoteInRoom())
                if (player.Id == id) return player;
            return null;
        }

        public static GameObject GetPlayerObject(ushort id)
        {
            if (id == ushort.MaxValue) return null;
            // ushort.MaxValue always yields null. The local id yields the hero without the active
            // check that remote objects get.
            if (id == LocalId) return HeroObject;

            GameObject obj = GetRemote(id)?.PlayerObject;
            return obj != null && obj.activeInHierarchy ? obj : null;
        }

        /// <summary>Status of an id as this game sees it. The local player is known from the game itself.</summary>
        public static CocoonStatus GetStatus(ushort id)
        {
            if (id == LocalId)
            {
                if (LocalCocoon.IsDown) return CocoonStatus.Cocooned;
                HeroController hc = Hero;
                return hc != null && hc.cState != null && hc.cState.dead ? CocoonStatus.Dead : CocoonStatus.Standing;
            }

            return Statuses.GetStatus(id);
        }

        /// <summary>
        /// Counts remote players only. With two teammates in the room and one of them cocooned,
        /// this returns 1 whatever the local player's state.
        /// </summary>
        public static int OtherStandingCount()
        {
            int count = 0;
            foreach (IClientPlayer player in RemoteInRoom())
                if (GetStatus(player.Id) == CocoonStatus.Standing) count++;
            return count;
        }

        /// <summary>
        /// The standing players' heroes, for the standing-players-gathered checks. The local one
        /// only counts while the game itself has the hero standing.
        /// </summary>
        public static void FightCandidates(List<ushort> output)
        {
            // Clearing first lets the caller reuse one list. A remote player also needs an active
            // player object, so a standing teammate whose object is inactive is left out.
            output.Clear();
            if (LocalHeroCanFight) output.Add(LocalId);
            foreach (IClientPlayer player in RemoteInRoom())
                if (GetStatus(player.Id) == CocoonStatus.Standing)
                {
                    GameObject obj = player.PlayerObject;
                    if (obj != null && obj.activeInHierarchy) output.Add(player.Id);
                }
        }

        /// <summary>Whether the object sits in a player container or one of SSMP's tool objects.</summary>
        public static bool IsRemotePlayerObject(GameObject obj)
        {
            if (obj == null) return false;

            Transform t = obj.transform;
            // Checks the object and at most 15 of its ancestors, 16 names in all. Matches are
            // case-sensitive prefixes, so a container name with a suffix still counts.
            for (int depth = 0; t != null && depth < 16; depth++, t = t.parent)
            {
                string name = t.name;
                if (name.StartsWith(ContainerPrefix, StringComparison.Ordinal)) return true;
                foreach (string tool in SsmpTools)
                    if (name.StartsWith(tool, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static bool IsLocalHeroObject(GameObject obj)
        {
            GameObject hero = HeroObject;
            return obj != null && hero != null && (obj == hero || obj.transform.IsChildOf(hero.transform));
        }

        public static void ResetStatuses()
        {
            // Also drops the room cache and marks its frame stale, so the next RemoteInRoom call
            // rebuilds the list from SSMP.
            Statuses.ClearStates();
            RoomCache.Clear();
            _roomCacheFrame = -1;
        }

        public static void ForgetStatusSequences()
        {
            // Unlike ResetStatuses, this keeps the room cache but also clears the tracker's
            // sequences.
            Statuses.ClearStates();
            Statuses.ForgetSequences();
        }

        public static readonly CocoonStatusTracker Statuses = new CocoonStatusTracker();

        private static readonly List<IClientPlayer> RoomCache = new List<IClientPlayer>();
        private static int _roomCacheFrame = -1;
    }
}
