/*
 * A read-only view; Look returns the release look as raw bytes.
 */
namespace EnemySyncRevamped.Core.Client;
// The hero's hand tool as the client core sees it: how it is held, and the release look as
// it stands right now.
public interface IToolSource
{
    bool IsActive { get; }
    ToolPose Pose { get; }
    byte[] Look { get; }
}
