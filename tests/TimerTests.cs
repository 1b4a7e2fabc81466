/*
 * Exercises TimerEntry with its TMR_List worker, and the schedule class. Timers fire by due time
 * rather than by start order, and a cancelled timer doesn't fire. Bad starts fall back to a static
 * default list, and a schedule runs once at its set time. Worker shutdowns run on joined threads
 * so a hang fails rather than blocks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using tools.TelbeRen;
using Xunit;

namespace tools.Tests
{
    public class TimerTests
    {
        [Fact]
        public void Timers_fire_in_order_and_cancel()
        {
            List<string> fired = new List<string>();
            TimerEntry.TMR_Handler handler = (cb, tmr) => { lock (fired) fired.Add((string)cb); };
            TimerEntry.TMR_List list = new TimerEntry.TMR_List();
            list.start();

            TimerEntry late = new TimerEntry { handler = handler, handlerCb = "late" };
            TimerEntry early = new TimerEntry { handler = handler, handlerCb = "early" };
            TimerEntry cancelled = new TimerEntry { handler = handler, handlerCb = "cancelled" };
            // late is started first but with the longer time, so the order in fired shows the list
            // runs by due time; both must fire within the 3-second sleep.
            late.start(list, 2);
            early.start(list, 1);
            cancelled.start(list, 1);
            cancelled.Cancel();

            Thread.Sleep(3000);
            lock (fired) Assert.Equal(new[] { "early", "late" }, fired);

            // StopWorker runs on its own thread, so a worker that never stops fails the join
            // instead of hanging the test.
            Thread stopper = new Thread(list.StopWorker);
            stopper.Start();
            Assert.True(stopper.Join(5000));
        }

        [Fact]
        public void Invalid_starts_go_to_the_default_list()
        {
            List<string> fired = new List<string>();
            TimerEntry entry = new TimerEntry { handler = (cb, tmr) => { lock (fired) fired.Add((string)cb); }, handlerCb = "x" };
            TimerEntry.TMR_List list = new TimerEntry.TMR_List();

            entry.start(null, 1);     // no default list yet: nothing is scheduled
            Thread.Sleep(1500);
            lock (fired) Assert.Empty(fired);

            // The default list is static state shared by every TimerEntry, hence the finally that
            // deletes it.
            TimerEntry.CreateDefaultList();
            try
            {
                entry.start(list, 0);  // a non-positive time moves it to the default list
                Thread.Sleep(1500);
                lock (fired) Assert.Equal(new[] { "x" }, fired);
                Assert.Empty(list);
            }
            finally { TimerEntry.DeleteDefaultList(); }
        }

        [Fact]
        public void Schedule_runs_once_inside_its_window()
        {
            int runs = 0;
            object got = null;
            DateTime at = DateTime.Now.AddSeconds(3);
            // The target is three seconds ahead, given as hour, minute and second: no run at 1.5 s
            // and exactly one by 5.5 s; the callback runs on another thread, hence Interlocked.
            schedule daily = new schedule(arg => { Interlocked.Increment(ref runs); got = arg; }, "tarea", at.Hour, at.Minute, at.Second);
            Thread.Sleep(1500);
            Assert.Equal(0, runs);
            Thread.Sleep(4000);
            Assert.Equal(1, runs);
            Assert.Equal("tarea", got);

            Thread stopper = new Thread(daily.stop);
            stopper.Start();
            Assert.True(stopper.Join(5000));
        }
    }
}
