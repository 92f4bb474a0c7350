/*
 * Checks that SkippingMutex lets a try-caller skip at once when the lock is held, instead of
 * waiting. A waiting caller gets the lock once the holder disposes its result.
 */
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class SkippingMutexTests
    {
        [Fact]
        public void HeldMutexIsSkippedByTheNextCallerAndFreedOnDispose()
        {
            var mutex = new SkippingMutex();
            var held = mutex.TryAcquireLock();

            // While the lock is held, a second try returns at once with Acquired false.
            var skipped = mutex.TryAcquireLock();

            Assert.True(held.Acquired);
            Assert.False(skipped.Acquired);
            // Disposing the held result releases the lock for the next caller.
            held.Dispose();
            using (var next = mutex.TryAcquireLock())
            {
                Assert.True(next.Acquired);
            }
        }

        [Fact]
        public async Task WaitersGetTheLockAfterReleaseButTryAsyncDoesNot()
        {
            var mutex = new SkippingMutex();
            var held = mutex.TryAcquireLock();
            var waiter = mutex.AcquireLockAsync();
            // Both calls start while the lock is still held; the plain waiter must still be
            // pending.
            var trier = mutex.TryAcquireLockAsync();
            Assert.False(waiter.IsCompleted);

            held.Dispose();

            // The try was made while the lock was held, so it fails even though the lock is freed
            // later. The waiter gets the lock after the release.
            Assert.False((await trier).Acquired);
            Assert.True((await waiter).Acquired);
        }
    }
}
