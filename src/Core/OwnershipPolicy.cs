/*
 * Decides, per client and per enemy each tick, whether to claim or release that enemy, based on
 * the client's role, distance, activity and the owner's presence. The caller keeps one
 * OwnershipTimers per enemy and passes it by reference. Only the owner role advances the timers.
 * Unowned and puppet roles reset them, so a client that has just claimed starts with no far or
 * inactive time counted.
 */
namespace EnemySyncRevamped.Core
{
    // Timing state:
    // The owner releases after 5 seconds beyond 40 units, or after an
    // enemy has been inactive for 2 seconds.

    public struct OwnershipTimers
    {
        public double FarSince;          // -1 when not far
        public double InactiveSince;     // -1 when active
        public static OwnershipTimers Create()
        {
            // Use this rather than default(OwnershipTimers): zeros would read as far or inactive
            // since time 0 and release at once.
            return new OwnershipTimers { FarSince = -1, InactiveSince = -1 };
        }
    }

    public sealed class OwnershipPolicy
    {
        /// <summary>Near enough for an unowned enemy to be claimed.</summary>
        public float ClaimRadius = 18f;

        /// <summary>Near enough for a puppet to take over from an away owner.</summary>
        public float StealRadius = 12f;

        /// <summary>Owners release only beyond this radius.</summary>
        public float ReleaseRadius = 40f;

        /// <summary>Seconds Hornet must stay beyond release range.</summary>
        public float ReleaseDelay = 5f;

        /// <summary>Seconds an enemy may deactivate before its owner lets go.</summary>
        public float InactiveReleaseDelay = 2f;

        /// <summary>Decides what one client should do about one enemy.</summary>
        public OwnershipAction Decide(GroupRole role, in OwnershipInput input,
                                      ref OwnershipTimers timers)
        {
            switch (role)
            {
                case GroupRole.Owner:
                    return DecideAsOwner(in input, ref timers);
                case GroupRole.Unowned:
                    // Claims only when the hero can fight, the enemy is active and it is within 18
                    // units (inclusive).
                    timers = OwnershipTimers.Create();
                    if (input.HeroCanFight && input.EnemyActive &&
                        input.DistanceToHero <= ClaimRadius)
                        return OwnershipAction.Claim;
                    return OwnershipAction.None;
                case GroupRole.Puppet:
                    timers = OwnershipTimers.Create();
                    // A silent owner widens the range to 18. An owner that is only away needs the
                    // puppet within 12. At distance 15 the puppet claims only if the owner is
                    // silent.
                    float radius = input.OwnerSilent ? ClaimRadius : StealRadius;
                    if (input.HeroCanFight && input.EnemyActive &&
                        (input.OwnerAway || input.OwnerSilent) &&
                        input.DistanceToHero <= radius)
                        return OwnershipAction.Claim;
                    return OwnershipAction.None;
                default:
                    return OwnershipAction.None;
            }
        }

        private OwnershipAction DecideAsOwner(in OwnershipInput input, ref OwnershipTimers timers)
        {
            // A hero who cannot fight releases immediately, with no delay.
            if (!input.HeroCanFight)
                return OwnershipAction.Release;

            if (!input.EnemyActive)
            {
                // The first inactive tick only records the time. With Now 10, the release comes on
                // the first tick at 12 or later. This path returns before the distance check, so
                // FarSince is left as is.
                if (timers.InactiveSince < 0) timers.InactiveSince = input.Now;
                else if (input.Now - timers.InactiveSince >= InactiveReleaseDelay)
                    return OwnershipAction.ReleaseInactive;
                return OwnershipAction.None;
            }
            timers.InactiveSince = -1;

            // Strictly greater: at exactly 40 units the enemy counts as near and the far timer
            // resets.
            if (input.DistanceToHero > ReleaseRadius)
            {
                if (timers.FarSince < 0) timers.FarSince = input.Now;
                else if (input.Now - timers.FarSince >= ReleaseDelay)
                    return OwnershipAction.Release;
            }
            else
            {
                timers.FarSince = -1;
            }
            return OwnershipAction.None;
        }
    }
}
