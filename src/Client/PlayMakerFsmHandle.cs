/*
 * Wraps a PlayMakerFSM behind IFsmHandle. It reports the FSM's name, readiness, active state and
 * whether that state is finished, enters mirrored states through FsmGate and forwards events.
 */
using EnemySyncRevamped.Core.Client;
using HarmonyLib;
using HutongGames.PlayMaker;

namespace EnemySyncRevamped.Client;

/// <summary>FSM handle.</summary>
internal sealed class PlayMakerFsmHandle : IFsmHandle
{
    public readonly PlayMakerFSM Fsm;
    /// <summary>
    /// A Harmony field reference that reads FsmState's private "finished" flag directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<FsmState, bool> FinishedField =
        AccessTools.FieldRefAccess<FsmState, bool>("finished");

    public PlayMakerFsmHandle(PlayMakerFSM fsm) => Fsm = fsm;

    public string Name => Fsm != null ? Fsm.FsmName : "?";
    /// <summary>
    /// Ready only while the FSM's object is active in the hierarchy and the FSM has started.
    /// </summary>
    public bool IsReady => Fsm != null && Fsm.gameObject.activeInHierarchy && Fsm.Fsm != null && Fsm.Fsm.Started;
    public string ActiveState => Fsm != null && Fsm.Fsm != null ? Fsm.Fsm.ActiveStateName : string.Empty;

    // True when the active state's private "finished" flag is set and it has a finished transition.
    public bool StateFinished
    {
        get
        {
            FsmState state = Fsm != null && Fsm.Fsm != null ? Fsm.Fsm.ActiveState : null!;
            return state != null && FinishedField(state) && state.HasFinishedTransition();
        }
    }

    public bool HasState(string state) => Fsm != null && Fsm.Fsm != null && Fsm.Fsm.HasState(state);

    public void EnterMirroredState(string state) => FsmGate.Apply(Fsm.Fsm, state);

    public void SendEvent(string eventName) => Fsm.SendEvent(eventName);
}
