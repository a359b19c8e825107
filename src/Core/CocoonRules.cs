/*
 * Pure arithmetic rules for downed players and for sharing enemy health. One part decides whether
 * a lethal hit becomes a cocoon, what health a revived player gets, and how hard a cocoon strike
 * lands. The other scales damage by player count and carries the lost fractions so small scaled
 * hits still add up.
 */
using System;

namespace EnemySyncRevamped.Core;

/// <summary>Rules for cocooning a downed player instead of a solo death.
/// No UnityEngine and no sockets here.</summary>
public static class CocoonRules
{
    /// <summary>True when cocooning is enabled and someone else in the room can
    /// help. <paramref name="otherStandingPlayersInRoom"/> counts the others
    /// who are alive AND standing.</summary>
    public static bool ShouldCocoon(bool enabled, int otherStandingPlayersInRoom)
        => enabled && otherStandingPlayersInRoom > 0;

    /// <summary>Counts blue health too, so a hit that only removes blue health
    /// is not lethal.</summary>
    public static bool IsLethal(int health, int blueHealth, int damage)
    {
        // Zero or negative damage is never lethal.
        if (damage <= 0)
        {
            return false;
        }

        // Negative blue health counts as 0. For example, (3, 2, 5) leaves 0 and is lethal, while
        // (3, 2, 4) leaves 1 and is not.
        return health + Math.Max(0, blueHealth) - damage <= 0;
    }

    /// <summary>Revive health: the configured value, at least 1 and at most the
    /// player's maximum.</summary>
    public static int ReviveHealth(int maxHealth, int configuredReviveHealth)
        => Math.Min(Math.Max(1, maxHealth), Math.Max(1, configuredReviveHealth));

    /// <summary>DamageDealt * multiplier, clamped to at least 1 (so a 0.0
    /// multiplier cannot make hits free).</summary>
    public static int StrikeDamage(int damageDealt, float multiplier)
    {
        // A NaN, zero or negative multiplier falls back to 1, so (3, NaN) gives 3.
        float m = float.IsNaN(multiplier) || multiplier <= 0f ? 1f : multiplier;
        // Math.Round rounds halves to even, so (5, 0.5) gives 2. The floor of 1 turns (3, 0.1)
        // into 1.
        return Math.Max(1, (int)Math.Round(damageDealt * m));
    }
}

/// <summary>Scales damage so the enemy's health is spread across the players
/// in the room.</summary>
public static class DamageScaling
{
    /// <summary>Multiplier applied to the full vanilla amount:
    /// 1/(1+extra×(n−1)). Zero extra health returns 1 (vanilla).</summary>
    public static float Factor(int playersInRoom, float extraHealthPerPlayer)
    {
        // Zero or negative player counts act as a single player, which gives factor 1.
        int players = Math.Max(1, playersInRoom);
        float extra = float.IsNaN(extraHealthPerPlayer)
            ? 0f
            : Math.Max(0f, extraHealthPerPlayer);
        // For 3 players with extra 1 this gives 1/3, and with extra 0.5 it gives 1/2.
        return 1f / (1f + extra * (players - 1));
    }
}

/// <summary>Floors each scaled strike into a whole number of damage but carries
/// the fractions into the next one, so the total error stays below 1.</summary>
public sealed class ScaledDamageAccumulator
{
    /// <summary>
    /// The fraction left over from earlier calls on this instance, always in the range 0 up to 1.
    /// </summary>
    private float _carry;

    public int Apply(int amount, float factor)
    {
        if (amount <= 0)
        {
            return 0;
        }

        // With factor 1/3, three strikes of 5 give about 1, 2 and 2, because the fractions carry
        // forward. Zero or negative amounts return 0 and leave the carry untouched.
        float scaled = amount * factor + _carry;
        int whole = (int)Math.Floor(scaled);
        _carry = scaled - whole;
        return whole;
    }
}
