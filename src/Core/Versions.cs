/*
 * Epoch always outranks sequence, so (2, 1) is newer than (1, 900), and an equal pair is not
 * newer.
 */
namespace EnemySyncRevamped.Core
{
    /// <summary>Ordering for epoched sequence numbers.</summary>
    public static class Versions
    {
        /// <summary>True if epoch or seq is newer than the stored pair.</summary>
        public static bool IsNewer(uint epoch, uint seq, uint lastEpoch, uint lastSeq)
        {
            return epoch > lastEpoch || (epoch == lastEpoch && seq > lastSeq);
        }
    }
}
