/*
 * Gives the boss turn logic a count of nearby fighting players and colours red the name tag of the
 * player a large enemy is chasing. UpdateOwner runs for one synced enemy and passes that count,
 * along with whether the local hero is ready, to the client. UpdateNametags scans the client's
 * roots at most every 0.25 s and moves the red tag between players, restoring the previous colour.
 */
using EnemySyncRevamped.Core.Client;
using UnityEngine;

namespace EnemySyncRevamped.Client {
    internal static class BossTargeting {
        private static readonly System.Collections.Generic.List<ushort> Candidates = new System.Collections.Generic.List<ushort>();
        /// <summary>
        /// In this class ushort.MaxValue means no player.
        /// </summary>
        private static ushort _taggedPlayer = ushort.MaxValue;
        private static TMPro.TextMeshPro _taggedText;
        private static Color _taggedOriginalColor;
        private static float _nextTagUpdate;
        private const float TakeOverDistance = 28f;
        public static void UpdateOwner(SyncedEnemy root) {
            EnemyCore core = root.Core;
            if (core == null) return;
            int takeOver = 0;
            // Players are counted only for large, active enemies with the setting on; otherwise
            // the count stays 0 but the client is still updated.
            if (core.IsLarge && EnemySync.Settings.BossTargetRotation && root.gameObject.activeInHierarchy) {
                Players.FightCandidates(Candidates);
                Vector3 bossPosition = root.transform.position;
                foreach (ushort playerId in Candidates) {
                    // Counts other candidates within 28 units on the X/Y plane; the local player
                    // is skipped.
                    if (playerId == Players.LocalId) continue;
                    GameObject player = Players.GetPlayerObject(playerId);
                    if (player == null || Vector2.Distance(player.transform.position, bossPosition) >= TakeOverDistance) continue;
                    takeOver++;
                }
            }
            EnemySync.Client.UpdateBossTurn(core, takeOver, HeroFree());
        }
        private static bool HeroFree() {
            HeroController hero = Players.Hero;
            // The hero is free only if it accepts input, has not given up control and can fight.
            return hero != null && hero.acceptingInput && !hero.controlReqlinquished && Players.LocalHeroCanFight;
        }

        /// <summary>
        /// Clears the enemy's target and turn end, so no player is being chased.
        /// </summary>
        public static void Restore(SyncedEnemy root) {
            if (root.Core == null) return;
            root.Core.TargetId = ushort.MaxValue;
            root.Core.TurnEndsAt = 0;
        }

        public static void UpdateNametags() {
            if (!EnemySync.Active) return;
            float now = Time.unscaledTime;
            if (now < _nextTagUpdate) return;
            _nextTagUpdate = now + 0.25f;
            ushort playerId = ushort.MaxValue;
            foreach (EnemyCore core in EnemySync.Client.Roots) {
                // The first large enemy that is alive, active and has a target wins. Owners read
                // their own TargetId, puppets read the remote one, and other roles are skipped.
                if (!core.IsLarge || core.IsDeadNet || !core.Body.IsActive) continue;
                ushort target = core.EffectiveRole == Core.GroupRole.Owner ? core.TargetId :
                    core.EffectiveRole == Core.GroupRole.Puppet ? core.RemoteTargetId : ushort.MaxValue;
                if (target == ushort.MaxValue) continue;
                playerId = target;
                break;
            }
            // Nothing to do if the same player is still tagged and the tag still exists. A
            // destroyed tag compares equal to null in Unity, so the tag is looked up again.
            if (playerId == _taggedPlayer && (playerId == ushort.MaxValue || _taggedText != null)) return;
            ClearTag();
            if (playerId == ushort.MaxValue) return;
            TMPro.TextMeshPro text = FindNameTag(playerId);
            if (text == null) return;
            _taggedPlayer = playerId;
            _taggedText = text;
            // The original colour is kept so ClearTag can restore it.
            _taggedOriginalColor = text.color;
            text.color = Color.red;
        }

        private static TMPro.TextMeshPro FindNameTag(ushort playerId) {
            GameObject root = playerId == Players.LocalId ? Players.HeroObject : Players.GetRemote(playerId)?.PlayerContainer;
            if (root == null) return null;
            // Inactive children are included; the tag is the first TextMeshPro on an object named
            // Username.
            TMPro.TextMeshPro[] texts = root.GetComponentsInChildren<TMPro.TextMeshPro>(true);
            foreach (TMPro.TextMeshPro text in texts)
                if (text != null && text.gameObject.name == "Username") return text;
            return null;
        }

        private static void ClearTag() {
            // The colour is restored only if it is still red, so a colour set elsewhere in the
            // meantime is left alone.
            if (_taggedText != null && _taggedText.color == Color.red) _taggedText.color = _taggedOriginalColor;
            _taggedText = null;
            _taggedPlayer = ushort.MaxValue;
        }

        public static void Reset() { ClearTag(); }
    }
}
