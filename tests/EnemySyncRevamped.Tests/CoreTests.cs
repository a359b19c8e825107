/*
 * Checks PacedQueue ordering and TokenBucket refill, with time supplied by the test.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Protocol;
using Xunit;

namespace EnemySyncRevamped.Tests;

public class CoreTests
{
    [Fact]
    public void PacedQueueSendsUrgentFirstAndOnlyTheNewestStateInItsTurn()
    {
        double now = 0;
        var queue = new PacedQueue(() => now);
        var sent = new List<string>();
        // Fill the burst so that what follows waits in line.
        queue.Add(new EntityStatePacket { EntityId = 9 }, () => sent.Add("first"));
        // Adds welcome packets until the queue starts holding packets back; this stops after at
        // most Burst additions.
        for (int turn = 0; turn < PacedQueue.Burst && queue.IsEmpty; turn++) queue.Add(new WelcomePacket(), () => { });
        Assert.False(queue.IsEmpty);
        queue.Add(new EntityStatePacket { EntityId = 1, X = 1 }, () => sent.Add("state 1 old"));
        queue.Add(new EntityStatePacket { EntityId = 2 }, () => sent.Add("state 2"));
        queue.Add(new EntityStatePacket { EntityId = 1, X = 2 }, () => sent.Add("state 1 new"));
        queue.Add(new ClaimPacket(), () => sent.Add("claim"));
        Assert.False(queue.IsEmpty);

        now = 1;
        queue.Flush();
        // The expected order is the packet queued first, then the claim ahead of the states. The
        // newer state for entity 1 replaces the older one while keeping entity 1's place ahead of
        // entity 2.
        Assert.Equal(new[] { "first", "claim", "state 1 new", "state 2" }, sent);
    }

    [Fact]
    public void TokenBucketRefillsWithElapsedTimeUpToCapacity()
    {
        // The assertions fit a capacity of 2 refilled at 4 per second: 0.25 seconds yields one
        // token, and 100 seconds still yields only 2.
        var bucket = new TokenBucket(2, 4);
        Assert.True(bucket.TryTake(0));
        Assert.True(bucket.TryTake(0));
        Assert.False(bucket.TryTake(0));
        Assert.True(bucket.TryTake(0.25));
        Assert.False(bucket.TryTake(0.25));
        Assert.True(bucket.TryTake(100));
        Assert.True(bucket.TryTake(100));
        Assert.False(bucket.TryTake(100));
    }
}
