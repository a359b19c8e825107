/*
 * Swaps the game's generator state around FSM state entries and updates using a stack, so each
 * Begin must be paired with its End in nesting order. A seeded entry installs the seed, and when
 * the section ends it keeps the generator's state on the slot so that BeginUpdate can resume from
 * it. An unseeded section restores the outer state only when a seeded section is open.
 */
using System.Collections.Generic;

namespace EnemySyncRevamped.Core.Client
{
    /// <summary>
    /// Installs a state's shared random seed around its entry actions and updates, and restores the
    /// game's own generator afterwards.
    /// <para>
    /// The seeded generator state is saved back into the slot after each section, so later updates
    /// of the same state continue from where the previous section left it.
    /// </para>
    /// </summary>
    public sealed class RandomSync
    {
        readonly IGameRandom _random;
        /// <summary>
        /// Number of open seeded sections. An unseeded section inside one must still restore the
        /// seeded generator when it ends.
        /// </summary>
        int _seededOpen;
        readonly Stack<Scope> _scopes = new Stack<Scope>();

        public RandomSync(IGameRandom random) { _random = random; }

        public int Depth => _scopes.Count;
        public bool InSeededState => _seededOpen > 0;

        /// <summary>
        /// Entering a state. A non-zero <paramref name="seed"/> sets the generator from that seed;
        /// zero leaves the game's own generator in use.
        /// </summary>
        public void BeginEntry(FsmSlot slot, uint seed)
        {
            // Raising RandomEntry marks a new visit, so an End left over from an earlier visit
            // will not save its generator into this one.
            if (slot != null) { slot.RandomEntry++; slot.StateRandom = null; }
            if (seed != 0)
            {
                _scopes.Push(new Scope(_random.Capture(), slot, slot != null ? slot.RandomEntry : 0, seeded: true));
                _seededOpen++;
                _random.Seed(seed);
            }
            else
            {
                // Inside a seeded section the current state is captured, so draws made by this
                // unseeded entry are undone at End. Outside one, an empty scope is pushed only to
                // keep Begin and End paired.
                _scopes.Push(_seededOpen > 0 ? new Scope(_random.Capture(), null, 0, seeded: false) : default);
            }
        }

        public void EndEntry() => End();

        public void BeginUpdate(FsmSlot slot)
        {
            // Only ever continued from the state's saved generator, never set anew.
            var saved = slot?.StateRandom;
            // Without a saved generator, an empty scope is pushed to keep Begin and End paired.
            if (saved == null) { _scopes.Push(default); return; }
            _scopes.Push(new Scope(_random.Capture(), slot, slot.RandomEntry, seeded: true));
            _seededOpen++;
            _random.Restore(saved);
        }

        public void EndUpdate() => End();

        void End()
        {
            if (_scopes.Count == 0) return;
            var scope = _scopes.Pop();
            // Empty scopes restore nothing.
            if (scope.Saved == null) return;
            if (scope.Seeded)
            {
                _seededOpen--;
                // The generator is saved back only if the slot has not been entered again since
                // the section began.
                if (scope.Slot != null && scope.Slot.RandomEntry == scope.Entry)
                    scope.Slot.StateRandom = _random.Capture();
            }
            _random.Restore(scope.Saved);
        }

        readonly struct Scope
        {
            public readonly object Saved;
            public readonly FsmSlot Slot;
            public readonly int Entry;
            public readonly bool Seeded;
            public Scope(object saved, FsmSlot slot, int entry, bool seeded) { Saved = saved; Slot = slot; Entry = entry; Seeded = seeded; }
        }
    }
}
