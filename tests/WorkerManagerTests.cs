using MIROLIX.Flux;
using MIROLIX.Flux.Configuration;
using MIROLIX.Flux.Queues;
using MIROLIX.Flux.Runtime;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class WorkerManagerTests
    {
        private static FluxMessage Message(string id, params string[] keysAndValues)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            for (int i = 0; i < keysAndValues.Length; i += 2)
                body.Add(keysAndValues[i], keysAndValues[i + 1]);
            return new FluxMessage { Id = id, Body = body };
        }

        private static string[] Ids(List<FluxMessage> messages)
        {
            return messages.Select(m => m.Id).ToArray();
        }

        [Fact]
        public void MessagesFlowFromTheInputQueueThroughThePlugInToTheQueuesTheirConditionsPick()
        {
            using (TestWorker worker = new TestWorker())
            {
                string input = worker.Queue("in", "FileSystem", ",\"ParametersDataType\":\"json\",\"ParametersJSONData\":\"{\\\"AutoRefresh\\\":true}\"");
                string error = worker.Queue("err"), outA = worker.Queue("outA"), outB = worker.Queue("outB"), side = worker.Queue("side");
                worker.Thread("1", input, error, "{\"" + outA + "\":[{\"PropertyName\":\"Kind\",\"EqualValue\":\"A\"}],\"" + outB + "\":[{\"PropertyName\":\"Kind\",\"EqualValue\":\"B\"}]}");
                List<MessageToWorkerEventArgs> notified = new List<MessageToWorkerEventArgs>();
                worker.Start().OnMessageToWorker += (sender, e) => notified.Add(e);
                IQueue inQueue = worker.OpenQueue(input);

                TestWorker.Assert(inQueue.AddMessage(Message("m1", "Kind", "A")));
                TestWorker.Assert(inQueue.AddMessage(Message("m2", "Kind", "B")));
                TestWorker.Assert(inQueue.AddMessage(Message("m3", "Kind", "A", "Action", "Forward", "QueueName", side)));
                TestWorker.Assert(inQueue.AddMessage(Message("m4", "Action", "Notify")));
                Assert.Equal("OK", (string)worker.Request(WorkerRequestType.ForceExecutionThread, "IdThread", "1")["ResponseCode"]);

                Assert.Null(inQueue.GetMessage());
                Assert.Equal(new[] { "m1", "m3" }, Ids(worker.Drain(outA)));
                Assert.Equal(new[] { "m2" }, Ids(worker.Drain(outB)));
                Assert.Equal(new[] { "m3-fwd" }, Ids(worker.Drain(side)));
                Assert.Equal("m4", Assert.Single(notified).Message.Id);
                Assert.Empty(worker.Drain(error));

                // a refused message goes to the error queue once and does not hold up the next one
                TestWorker.Assert(inQueue.AddMessage(Message("m5", "Kind", "A", "Action", "Refuse")));
                TestWorker.Assert(inQueue.AddMessage(Message("m6", "Kind", "A")));
                Assert.Equal("OK", (string)worker.Request(WorkerRequestType.ForceExecutionThread, "IdThread", "1")["ResponseCode"]);
                Assert.Equal("OK", (string)worker.Request(WorkerRequestType.ForceExecutionThread, "IdThread", "1")["ResponseCode"]);

                Assert.Equal(new[] { "m5" }, Ids(worker.Drain(error)));
                Assert.Equal(new[] { "m6" }, Ids(worker.Drain(outA)));
            }
        }

        [Fact]
        public void DisabledThreadAndThreadWhoseClassCannotBeCreatedAreNotLoaded()
        {
            using (TestWorker worker = new TestWorker())
            {
                worker.Thread("1", null, null, null)["IsDisabled"] = true;
                worker.Thread("2", null, null, null)["ProcessClassName"] = "BackEnd.Tests.Missing";
                worker.Thread("3", null, null, null);
                WorkerManager manager = worker.Start();

                Assert.False(manager.ProcessThreadList.ContainsKey("1"));
                Assert.False(manager.ProcessThreadList["2"].IsLoaded);
                Assert.True(manager.ProcessThreadList["3"].IsLoaded);
                Assert.Contains(worker.Events, e => e.EventType == "Error" && e.ClassEvent == "ThreadSettings.InstanceConstructor()");
            }
        }

        [Fact]
        public void SecondsScheduleRunsEveryThreeSecondsAtLeastAndKeepsItsDays()
        {
            Dictionary<string, object> settings = new TestWorker().Thread("1", null, null, null);
            settings["ScheduleFrequencyDailyType"] = "Seconds";
            settings["ScheduleFrequencyEvery"] = 1;

            Schedule schedule = Process.GetSchedule(settings);

            Assert.Equal(Schedule.DailyFrequencyType.Seconds, schedule.DailyFrequency);
            Assert.Equal(3, schedule.DailyEvery);
            Assert.Equal(1, schedule.Every);
            Assert.Equal(3000, schedule.Interval);
        }
    }
}
