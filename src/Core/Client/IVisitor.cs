/*
 * Flags for a visitor who roams this room; only Coming can be set.
 */
namespace EnemySyncRevamped.Core.Client;
public interface IVisitor
{
    bool Possible { get; }
    bool Coming { get; set; }
    bool Started { get; }
    bool InHisRoom { get; }
}
