/*
 * Remembers, per FSM instance, the state a transition was refused into while that instance was
 * entering. Callers wrap an enter in BeginEntering and EndEntering, report refusals through
 * OnRefused, and later ask Ended with the active state; a match means the replicated Finish
 * repeats the refusal. The isStale callback is used for pruning once the table holds MaxRemembered
 * entries.
 */
using System;
using System.Collections.Generic;

namespace EnemySyncRevamped.Core.Client
{
    // Which states a transition refused into, so a replicated Finish can be recognised as a
    // repeat of the refusal rather than a different hit. TFsm is what holds the state: it keys
    // the table, which is what keeps the states of two instances apart.
    //
    // The table is kept in bounds by pruning entries that have gone stale, not by clearing it -
    // clearing would let one refused hit on another instance's state decide this one's.
    public sealed class StateEnds<TFsm, TState>
        where TFsm : class
        where TState : class
    {
        private const int MaxRemembered = 256;

        private readonly Func<TFsm, TState, bool> _isStale;
        private readonly Dictionary<TFsm, TState> _ended = new();
        private TFsm _entering;

        public StateEnds(Func<TFsm, TState, bool> isStale)
        {
            _isStale = isStale;
        }

        public int Count => _ended.Count;

        // The previous FSM is returned because entering can nest, and the outer end must not
        // end the inner enter.
        public TFsm BeginEntering(TFsm fsm)
        {
            // A new enter on this FSM forgets its earlier refusal.
            if (_ended.Count > 0)
                _ended.Remove(fsm);
            var previous = _entering;
            _entering = fsm;
            return previous;
        }

        public void EndEntering(TFsm previous)
        {
            _entering = previous;
        }

        public bool IsEntering(TFsm fsm)
        {
            return ReferenceEquals(fsm, _entering);
        }

        public void OnRefused(TFsm fsm, TState state, bool decidedByHero)
        {
            // Only refusals made during this FSM's own enter are kept, and none flagged
            // decidedByHero.
            if (!IsEntering(fsm) || state == null || decidedByHero)
                return;
            if (_ended.Count >= MaxRemembered)
                Prune();
            // One entry per FSM: a later refusal replaces the earlier state.
            _ended[fsm] = state;
        }

        // Only a remembered refusal on the state that is still active counts; anything else
        // forgets it.
        public bool Ended(TFsm fsm, TState activeState)
        {
            if (_ended.Count == 0 || !_ended.TryGetValue(fsm, out var ended))
                return false;
            if (activeState != null && EqualityComparer<TState>.Default.Equals(ended, activeState))
                return true;
            // A different or null active state means the refusal no longer applies, so it is
            // removed.
            _ended.Remove(fsm);
            return false;
        }

        // A refusal whose states have all been left can never matter again.
        // _isStale decides whether a remembered state is still its owner's current one.
        private void Prune()
        {
            // Keys are collected first because the dictionary cannot change while it is being
            // enumerated.
            var stale = new List<TFsm>();
            foreach (var pair in _ended)
            {
                if (_isStale(pair.Key, pair.Value))
                    stale.Add(pair.Key);
            }

            foreach (var fsm in stale)
                _ended.Remove(fsm);
        }

        public void Reset()
        {
            _ended.Clear();
            _entering = null;
        }
    }
}
