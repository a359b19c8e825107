/*
 * Measures how long game time has been crawling relative to real time, so that a stall can be
 * flagged after 2.5 seconds of slow frames. It clears only after a quarter second of normal play.
 */
using System;

namespace EnemySyncRevamped.Core
{
    /// <summary>Detects when game time falls behind real time.</summary>
    public sealed class StallDetector
    {
        public const float StallSeconds = 2.5f;
        private const float RecoverSeconds = 0.25f;

        private float _normal;
        /// <summary>Seconds behind real time right now.</summary>
        public float SlowSeconds { get; private set; }
        public bool Stalled { get { return SlowSeconds >= StallSeconds; } }

        /// <summary>Feeds one frame's real and game delta times.</summary>
        public void Tick(float real, float game)
        {
            // A frame counts as play when game time advanced at least 40% of real time. With real
            // 0.1, game must be at least 0.04.
            bool inPlay = game >= real * 0.4f;
            // Caps one frame at 0.5 s, so a single long hitch adds at most half a second.
            real = Math.Min(real, 0.5f);
            if (inPlay)
            {
                _normal += real;
                // Normal frames must add up to 0.25 s before the slow count clears. Five 0.05 s
                // frames are enough. A slow frame resets this count.
                if (_normal >= RecoverSeconds) SlowSeconds = 0;
            }
            else
            {
                _normal = 0;
                SlowSeconds += real;
            }
        }

        public void Reset() { SlowSeconds = 0; _normal = 0; }
    }
}
