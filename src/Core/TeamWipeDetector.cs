/*
 * Reports a team wipe only after the local player has stayed cocooned with nobody else standing
 * for the debounce time. Any standing player, or being uncocooned, disarms it.
 */
namespace EnemySyncRevamped.Core;

/// <summary>Detects a team wipe: this player is cocooned and nobody else is
/// left standing. The state has to last for the debounce window before it
/// counts, so cocoons that are still on their way can arrive first.</summary>
public sealed class TeamWipeDetector
{
    public float Debounce { get; }

    // monotonic second count; <0 when not armed
    private double _aloneSince = -1;

    public TeamWipeDetector(float debounceSeconds)
    {
        Debounce = debounceSeconds;
    }

    /// <param name="locallyCocooned">this player is cocooned</param>
    /// <param name="otherStandingPlayers">room members alive and not cocooned</param>
    /// <param name="now">monotonic seconds</param>
    /// <returns>true while the wipe state has lasted at least the debounce
    /// window</returns>
    public bool Update(bool locallyCocooned, int otherStandingPlayers, double now)
    {
        if (!locallyCocooned || otherStandingPlayers > 0)
        {
            _aloneSince = -1;
            return false;
        }

        if (_aloneSince < 0)
        {
            // Only the first qualifying call records the time, so later calls measure from the
            // original start.
            _aloneSince = now;
        }

        // With a 2 second debounce, first seen at 10, a call at 11 returns false and a call at 12
        // returns true. A debounce of 0 fires on the first call.
        return now - _aloneSince >= Debounce;
    }

    public void Reset()
    {
        _aloneSince = -1;
    }
}
