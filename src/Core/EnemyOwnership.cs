/*
 * Enemy roles and ownership actions, plus the facts gathered for one ownership check at a given
 * time.
 */
using EnemySyncRevamped.Protocol;
namespace EnemySyncRevamped.Core;
public enum GroupRole : byte { Unowned, Owner, Puppet }
public enum OwnershipAction : byte { None, Claim, Release, ReleaseInactive }
public struct OwnershipInput
{
    public bool HeroCanFight;
    public bool EnemyActive;
    public float DistanceToHero;
    public bool OwnerAway;
    public bool OwnerSilent;
    public double Now;
}
