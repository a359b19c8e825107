/*
 * Reports, for each of two flags, when the current value has differed from the value passed as
 * owner for Delay seconds in a row.
 */
namespace EnemySyncRevamped.Core.Client
{
    /// <summary>
    /// Watches the visibility and solidity flags of an enemy. A flag that disagrees with the expected
    /// value for longer than <see cref="Delay"/> is reported once so it can be forced back.
    /// </summary>
    public sealed class PoseFlagCorrector
    {
        public const double Delay = 0.3;

        double _visibleSince = -1;
        double _solidSince = -1;

        public bool FixVisible(bool current, bool owner, double now) => Check(ref _visibleSince, current != owner, now);
        public bool FixSolid(bool current, bool owner, double now) => Check(ref _solidSince, current != owner, now);

        public void Reset()
        {
            _visibleSince = -1;
            _solidSince = -1;
        }

        /// <summary>
        /// Example: a mismatch first seen at t=1.0 gives false at 1.2 and true at 1.3. The timer
        /// then resets, so a lasting mismatch is reported again 0.3 s after the next call sees it.
        /// </summary>
        static bool Check(ref double since, bool mismatch, double now)
        {
            if (!mismatch) { since = -1; return false; }
            if (since < 0) { since = now; return false; }
            if (now - since < Delay) return false;
            since = -1;
            return true;
        }
    }
}
