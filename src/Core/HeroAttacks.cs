/*
 * Static, exact and case-sensitive string checks that sort Hornet attack hitbox template names,
 * FSM event names and state names into damaging hits, hit reports, grabs, held states and events
 * that pull Hornet into an enemy's scene.
 */
using System;

namespace EnemySyncRevamped.Core
{
    /// <summary>
    /// Classifies Hornet attack hitboxes and FSM events.
    /// </summary>
    public static class HeroAttacks
    {
        // Template name of the damaging nail hitbox.
        private const string StrongHitTemplate = "hornet_multi_wounder";

        /// <summary>
        /// Exposed for callers. None of the checks below uses it.
        /// </summary>
        public const string HeroWoundFsm = "Roar and Wound States";

        /// <summary>True for nail hitboxes that damage targets.</summary>
        public static bool IsStrongHitbox(string templateName)
        {
            return templateName == StrongHitTemplate;
        }

        /// <summary>True for events reporting a multi-hit connecting or being cancelled.</summary>
        public static bool IsHitReport(string eventName)
        {
            return eventName == "MULTI HIT CONNECT" || eventName == "CANCEL MULTI HIT";
        }

        /// <summary>True when a report shows Hornet grabbed something.</summary>
        public static bool IsGrab(string eventName)
        {
            return eventName == "HERO GRAB" || eventName == "HERO GRAB VULNERABLE";
        }

        /// <summary>True for the grab states.</summary>
        public static bool IsHeldState(string state)
        {
            return state == "Hero Grab" || state == "Hero Grab Invuln";
        }

        /// <summary>
        /// True when an event should pull Hornet into the enemy's scene.
        /// </summary>
        public static bool TakesHero(string eventName)
        {
            // Null returns false. The other checks use ==, so they return false for null without a
            // guard.
            if (eventName == null) return false;

            // Grab and wound events.
            if (eventName == "HERO GRAB" || eventName == "HERO GRAB VULNERABLE" ||
                eventName == "WOUND START")
                return true;

            if (eventName.StartsWith("ROAR ENTER", StringComparison.Ordinal))
                return true;
            if (eventName.StartsWith("ROAR BURST ENTER", StringComparison.Ordinal))
                return true;
            // Any event with the "MULTI " prefix counts except the release, so "MULTI HIT CONNECT"
            // is true. "CANCEL MULTI HIT" lacks the prefix and is false here, although IsHitReport
            // accepts it.
            return eventName.StartsWith("MULTI ", StringComparison.Ordinal)
                   && eventName != "MULTI HIT RELEASE";
        }
    }
}
