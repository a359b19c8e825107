/*
 * Tracks a cocoon's remaining health on a bar set by Reset, which strikes wear down until it
 * breaks.
 */
using System;

namespace EnemySyncRevamped.Core;

/// <summary>Server-side health budget for one cocoon. Strikes are clamped at
/// zero instead of going negative.</summary>
public sealed class CocoonHealth
{
    public int Max { get; private set; }
    public int Current { get; private set; }
    public bool IsBroken => Current <= 0;

    public float Fraction => Max > 0 ? (float)Current / Max : 0f;

    /// <summary>Fresh cocoon: full bar.</summary>
    public void Reset(int max)
    {
        // Max is at least 1, so a reset cocoon never starts broken. Before any Reset, both values
        // are 0 and the cocoon already counts as broken.
        Max = Math.Max(1, max);
        Current = Max;
    }

    /// <summary>Applies one strike; returns true when the cocoon broke with this
    /// hit. Non-positive damage never breaks anything.</summary>
    public bool ApplyStrike(int damage)
    {
        // Once broken, later strikes return false, so the break is reported only once.
        if (IsBroken || damage <= 0)
        {
            return false;
        }

        Current = Math.Max(0, Current - damage);
        return IsBroken;
    }
}
