/*
 * Stand-in for PlayMaker (HutongGames.PlayMaker, PlayMakerFSM, FSMUtility): a plain state machine.
 * An Fsm holds states with transitions; an event or SetState picks the next state through
 * DoTransition, the switch runs through EnterState (a switch asked for while the machine runs waits
 * for the owner's next frame), and the owner's frame calls UpdateState and
 * LateUpdateState - the methods the plug-in patches. Actions finish or send events of their own.
 */
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        private FsmState _switchTo;

        public string Name { get; set; } = "FSM";
        public PlayMakerFSM Owner { get; set; }
        public GameObject GameObject => Owner == null ? null : Owner.gameObject;
        public FsmState[] States { get; set; } = new FsmState[0];
        public FsmState ActiveState { get; private set; }
        public string ActiveStateName => ActiveState?.Name ?? "";
        public bool IsSubFsm => Host != null;
        public Fsm Host { get; set; }
        public bool Started { get; private set; }
        public bool IsSwitchingState => _switchTo != null;

        public FsmState AddState(string name, params FsmStateAction[] actions)
        {
            var state = new FsmState { Name = name, Fsm = this, Actions = actions };
            States = States.Append(state).ToArray();
            return state;
        }

        public bool HasState(string name) => GetState(name) != null;
        public FsmState GetState(string name) => States.FirstOrDefault(s => s.Name == name);

        public void Start()
        {
            Started = true;
            if (States.Length > 0) SwitchState(States[0]);
        }

        public void SendEvent(string eventName)
        {
            FsmTransition transition = ActiveState?.Transitions.FirstOrDefault(t => t.EventName == eventName);
            if (transition != null && DoTransition(transition) && FsmExecutionStack.ExecutingFsm != this) SwitchPending();
        }

        public void SetState(string name)
        {
            FsmState state = GetState(name);
            if (state != null) SwitchState(state);
        }

        public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault) =>
            ownerDefault == null ? null : ownerDefault.OwnerOption == OwnerDefaultOption.UseOwner ? GameObject : ownerDefault.GameObject.Value;

        public void Update() { if (ActiveState != null) UpdateState(ActiveState); SwitchPending(); }
        public void LateUpdate() { if (ActiveState != null) LateUpdateState(ActiveState); SwitchPending(); }

        private bool DoTransition(FsmTransition transition)
        {
            FsmState to = GetState(transition.ToState);
            if (to == null) return false;
            _switchTo = to;
            return true;
        }

        private void SwitchState(FsmState to)
        {
            _switchTo = null;
            ActiveState?.OnExit();
            ActiveState = to;
            EnterState(to);
        }

        private void SwitchPending() { if (_switchTo != null) SwitchState(_switchTo); }

        private void EnterState(FsmState state) => FsmExecutionStack.Run(this, state.OnEnter);
        private void UpdateState(FsmState state) => FsmExecutionStack.Run(this, () => state.OnUpdate(a => a.OnUpdate()));
        private void FixedUpdateState(FsmState state) => FsmExecutionStack.Run(this, () => state.OnUpdate(a => a.OnFixedUpdate()));
        private void LateUpdateState(FsmState state) => FsmExecutionStack.Run(this, () => state.OnUpdate(a => a.OnLateUpdate()));
    }

    public static class FsmExecutionStack
    {
        private static readonly Stack<Fsm> fsmExecutionStack = new Stack<Fsm>();

        public static Fsm ExecutingFsm => fsmExecutionStack.Count > 0 ? fsmExecutionStack.Peek() : null;

        internal static void Run(Fsm fsm, System.Action step)
        {
            fsmExecutionStack.Push(fsm);
            try { step(); }
            finally { fsmExecutionStack.Pop(); }
        }
    }

    public class FunctionCall
    {
        public string FunctionName { get; set; }
    }

    /// <summary>The saved form of a state's actions: their type names and the calls they make.</summary>
    public class ActionData
    {
        public List<string> ActionNames { get; } = new List<string>();
        public List<FunctionCall> functionCallParams { get; } = new List<FunctionCall>();
    }

    public class FsmState
    {
        private bool finished;

        public string Name { get; set; }
        public Fsm Fsm { get; set; }
        public FsmStateAction[] Actions { get; set; } = new FsmStateAction[0];
        public FsmTransition[] Transitions { get; set; } = new FsmTransition[0];
        public FsmStateAction ActiveAction { get; private set; }

        public ActionData ActionData
        {
            get
            {
                var data = new ActionData();
                foreach (FsmStateAction action in Actions) data.ActionNames.Add(action.GetType().FullName);
                return data;
            }
        }

        public bool HasFinishedTransition() => Transitions.Any(t => t.EventName == "FINISHED");

        public FsmState AddTransition(string eventName, string toState)
        {
            Transitions = Transitions.Append(new FsmTransition { EventName = eventName, ToState = toState }).ToArray();
            return this;
        }

        internal void OnEnter()
        {
            finished = false;
            foreach (FsmStateAction action in Actions) { action.Fsm = Fsm; action.Finished = false; }
            ActivateActions(0);
        }

        internal void OnUpdate(System.Action<FsmStateAction> step)
        {
            foreach (FsmStateAction action in Actions.Where(a => !a.Finished).ToArray())
            {
                ActiveAction = action;
                step(action);
                if (Fsm.ActiveState != this) return;
            }
            CheckAllActionsFinished();
        }

        internal void OnExit() { foreach (FsmStateAction action in Actions) action.OnExit(); }

        public void ActivateActions(int startIndex)
        {
            for (int i = startIndex; i < Actions.Length; i++)
            {
                ActiveAction = Actions[i];
                Actions[i].OnEnter();
                if (Fsm.IsSwitchingState) return;
            }
            CheckAllActionsFinished();
        }

        public bool CheckAllActionsFinished()
        {
            if (finished || Fsm.IsSwitchingState || Actions.Any(a => !a.Finished)) return false;
            finished = true;
            Fsm.SendEvent("FINISHED");
            return true;
        }
    }

    public abstract class FsmStateAction
    {
        public Fsm Fsm { get; internal set; }
        public GameObject Owner => Fsm?.GameObject;
        public bool Finished { get; set; }

        /// <summary>
        /// The base OnEnter here finishes the action at once, so an action that does not override
        /// it counts as done and lets the state raise FINISHED. In PlayMaker the base OnEnter does
        /// nothing, and an action stays unfinished until it calls Finish itself.
        /// </summary>
        public virtual void OnEnter() => Finish();
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnExit() { }
        public void Finish() => Finished = true;
    }

    public class FsmTransition
    {
        public string EventName { get; set; }
        public string ToState { get; set; }
    }

    public class FsmGameObject
    {
        public FsmGameObject() { }
        public FsmGameObject(string name) { Name = name; }
        public string Name { get; set; } = "";
        public GameObject Value { get; set; }
    }

    public class FsmBool
    {
        public bool Value { get; set; }
    }

    public enum OwnerDefaultOption { UseOwner, SpecifyGameObject }

    public class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption { get; set; }
        public FsmGameObject GameObject { get; set; } = new FsmGameObject();
    }
}

namespace HutongGames.PlayMaker.Actions
{
    // Actions that move the target or turn its parts on or off; here they name their target and finish.
    public class SetPosition : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class SetMeshRenderer : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); public FsmBool active = new FsmBool(); }
    public class SetCollider : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); public FsmBool active = new FsmBool(); }
    public class SetIsKinematic2d : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); public FsmBool isKinematic = new FsmBool(); }

    public class SetMeshRendererEveryFrame : SetMeshRenderer { }

    // Movement actions on a target; here they name their target and finish.
    public class AnimateRigidBody2DPositionTo : FsmStateAction { public FsmOwnerDefault GameObject = new FsmOwnerDefault(); }
    public class AnimateRigidBody2DPositionToV2 : FsmStateAction { public FsmOwnerDefault GameObject = new FsmOwnerDefault(); }
    public class AnimateRigidBodyYPositionTo : FsmStateAction { public FsmOwnerDefault GameObject = new FsmOwnerDefault(); }
    public class AnimatePositionTo : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class MovePosition2dV2 : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class RigidBody2DSetPositionSafe : FsmStateAction { public FsmOwnerDefault Target = new FsmOwnerDefault(); }
    public class SetPosition2D : FsmStateAction { public FsmOwnerDefault GameObject = new FsmOwnerDefault(); }
    public class SetPosition2d : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class SetPositionToObject : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class SetPositionToObject2D : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class Translate : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class SetVelocity2d : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class SetVelocityAsAngle : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class DecelerateV2 : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class DecelerateXY : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class AccelerateToY : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class AddForce2d : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }
    public class ShoveFromWall : FsmStateAction { public FsmOwnerDefault gameObject = new FsmOwnerDefault(); }

    /// <summary>Picks one child of the owner at random and keeps it in Result.</summary>
    public class GetRandomChild : FsmStateAction
    {
        public FsmOwnerDefault gameObject = new FsmOwnerDefault();
        public FsmGameObject Result = new FsmGameObject();

        public override void OnEnter() { DoGetRandomChild(); Finish(); }

        private void DoGetRandomChild()
        {
            GameObject parent = Fsm.GetOwnerDefaultTarget(gameObject);
            if (parent != null && parent.transform.childCount > 0)
                Result.Value = parent.transform.GetChild(Random.Range(0, parent.transform.childCount)).gameObject;
        }
    }

    /// <summary>Like GetRandomChild, picked with the scene's seeded random.</summary>
    public class GetRandomChildSceneSeed : FsmStateAction
    {
        public FsmOwnerDefault Parent = new FsmOwnerDefault();
        public FsmGameObject Result = new FsmGameObject();

        public override void OnEnter()
        {
            GameObject parent = Fsm.GetOwnerDefaultTarget(Parent);
            if (parent != null && parent.transform.childCount > 0)
                Result.Value = parent.transform.GetChild(GameManager.instance.SceneSeededRandom.Next(parent.transform.childCount)).gameObject;
            Finish();
        }
    }
}

public class FsmTemplate : ScriptableObject { }

public class PlayMakerFSM : MonoBehaviour
{
    public FsmTemplate FsmTemplate { get; set; }
    public Fsm Fsm { get; } = new Fsm();
    public string FsmName { get => Fsm.Name; set => Fsm.Name = value; }
    public string ActiveStateName => Fsm.ActiveStateName;

    public PlayMakerFSM() { Fsm.Owner = this; }

    public void SendEvent(string eventName) => Fsm.SendEvent(eventName);

    private void Start() => Fsm.Start();
    private void Update() => Fsm.Update();
    private void LateUpdate() => Fsm.LateUpdate();
}

public static class FSMUtility
{
    public static void SendEventToGameObject(GameObject go, string eventName, bool isRecursive = false)
    {
        if (go == null) return;
        foreach (PlayMakerFSM fsm in isRecursive ? go.GetComponentsInChildren<PlayMakerFSM>() : go.GetComponents<PlayMakerFSM>())
            fsm.SendEvent(eventName);
    }
}
