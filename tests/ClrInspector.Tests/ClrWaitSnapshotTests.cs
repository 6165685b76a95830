/*
 * Tests ClrWaitSnapshot.ConstructThreadStacks against described targets. Each test sets a
 * description through TargetProcess.Describe, either by naming a stored file or by building the
 * XML itself, before it inspects the process held by the shared fixture. The tests check the wait
 * cycle, suspect chain and unowned object found in a stored description. They also check how a
 * block's wait type decides whether a cycle stays a thread deadlock, and that entries spread past
 * one 63-entry block all come back. The last test checks that an ended process yields an
 * exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using UnmanagedInspector;
using Xunit;

namespace ClrInspector.Tests
{
    public class ClrWaitSnapshotTests : IClassFixture<TargetProcess>
    {
        /// <summary>
        /// xUnit creates one TargetProcess for the whole class and shares it with every test here,
        /// so the tests differ only in the description they set.
        /// </summary>
        private readonly TargetProcess r_target;

        public ClrWaitSnapshotTests(TargetProcess target)
        {
            r_target = target;
        }

        private UnmanagedInspector.ThreadStackManager Inspect()
        {
            return new ClrWaitSnapshot(r_target.r_process).ConstructThreadStacks();
        }

        [Fact]
        public void ConstructThreadStacksFindsTheWaitCycle()
        {
            TargetProcess.Describe("native-deadlock.xml");

            UnmanagedInspector.ThreadStackManager tsm = Inspect();

            WaitDeadLock deadLock = Assert.Single(tsm.ThreadDeadLocks);
            Assert.Same(deadLock, Assert.Single(tsm.WaitDeadLocks));
            // The items are sorted by waiting thread id, so the check does not depend on where the
            // cycle starts: 4201 waits on 0x8200, which 4202 owns, and 4202 waits on 0x8100, which
            // 4201 owns.
            Assert.Equal(new Int64[][] { new Int64[] { 4201, 0x8200, 4202 }, new Int64[] { 4202, 0x8100, 4201 } },
                         deadLock.Items.Select(i => new Int64[] { i.WaitingThread.OsThreadId, i.CurrentObject.Address, i.OwningThread.OsThreadId })
                                       .OrderBy(i => i[0]));
            WaitDeadLockItem suspect = Assert.Single(Assert.Single(tsm.SuspectWaitBlockChains).Items);
            Assert.Equal(new Int64[] { 4204, 0x8500, 4205 },
                         new Int64[] { suspect.WaitingThread.OsThreadId, suspect.CurrentObject.Address, suspect.OwningThread.OsThreadId });
            WaitObject unowned = Assert.Single(tsm.UnownedObjects);
            Assert.Equal(0x8300, unowned.Address);
            // The handles are expected in this order, so the order in which ObjectMap enumerates
            // its values matters to this check.
            Assert.Equal(new Int64[] { 0x44, 0x48, 0x4c, 0x54 }, tsm.ObjectMap.Values.Select(o => o.Handle));
            Assert.Equal("demo!TransferA", tsm.ThreadStackMap[4201].StackFrames[1].FunctionName);
            Assert.All(tsm.ThreadStackMap.Values, ts => Assert.NotEmpty(ts.StackFrames));
        }

        [Fact]
        public void ThreadsTheKernelDoesNotListKeepTheirStacks()
        {
            TargetProcess.Describe("native-deadlock.xml");

            // Thread 4206 has a stack in the description but no kernel thread entry; it must still
            // appear, with KTrhead at -1 and no owned objects.
            UnmanagedInspector.ThreadStack unlisted = Inspect().ThreadStackMap[4206];

            Assert.Equal(-1, unlisted.KTrhead);
            Assert.Empty(unlisted.OwnedObjects);
        }

        /// <summary>
        /// Each row pairs a wait type with the expected counts: WaitAny gives no thread deadlock
        /// and a loop count of 3, WaitAll gives one thread deadlock and a loop count of 2, and both
        /// keep exactly one wait deadlock.
        /// </summary>
        [Theory]
        [InlineData("WaitAny", 0, 3)]
        [InlineData("WaitAll", 1, 2)]
        public void ThreadThatCanWakeBreaksTheCycle(string waitType, Int32 deadLocks, Int32 loopCount)
        {
            XElement target = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Targets", "native-deadlock.xml"));
            XElement kernel = target.Element("kernel");
            kernel.Elements("waitBlock").First().SetAttributeValue("waitType", waitType);
            // The added block makes thread 0x9100 also wait on 0x8300, the object that the first
            // test finds unowned.
            kernel.Add(new XElement("waitBlock", new XAttribute("address", "0xa101"), new XAttribute("objectAddress", "0x8300"),
                                    new XAttribute("threadAddress", "0x9100"), new XAttribute("waitType", waitType)));
            TargetProcess.Describe(target);

            UnmanagedInspector.ThreadStackManager tsm = Inspect();

            Assert.Single(tsm.WaitDeadLocks);
            Assert.Equal(deadLocks, tsm.ThreadDeadLocks.Count);
            Assert.Equal(loopCount, tsm.LoopCount);
        }

        [Fact]
        public void EntriesPastOneBlockAllComeBack()
        {
            XElement kernel = new XElement("kernel",
                new XElement("thread", new XAttribute("address", 0x9100), new XAttribute("id", 5001)),
                new XElement("thread", new XAttribute("address", 0x9200), new XAttribute("id", 5002)));
            XElement waiter = new XElement("stack", new XAttribute("osThreadId", 5001));
            // 70 entries of each kind overflow a 63-entry block, so the last 7 land in a second
            // block reached through the first block's link.
            for (Int32 i = 0; i < 70; i++)
            {
                // Object i gets address 0x10000 + 16 i and handle 4 i + 4; for example, i = 69
                // gives 0x10450 and 280.
                Int32 objectAddress = 0x10000 + i * 0x10;
                // Every object is owned by thread 0x9200 (id 5002) and every wait block has thread
                // 0x9100 (id 5001) waiting, which the counts for 5001 and 5002 below check.
                kernel.Add(new XElement("object", new XAttribute("address", objectAddress), new XAttribute("name", "Object" + i)),
                           new XElement("handle", new XAttribute("handle", 4 * i + 4), new XAttribute("object", objectAddress)),
                           new XElement("owned", new XAttribute("object", objectAddress), new XAttribute("thread", 0x9200)),
                           new XElement("thread", new XAttribute("address", 0x30000 + i), new XAttribute("id", 6000 + i)),
                           new XElement("waitBlock", new XAttribute("address", 0x20000 + i * 0x10), new XAttribute("objectAddress", objectAddress),
                                        new XAttribute("threadAddress", 0x9100), new XAttribute("waitType", "WaitAny")));
                waiter.Add(new XElement("frame", new XAttribute("functionName", "f" + i), new XAttribute("frameNumber", i)));
            }
            TargetProcess.Describe(new XElement("target", kernel, waiter, new XElement("stack", new XAttribute("osThreadId", 5002))));

            UnmanagedInspector.ThreadStackManager tsm = Inspect();

            // Names and handles must come back in entry order across the block boundary at entry
            // 63.
            Assert.Equal(Enumerable.Range(0, 70).Select(i => "Object" + i), tsm.ObjectMap.Values.Select(o => o.Name));
            Assert.Equal(Enumerable.Range(0, 70).Select(i => (Int64)(4 * i + 4)), tsm.ObjectMap.Values.Select(o => o.Handle));
            // The 2 named threads plus the 70 from the loop, ids 6000 to 6069, give 72 entries.
            Assert.Equal(72, tsm.ThreadAddressToIdMap.Count);
            Assert.Equal(70, tsm.ThreadStackMap[5001].WaitBlocks.Count);
            Assert.Equal(70, tsm.ThreadStackMap[5002].OwnedObjects.Count);
            Assert.Equal(Enumerable.Range(0, 70).Select(i => "f" + i), tsm.ThreadStackMap[5001].StackFrames.Select(f => f.FunctionName));
        }

        [Fact]
        public void KernelWaitStateOfAnEndedProcessCannotBeHad()
        {
            TargetProcess.Describe("native-deadlock.xml");
            // Starts a short-lived process and waits for it to end, so that its id no longer names
            // a running process.
            Process ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            ended.WaitForExit();

            // Assert.Throws<Exception> passes only when the exception's type is exactly Exception;
            // a subclass such as the InvalidOperationException that the running check throws fails
            // the test.
            Exception e = Assert.Throws<Exception>(() => new ClrWaitSnapshot(ended).ConstructThreadStacks());

            Assert.Contains("cannot be had", e.Message);
            Assert.Contains("not running", e.Message);
        }
    }
}
