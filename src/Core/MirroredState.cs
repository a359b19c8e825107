/*
 * Carries one state transition to replay on a machine that does not own it: the machine id, the
 * target state, whether to skip it when already in that state, and a seed that defaults to 0.
 */
namespace EnemySyncRevamped.Core;

/// <summary>A state transition to put on a non-owning machine, with the
/// owner's random seed for it. zero = nothing recorded, set nothing.</summary>
public readonly struct MirroredState
{
    public readonly uint FsmId;
    public readonly string StateName;
    public readonly bool SkipIfCurrent;
    public readonly uint Seed;

    public MirroredState(uint fsmId, string stateName, bool skipIfCurrent, uint seed = 0)
    {
        FsmId = fsmId;
        StateName = stateName;
        SkipIfCurrent = skipIfCurrent;
        Seed = seed;
    }
}
