/*
 * Stand-in for InControl, the game's input library: a player action with its bindings and whether
 * it is held, set by the host's typed commands.
 */
using System.Collections.Generic;

namespace InControl
{
    public enum BindingSourceType { None, DeviceBindingSource, KeyBindingSource, MouseBindingSource }

    public class BindingSource
    {
        public string Name { get; set; }
        public BindingSourceType BindingSourceType { get; set; }
    }

    public class PlayerAction
    {
        public bool IsPressed { get; set; }
        public List<BindingSource> Bindings { get; } = new List<BindingSource>();
    }
}
