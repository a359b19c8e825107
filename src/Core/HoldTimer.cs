/*
 * Counts how long an input stays pressed and signals once when the required time is reached.
 * Releasing it resets the count.
 */
using System;

namespace EnemySyncRevamped.Core;

/// <summary>Hold-a-chord-to-act timer: the action fires once the input has been
/// held for the required time.</summary>
public sealed class HoldTimer
{
    public float Required { get; }
    public float Held { get; private set; }

    /// <summary>0..1, for drawing.</summary>
    public float Progress => Required <= 0 ? 1f : Math.Min(1f, Held / Required);

    public HoldTimer(float requiredSeconds)
    {
        Required = requiredSeconds;
    }

    /// <summary>Advances the timer; returns true exactly once, on the tick where
    /// the hold completes. Loses all progress the instant the chord breaks.</summary>
    public bool Update(bool pressed, float deltaTime)
    {
        if (!pressed)
        {
            Held = 0f;
            return false;
        }

        // The before-add check makes only the crossing tick return true. With Required 1 and steps
        // of 0.6, the calls return false, true, false.
        bool wasHeld = Held >= Required;
        // Negative deltas add nothing.
        Held += Math.Max(0f, deltaTime);
        return !wasHeld && Held >= Required;
    }

    public void Reset()
    {
        Held = 0f;
    }
}
