/*
 * Tests ThreadService<T> and AsyncConrdinator. It checks that a background timer drops work items
 * from S_Task once they end, and that grouped control threads can be stopped by group name or by
 * thread. It also checks that a creation call blocks until its thread finishes, and that the
 * coordinator admits one caller at a time. Each fact uses its own job type because each closed
 * ThreadService<T> has its own static S_Task and S_Thread, so facts never see each other's
 * entries.
 */
using System;
using System.Threading;
using U.Thread;
using Xunit;

namespace U.Thread.Tests
{
    public class ThreadServiceTests
    {
        /// <summary>
        /// These empty marker types only pick a ThreadService&lt;T&gt; instantiation, and the test
        /// delegates ignore the instances passed to them.
        /// </summary>
        private class TaskJob { }
        private class ControlJob { }
        private class JoinJob { }
        private class StressJob { }

        [Fact]
        public void InstanceRunsTheWorkItemAndTheTimerDropsItOnceEnded()
        {
            var ran = new ManualResetEventSlim();
            // The next assertion expects the ThreadFact to be in S_Task as soon as Instance
            // returns.
            ThreadFact<TaskJob> fact = ThreadService<TaskJob>.Instance(o => ran.Set(), new TaskJob(), "g");
            Assert.Contains(fact, ThreadService<TaskJob>.S_Task);
            Assert.True(ran.Wait(5000));
            // The timer removes ended items, not the work item itself, so this polls every 100 ms
            // for up to 10 s instead of checking once.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (ThreadService<TaskJob>.S_Task.Contains(fact) && DateTime.Now < end)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.DoesNotContain(fact, ThreadService<TaskJob>.S_Task);
        }

        [Fact]
        public void TasksAddedFromSeveralThreadsWhileTheTimerCleansUpAreAllDroppedOnceEnded()
        {
            // An exception on a worker thread would not fail the fact by itself, so any exception
            // from Instance is kept here, and a later one overwrites an earlier one.
            Exception error = null;
            DateTime stop = DateTime.Now.AddSeconds(2.5);
            var adders = new System.Threading.Thread[4];
            for (int i = 0; i < adders.Length; i++)
            {
                // Four threads call Instance in a tight loop for 2.5 s, so their additions to
                // S_Task overlap the timer's removals.
                adders[i] = new System.Threading.Thread(() =>
                {
                    try
                    {
                        while (DateTime.Now < stop) ThreadService<StressJob>.Instance(o => { }, null, "g");
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                });
                adders[i].Start();
            }
            foreach (var adder in adders) adder.Join();
            Assert.Null(error);
            DateTime end = DateTime.Now.AddSeconds(10);
            // Every delegate is empty, so all entries end quickly, and the set must drain to zero
            // within 10 s.
            while (ThreadService<StressJob>.S_Task.Count > 0 && DateTime.Now < end)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Empty(ThreadService<StressJob>.S_Task);
        }

        [Fact]
        public void StopTaskOfAGroupStopsAndForgetsEachOfItsThreads()
        {
            // This waits for both "stop" loops to signal, so StopTask runs only once both threads
            // are inside their delegates.
            var started = new CountdownEvent(2);
            Action<ControlJob> loop = o => { started.Signal(); while (true) System.Threading.Thread.Sleep(20); };
            ThreadControl<ControlJob> a = ThreadService<ControlJob>.InstanceControl(loop, new ControlJob(), "stop");
            ThreadControl<ControlJob> b = ThreadService<ControlJob>.InstanceControl(loop, new ControlJob(), "stop");
            // A loop in another group shows that StopTask filters by GroupName, and the last line
            // stops it so it does not outlive the fact.
            ThreadControl<ControlJob> other = ThreadService<ControlJob>.InstanceControl(o => { while (true) System.Threading.Thread.Sleep(20); }, new ControlJob(), "keep");
            Assert.True(a.thread.IsBackground);
            Assert.True(started.Wait(5000));

            // The IsAlive checks come straight after this call, so StopTask must return only after
            // both threads have ended and been removed from S_Thread.
            ThreadService<ControlJob>.StopTask("stop");

            Assert.False(a.thread.IsAlive);
            Assert.False(b.thread.IsAlive);
            Assert.DoesNotContain(ThreadService<ControlJob>.S_Thread, t => t.GroupName == "stop");
            Assert.True(other.thread.IsAlive);
            ThreadService<ControlJob>.StopTask("keep");
        }

        [Fact]
        public void StopTaskOfAThreadStopsAnotherThreadAndLetsAThreadStoppingItselfGoOn()
        {
            var other = new System.Threading.Thread(() => { while (true) System.Threading.Thread.Sleep(20); });
            other.Start();
            ThreadService<ControlJob>.StopTask(other);
            Assert.False(other.IsAlive);

            bool wentOn = false;
            // Stopping the current thread must return normally, because wentOn is set only if
            // execution goes past the call.
            var self = new System.Threading.Thread(() => { ThreadService<ControlJob>.StopTask(System.Threading.Thread.CurrentThread); wentOn = true; });
            self.Start();
            self.Join();
            Assert.True(wentOn);
        }

        [Fact]
        public void CreateJoinThreadReturnsOnlyAfterItsThreadHasFinished()
        {
            bool done = false;
            // Nothing waits here, so done is true only if CreateJoinThread blocks until the 300 ms
            // delegate completes.
            ThreadService<JoinJob>.CreateJoinThread(o => { System.Threading.Thread.Sleep(300); done = true; }, new JoinJob(), "join");
            Assert.True(done);
        }

        [Fact]
        public void AsyncConrdinatorLetsTheFirstEnterThroughAndBlocksASecondUntilLeave()
        {
            var coordinator = new AsyncConrdinator();
            coordinator.Enter();
            var second = new ManualResetEventSlim();
            var t = new System.Threading.Thread(() => { coordinator.Enter(); second.Set(); });
            t.Start();
            // Waiting 300 ms without the signal shows that the second Enter is held while the
            // first caller has not left.
            Assert.False(second.Wait(300));
            coordinator.Leave();
            Assert.True(second.Wait(5000));
            coordinator.Leave();
        }
    }
}
