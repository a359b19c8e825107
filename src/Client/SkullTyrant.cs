/*
 * Reports and sets one visitor's state through the IVisitor members. It reads PlayerData,
 * QuestManager and GameManager on every call and keeps no state of its own. Only Coming can be
 * written, and it writes only the will-invade flag.
 */
using EnemySyncRevamped.Core.Client;
using UnityEngine.SceneManagement;

namespace EnemySyncRevamped.Client
{
    /// <summary>
    /// The Skull Tyrant's visit, kept level with a teammate's.
    /// </summary>
    internal sealed class SkullTyrant : IVisitor
    {
        private const string Room = "Bonetown";
        private const string EndsIt = "Soul Snare";

        // Whether the tyrant has appeared, or can still appear, in this game at all.
        public bool Possible
        {
            get
            {
                PlayerData pd = PlayerData.instance;
                if (pd == null || !pd.skullKingDefeated || pd.skullKingKilled || pd.blackThreadWorld) return false;
                // Once he has invaded, he stays possible. Before that, he is possible only while
                // the quest is missing or not yet accepted.
                if (pd.skullKingInvaded) return true;

                FullQuestBase quest = QuestManager.GetQuest(EndsIt);
                return quest == null || !quest.IsAccepted;
            }
        }

        public bool Coming
        {
            get { PlayerData pd = PlayerData.instance; return pd != null && (pd.skullKingWillInvade || pd.skullKingInvaded); }
            set
            {
                PlayerData pd = PlayerData.instance;
                if (pd == null) return;

                // The setter leaves skullKingInvaded alone, so after he has invaded, Coming still
                // reads true even when set to false.
                pd.skullKingWillInvade = value;
                Log.Info(value
                    ? "The Skull Tyrant comes in a teammate's game, so he comes here too"
                    : "The Skull Tyrant no longer comes");
            }
        }

        public bool Started
        {
            get { PlayerData pd = PlayerData.instance; return pd != null && pd.skullKingInvaded; }
        }

        public bool InHisRoom
        {
            get
            {
                GameManager gm = GameManager.instance;
                if (gm == null) return false;

                // During a transition with a known destination, the destination is what counts, so
                // this is true while travelling into the room. The name match ignores case.
                string next = gm.IsInSceneTransition && !string.IsNullOrEmpty(gm.nextSceneName)
                    ? gm.nextSceneName : gm.GetSceneNameString();
                return string.Equals(next, Room, System.StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
