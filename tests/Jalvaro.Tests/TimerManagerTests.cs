using System.Threading;
using System.Timers;
using Xunit;

namespace Jalvaro.Tests
{
    public class TimerManagerTests
    {
        // C8: callers of one name share one timer; one that leaves gets no more ticks while the
        // other goes on, and the last to leave frees the name.
        [Fact]
        public void SharesNamedTimersAndDetachesLeavers()
        {
            int left = 0, stays = 0;
            ElapsedEventHandler leaver = (s, e) => Interlocked.Increment(ref left), stayer = (s, e) => Interlocked.Increment(ref stays);
            NamedTimer timer = TimerManager.Create("TimerManagerTests", 10, leaver);
            Assert.Same(timer, TimerManager.Create("TimerManagerTests", 10, stayer));
            TimerManager.Destroy(timer, leaver);
            Thread.Sleep(50);
            int leftTicks = Volatile.Read(ref left), staysTicks = Volatile.Read(ref stays);
            for (int i = 0; i < 200 && Volatile.Read(ref stays) < staysTicks + 5; i++)
            {
                Thread.Sleep(10);
            }
            Assert.Equal(leftTicks, Volatile.Read(ref left));
            Assert.True(Volatile.Read(ref stays) >= staysTicks + 5);

            TimerManager.Destroy(timer, stayer);
            NamedTimer next = TimerManager.Create("TimerManagerTests", 10, stayer);
            Assert.NotSame(timer, next);
            TimerManager.Destroy(next, stayer);
        }
    }
}
