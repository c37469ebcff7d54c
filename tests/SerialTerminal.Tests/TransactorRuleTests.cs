/*
 * Tests SerialTransactor and FixedSizedQueue directly, without the terminal program. Each
 * transactor test starts unit A on COM7 and opens the COM7 link in the helper's folder. They check
 * retries, reading a table until a read times out, and that a per-call timeout option holds for
 * one call only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CyvoLor.Tests
{
    public class TransactorRuleTests
    {
        [Fact]
        public void TransactRetriesThenThrowsATimeoutThatCountsTheFailures()
        {
            using var terminal = new Terminal();
            terminal.Device("COM7", "A", 19200);
            // Opens the COM7 link that Device made in the helper's folder.
            using var transactor = new SerialTransactor(Path.Combine(terminal.Folder, "COM7"));
            // No unit B answers, and the third argument allows three attempts, so the message
            // counts 3 failures.
            var error = Assert.Throws<TimeoutException>(() => transactor.Transact("B", null, 3));
            Assert.EndsWith("Failures: 3", error.Message);
            // The transactor still works after the failed call.
            Assert.Equal("UNIT A READY @ 19200", transactor.Transact("A"));
        }

        [Fact]
        public void TransactTableReadsLinesUntilAReadTimesOut()
        {
            using var terminal = new Terminal();
            terminal.Device("COM7", "A", 19200);
            using var transactor = new SerialTransactor(Path.Combine(terminal.Folder, "COM7"));
            Assert.Equal(new[] { "M0=IDLE", "M1=RUN", "M2=STOP" }, transactor.TransactTable("A??M*"));
            // No unit B replies, so the first read times out and the table is empty.
            Assert.Empty(transactor.TransactTable("B??M*"));
        }

        [Fact]
        public void CustomTimeoutHoldsForTheReadAndIsRestoredAfter()
        {
            using var terminal = new Terminal();
            terminal.Device("COM7", "A", 19200);
            using var transactor = new SerialTransactor(Path.Combine(terminal.Folder, "COM7"), timeout: 3000);
            // 60 ms for this call, against the transactor's 3000 ms.
            var options = new List<ITransactionOptions> { new CustomTimeoutTransactionOptions(transactor, TimeSpan.FromMilliseconds(60)) };
            var watch = Stopwatch.StartNew();
            Assert.Throws<TimeoutException>(() => transactor.Transact("B", options, 1));
            // Finishing under 1000 ms shows that the read waited 60 ms, not 3000.
            Assert.True(watch.ElapsedMilliseconds < 1000, $"The read waited {watch.ElapsedMilliseconds} ms.");
            // The 3000 ms timeout is back even though the call threw.
            Assert.Equal(3000, transactor.Timeout);
            Assert.Equal("UNIT A READY @ 19200", transactor.Transact("A", options));
            Assert.Equal(3000, transactor.Timeout);
        }

        [Fact]
        public void FixedSizedQueueKeepsOnlyTheNewestItems()
        {
            var queue = new FixedSizedQueue<int>(25);
            for (var i = 1; i <= 30; i++)
                queue.Enqueue(i);
            // 30 items go into a queue of size 25, so 1 to 5 drop out and 6 to 30 remain, oldest
            // first.
            Assert.Equal(Enumerable.Range(6, 25), queue.ToArray());
        }
    }
}
