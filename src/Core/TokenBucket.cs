/*
 * Starts full. The first TryTake only records the time, and later calls add tokens for the elapsed
 * time, up to Capacity.
 */
using System;

namespace EnemySyncRevamped.Core
{
    /// <summary>
    /// Token-bucket rate limiter, e.g. capacity 60 / 4 per sec = 60-message burst, then 4/s.
    /// </summary>
    public sealed class TokenBucket
    {
        public float Capacity { get; }
        public float RefillPerSecond { get; }

        private float _tokens;
        private double _lastTime = double.NaN;

        public TokenBucket(float capacity, float refillPerSecond)
        {
            Capacity = capacity;
            RefillPerSecond = refillPerSecond;
            _tokens = capacity;
        }

        public bool TryTake(double now)
        {
            Refill(now);
            if (_tokens < 1f) return false;
            _tokens -= 1f;
            return true;
        }

        private void Refill(double now)
        {
            // The first call adds nothing: with capacity 60 it still allows 60 takes before refill
            // matters.
            if (double.IsNaN(_lastTime)) { _lastTime = now; return; }
            double elapsed = now - _lastTime;
            _lastTime = now;
            // A backwards clock moves _lastTime back without removing tokens. At 40 per second, an
            // empty bucket regains 4 tokens after 0.1 s.
            if (elapsed <= 0) return;
            _tokens = (float)Math.Min(Capacity, _tokens + elapsed * RefillPerSecond);
        }
    }
}
