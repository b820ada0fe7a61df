/*
 * Runs MicroTimer, whose callbacks arrive off the test thread, so the callbacks bump counters with
 * Interlocked and the test reads them with Volatile. WaitFor polls a condition every 5 ms and
 * fails the test after 10 s. Each test therefore waits on observed state instead of fixed sleeps,
 * except where it checks that nothing more happens.
 */
using AuroraDeviceCommon.Utils;
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace AuroraDeviceCommon.Tests
{
    public class MicroTimerTests
    {
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void RunsOnTimeoutAtItsRateWithFeedbackUntilStopped()
        {
            int timeouts = 0, feedbacks = 0, lastFeedback = 0;
            var timer = new MicroTimer
            {
                UpdateRateUS = 1000,
                FeedbackPerMS = 10,
                IsUseFeedbackCallback = true,
                Updater = new Progress<int>(n => { lastFeedback = n; Interlocked.Increment(ref feedbacks); })
            };
            timer.OnTimeout = () => Interlocked.Increment(ref timeouts);

            var watch = Stopwatch.StartNew();
            timer.Start();
            WaitFor(() => timer.IsRunning && Volatile.Read(ref timeouts) >= 50 && Volatile.Read(ref feedbacks) >= 2);
            timer.Stop();
            WaitFor(() => !timer.IsRunning);
            watch.Stop();

            int stoppedAt = Volatile.Read(ref timeouts);
            // At a 1000 µs rate the callback count may not exceed the elapsed milliseconds by more
            // than 2; for example, 60 ms allows at most 62 calls.
            Assert.True(stoppedAt <= watch.ElapsedMilliseconds + 2, $"{stoppedAt} timeouts in {watch.ElapsedMilliseconds} ms");
            // The last feedback report is expected to carry 10, the same number FeedbackPerMS is
            // set to here.
            Assert.Equal(10, lastFeedback);
            Assert.InRange(timer.ActualUpdateRateMS, 0.9, 100);
            Thread.Sleep(50);
            // Fifty milliseconds after the timer has stopped, the count is still the same, so no
            // callback fires once IsRunning is false.
            Assert.Equal(stoppedAt, Volatile.Read(ref timeouts));
        }

        [Fact]
        public void ThrowingOnTimeoutStopsTheTimerAndItStartsAgain()
        {
            int runs = 0;
            var timer = new MicroTimer { UpdateRateUS = 1000 };
            timer.OnTimeout = () =>
            {
                // Only the first call throws, and the timer must stop itself. Start is then called
                // on every poll, even while the timer is running, and callbacks must resume.
                if (Interlocked.Increment(ref runs) == 1)
                {
                    throw new InvalidOperationException("device fault");
                }
            };

            timer.Start();
            WaitFor(() => Volatile.Read(ref runs) >= 1 && !timer.IsRunning);
            WaitFor(() =>
            {
                timer.Start();
                return Volatile.Read(ref runs) >= 10;
            });
            timer.Stop();
            WaitFor(() => !timer.IsRunning);
        }

        [Fact]
        public void StartWithoutOnTimeoutDoesNothing()
        {
            var timer = new MicroTimer();
            // With OnTimeout unset, Start leaves the timer not running.
            timer.Start();
            Thread.Sleep(50);
            Assert.False(timer.IsRunning);
        }
    }
}
