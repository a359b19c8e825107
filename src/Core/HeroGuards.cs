/*
 * Decides whether an FSM state's actions do nothing but watch for the hero and toggle nail
 * immunity. A state qualifies only when every action is on an allow list, every SendMessage is the
 * immunity call, and both an immunity call and a hero-direction or alert-range check appear.
 */
using System;
using System.Collections.Generic;

namespace EnemySyncRevamped.Core
{
    /// <summary>Recognises FSM states that only guard against the hero.</summary>
    public static class HeroGuards
    {
        /// <summary>The only SendMessage call a guard state may make.</summary>
        public const string ImmunityCall = "SetImmuneToNailAttacks";

        /// <summary>
        /// Every action allowed besides SendMessage. One action outside this set, for example a
        /// move or an animation, disqualifies the state.
        /// </summary>
        private static readonly HashSet<string> Looking = new HashSet<string>
        {
            "CheckTargetDirection", "CheckAlertRange", "CheckAlertRangeByName",
            "FindAlertRange", "GetParent", "GetPosition", "GetPosition2D", "FloatTestToBool",
            "BoolTest", "BoolTestMulti", "FloatCompare", "Wait"
        };
        /// <summary>
        /// Actions that count as checking the hero. At least one is required.
        /// </summary>
        private static readonly HashSet<string> LooksAtHero = new HashSet<string>
        {
            "CheckTargetDirection", "CheckAlertRange", "CheckAlertRangeByName"
        };

        /// <summary>True only when a state sends the immunity call, checks the target and nothing else.</summary>
        public static bool IsHeroGuard(IEnumerable<(string Action, string CallName)> actions)
        {
            bool needsImmunity = false;
            bool looksAtHero = false;
            // Stops at the first disallowed action or SendMessage target, so the order of actions
            // does not matter.
            foreach (var (action, callName) in actions)
            {
                if (action == "SendMessage")
                {
                    if (callName != ImmunityCall) return false;
                    needsImmunity = true;
                    continue;
                }
                if (!Looking.Contains(action)) return false;
                if (LooksAtHero.Contains(action)) looksAtHero = true;
            }
            // An empty action list, or one with only waits and tests, returns false because both
            // flags stay unset.
            return needsImmunity && looksAtHero;
        }
    }
}
