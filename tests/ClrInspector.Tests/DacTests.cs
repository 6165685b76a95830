/*
 * Runs the Dac against the shared live process from the fixture. Each test first points the
 * environment at a target description file, then checks the thread stacks, sync-block ownership
 * and deadlock cycles that ConstructThreadStacks reports, or checks that the inspection throws.
 */
using System;
using System.Linq;

using Xunit;

namespace ClrInspector.Tests
{
    public class DacTests : IClassFixture<TargetProcess>
    {
        private readonly TargetProcess r_target;

        public DacTests(TargetProcess target)
        {
            r_target = target;
        }

        /// <summary>
        /// Describe is called before the Dac is created so that the inspection uses that
        /// description; the Dac is disposed as soon as the stacks are built.
        /// </summary>
        private ThreadStackManager Inspect(string description)
        {
            TargetProcess.Describe(description);
            using (Dac dac = new Dac(r_target.r_process))
            {
                return dac.ConstructThreadStacks();
            }
        }

        [Fact]
        public void ConstructThreadStacksFindsTheMonitorCycle()
        {
            ThreadStackManager tsm = Inspect("managed-deadlock.xml");

            Assert.Equal(new UInt32[] { 1, 2, 3 }, tsm.ThreadStacks.Select(t => t.CorThreadId));
            Assert.Equal(new Int32[] { 2, 1, 1 }, tsm.ThreadStacks.Select(t => t.Frames.Count));
            Assert.Equal("Demo.exe", tsm.ThreadStacks[0].Frames[0].ModuleName);
            Assert.Equal(new UInt64[] { 1, 0x1000 }, tsm.ThreadStacks[0].SyncBlockObjectsOwned);
            // Thread 1 waits on 0x2000 and thread 2 waits on 0x1000, which thread 1 owns, so those
            // two threads make up the single cycle checked below; thread 3 reports 0.
            Assert.Equal(new UInt64[] { 0x2000, 0x1000, 0 }, tsm.ThreadStacks.Select(t => t.SyncBlockObjectWaitedOn));
            Assert.Equal(new string[] { "Demo.Accounts", "Demo.Ledger", "Demo.Cache" },
                         new UInt64[] { 0x1000, 0x2000, 0x3000 }.Select(tsm.GetOwnedName));
            DeadLock deadLock = Assert.Single(tsm.DeadLocks);
            Assert.Equal(new UInt32[] { 1, 2 }, deadLock.Items.Select(i => i.Stack.CorThreadId));
        }

        [Fact]
        public void DacThrowsWhenTheTargetLacksTheRuntimeModule()
        {
            TargetProcess.Describe("missing-module.xml");

            // The constructor itself throws here, before any stacks are built.
            Assert.Throws<ArgumentException>(() => new Dac(r_target.r_process));
        }

        [Fact]
        public void CycleIsReportedOnceAndNotAgainFromAChainRunningIntoIt()
        {
            ThreadStackManager tsm = Inspect("managed-cycle3.xml");

            DeadLock deadLock = Assert.Single(tsm.DeadLocks);
            // The three-thread cycle appears once, listed as threads 1, 2 and 3.
            Assert.Equal(new UInt32[] { 1, 2, 3 }, deadLock.Items.Select(i => i.Stack.CorThreadId));
        }

        [Fact]
        public void WaitOnAnUnownedObjectEndsItsChainAndOtherCyclesAreStillFound()
        {
            ThreadStackManager tsm = Inspect("managed-unowned-wait.xml");

            DeadLock deadLock = Assert.Single(tsm.DeadLocks);
            Assert.Equal(new UInt32[] { 2, 3 }, deadLock.Items.Select(i => i.Stack.CorThreadId));
        }

        [Fact]
        public void InconsistentWaitsThrow()
        {
            // The exception may come from either creating the Dac or ConstructThreadStacks,
            // because the whole Inspect call is asserted.
            Assert.Throws<ArgumentException>(() => Inspect("managed-two-waits.xml"));
        }
    }
}
