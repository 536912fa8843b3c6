/*
 * Runs the queue contract against queues opened through TestWorker.OpenQueue, which reads the
 * settings file that TestWorker.Queue writes. GetMessage hands out the oldest message not yet
 * handed out, and only DeleteMessage with that hand-out's PreId and PopReceipt removes it. It also
 * checks expiry, the size limit and errors for unknown queues or types.
 */
using MIROLIX.Flux.Queues;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace BackEnd.Tests
{
    public class QueueManagerTests
    {
        [Theory]
        [InlineData("FileSystem")]
        [InlineData("Memory")]
        public void QueueHandsOutOldestFirstAndEachMessageOnce(string queueType)
        {
            using (TestWorker worker = new TestWorker())
            {
                IQueue queue = worker.OpenQueue(worker.Queue("q", queueType));

                for (int i = 1; i <= 3; i++)
                    TestWorker.Assert(queue.AddMessage(new FluxMessage { Id = "m" + i, Body = new Dictionary<string, object> { { "N", i } } }));

                FluxMessage first = queue.GetMessage();
                Assert.Equal("m1", first.Id);
                // The number was stored as an int and comes back as a long.
                Assert.Equal(1L, ((Dictionary<string, object>)first.Body)["N"]);
                TestWorker.Assert(queue.DeleteMessage(first.PreId, first.PopReceipt));
                // A second delete with the same receipt reports an error.
                Assert.True(queue.DeleteMessage(first.PreId, first.PopReceipt).HasError);

                // handed out and not deleted: not handed out again
                FluxMessage second = queue.GetMessage();
                Assert.Equal("m2", second.Id);
                // Drain skips m2, which was handed out but not deleted, and then deletes m3.
                Assert.Equal(new[] { "m3" }, TestWorker.Drain(queue).ConvertAll(m => m.Id).ToArray());
                TestWorker.Assert(queue.DeleteMessage(second.PreId, second.PopReceipt));
                // Once m2 is deleted the queue is empty, and GetMessage returns null.
                Assert.Null(queue.GetMessage());
            }
        }

        [Fact]
        public void ExpiredMessageIsNotHandedOutAndOversizedOneIsRefused()
        {
            using (TestWorker worker = new TestWorker())
            {
                // extraJson is pasted inside the settings object after Location, so it starts with
                // a comma. Here messages expire after 0.3 seconds and the size limit is 200.
                IQueue queue = worker.OpenQueue(worker.Queue("q", "FileSystem", ",\"ExpirationTimeout\":\"00:00:00.3\",\"MaxMessageSize\":200"));

                TestWorker.Assert(queue.AddMessage(new FluxMessage { Id = "old", Body = "x" }));
                // A 200-character body is refused under MaxMessageSize 200 through the result,
                // without a throw.
                Assert.True(queue.AddMessage(new FluxMessage { Id = "big", Body = new string('x', 200) }).HasError);
                // 500 ms is past the 300 ms expiration of old, so new is the first message handed
                // out.
                Thread.Sleep(500);
                TestWorker.Assert(queue.AddMessage(new FluxMessage { Id = "new", Body = "x" }));

                Assert.Equal("new", queue.GetMessage().Id);
            }
        }

        [Fact]
        public void UnknownQueueAndUnknownQueueTypeAreErrors()
        {
            using (TestWorker worker = new TestWorker())
            {
                QueueManager queues = worker.Queues();
                // A name with no settings file is an error.
                Assert.True(queues.AddQueue(worker.Name + "none").HasError);

                var result = queues.AddQueue(worker.Queue("azure", "AzureCloud"));
                Assert.True(result.HasError);
                Assert.Contains("AzureCloud", result.Exception.Message);
                // an earlier failed load does not fail the next one
                TestWorker.Assert(queues.AddQueue(worker.Queue("mem", "Memory")));
                // Only the queue that loaded is kept in Queues.
                Assert.Equal(new[] { worker.Name + "mem" }, new List<string>(queues.Queues.Keys).ToArray());
            }
        }
    }
}
