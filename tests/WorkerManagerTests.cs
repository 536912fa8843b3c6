/*
 * Tests drive a WorkerManager through the TestWorker fixture. Each test declares queues and
 * threads as settings dictionaries, starts the manager, and adds messages to the input queue. It
 * then forces thread runs with WorkerRequestType requests instead of waiting on schedules, and
 * drains the target queues to check where each message went. Further tests check which threads get
 * loaded or dropped when settings change, and how Process.GetSchedule turns schedule settings into
 * intervals.
 */
using MIROLIX.Flux;
using MIROLIX.Flux.Configuration;
using MIROLIX.Flux.Queues;
using MIROLIX.Flux.Runtime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class WorkerManagerTests
    {
        /// <summary>
        /// Pairs consecutive arguments as body keys and values, so ("m3", "Kind", "A") gives Body
        /// {Kind: A}. An odd count throws at keysAndValues[i + 1], and a repeated key throws in
        /// Dictionary.Add.
        /// </summary>
        private static FluxMessage Message(string id, params string[] keysAndValues)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            for (int i = 0; i < keysAndValues.Length; i += 2)
                body.Add(keysAndValues[i], keysAndValues[i + 1]);
            return new FluxMessage { Id = id, Body = body };
        }

        /// <summary>
        /// Keeps queue order, so Assert.Equal on the result checks both which messages arrived and
        /// in what order.
        /// </summary>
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
                // Routing conditions map a queue name to a list of property tests: Kind=A goes to
                // outA and Kind=B to outB. A message without Kind, such as m4, matches neither.
                worker.Thread("1", input, error, "{\"" + outA + "\":[{\"PropertyName\":\"Kind\",\"EqualValue\":\"A\"}],\"" + outB + "\":[{\"PropertyName\":\"Kind\",\"EqualValue\":\"B\"}]}");
                List<MessageToWorkerEventArgs> notified = new List<MessageToWorkerEventArgs>();
                // The handler is attached before any message is added, so the Notify message
                // raised during the forced run is captured.
                worker.Start().OnMessageToWorker += (sender, e) => notified.Add(e);
                IQueue inQueue = worker.OpenQueue(input);

                TestWorker.Assert(inQueue.AddMessage(Message("m1", "Kind", "A")));
                TestWorker.Assert(inQueue.AddMessage(Message("m2", "Kind", "B")));
                TestWorker.Assert(inQueue.AddMessage(Message("m3", "Kind", "A", "Action", "Forward", "QueueName", side)));
                TestWorker.Assert(inQueue.AddMessage(Message("m4", "Action", "Notify")));
                // Runs thread 1 right away rather than on its schedule; the test only continues if
                // the response code is OK.
                Assert.Equal("OK", (string)worker.Request(WorkerRequestType.ForceExecutionThread, "IdThread", "1")["ResponseCode"]);

                // One forced run has consumed all four messages.
                Assert.Null(inQueue.GetMessage());
                Assert.Equal(new[] { "m1", "m3" }, Ids(worker.Drain(outA)));
                Assert.Equal(new[] { "m2" }, Ids(worker.Drain(outB)));
                // m3 reaches outA through its Kind and also puts a separate "-fwd" message in the
                // queue named by its QueueName.
                Assert.Equal(new[] { "m3-fwd" }, Ids(worker.Drain(side)));
                Assert.Equal("m4", Assert.Single(notified).Message.Id);
                Assert.Empty(worker.Drain(error));

                // a refused message goes to the error queue once and does not hold up the next one
                TestWorker.Assert(inQueue.AddMessage(Message("m5", "Kind", "A", "Action", "Refuse")));
                TestWorker.Assert(inQueue.AddMessage(Message("m6", "Kind", "A")));
                // The second run gives m5 a chance to land in the error queue a second time; the
                // assertions below expect it there exactly once.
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
                // Thread 1 uses a boolean true, while thread 3 uses the string "0", which the
                // assertions expect to count as enabled.
                worker.Thread("1", null, null, null)["IsDisabled"] = true;
                worker.Thread("2", null, null, null)["ProcessClassName"] = "BackEnd.Tests.Missing";
                worker.Thread("3", null, null, null)["IsDisabled"] = "0";
                worker.Thread("4", null, null, null)["AssemblyLocation"] = "Missing.dll";
                worker.WorkerSettings["ReportStatusInterval"] = 0;
                WorkerManager manager = worker.Start();

                Assert.False(manager.ProcessThreadList.ContainsKey("1"));
                Assert.False(manager.ProcessThreadList["2"].IsLoaded);
                Assert.True(manager.ProcessThreadList["3"].IsLoaded);
                Assert.False(manager.ProcessThreadList["4"].IsLoaded);
                // At least one failed load must be logged as an Error event from
                // ThreadSettings.InstanceConstructor().
                Assert.Contains(worker.Events, e => e.EventType == "Error" && e.ClassEvent == "ThreadSettings.InstanceConstructor()");

                // updated settings: a thread that failed to load stays so, disabled ones are not run
                foreach (string idThread in new[] { "2", "3", "4" })
                    worker.Threads[idThread]["ProcessDateTime"] = "2026-06-01T00:00:00";
                worker.Threads["3"]["IsDisabled"] = "1";
                worker.Threads["4"]["IsDisabled"] = true;
                // ChangeSettings takes the whole thread dictionary as JSON and reports per-section
                // counts in ResponseDescription.
                Assert.Equal("ChangeSettings Status: Worker=0, Thread=2, Queue=0", (string)worker.Request(WorkerRequestType.ChangeSettings, "ThreadSettings", JsonConvert.SerializeObject(worker.Threads))["ResponseDescription"]);
                Assert.Equal("OK", (string)worker.Request(WorkerRequestType.CheckAndApplySettings)["ResponseCode"]);
                // After CheckAndApplySettings, threads 3 and 4, now disabled, are removed, while
                // thread 2 stays listed but still unloaded.
                Assert.Equal(new[] { "2" }, manager.ProcessThreadList.Keys.ToArray());
                Assert.False(manager.ProcessThreadList["2"].IsLoaded);
                Assert.False(manager.ProcessLogList.ContainsKey("1"));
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
            // A requested 1-second repeat is raised to 3, giving Interval = 3 × 1000 = 3000 ms,
            // while Every stays 1.
            Assert.Equal(3, schedule.DailyEvery);
            Assert.Equal(1, schedule.Every);
            Assert.Equal(3000, schedule.Interval);
        }

        [Fact]
        public void OnceAtScheduleWaitsFromWhenItStartsUntilItsTime()
        {
            Dictionary<string, object> settings = new TestWorker().Thread("1", null, null, null);
            TimeSpan onceAt = DateTime.Now.TimeOfDay.Add(TimeSpan.FromHours(1));
            settings["ScheduleFrequencyOnceAt"] = onceAt.ToString();
            Schedule schedule = Process.GetSchedule(settings);

            // With a 1.5 s sleep, an interval measured from GetSchedule would be about 1500 ms too
            // long and fall outside the range checked below. Only an interval measured at Start
            // passes.
            System.Threading.Thread.Sleep(1500);
            double untilOnceAt = onceAt.Subtract(DateTime.Now.TimeOfDay).TotalMilliseconds;
            schedule.Start();
            schedule.Stop();

            // If one hour is left at measurement, untilOnceAt ≈ 3,600,000 ms, and Interval must
            // lie in [untilOnceAt − 1000, untilOnceAt].
            Assert.InRange(schedule.Interval, untilOnceAt - 1000, untilOnceAt);
        }
    }
}
