/*
 * Exercises a worker's control requests end to end: each test builds a worker with TestWorker,
 * starts it, and talks to its port through WorkerClient, asserting on the ResponseCode,
 * ResponseDescription and Parameters of the JSON replies. The first test runs a normal sequence on
 * one connection, from queueing a message and forcing a thread to reading stats and writing stats
 * files. The second sends requests that cannot be done and checks how each is refused. The third
 * changes, saves and reloads settings, and finally moves the worker to a new port.
 */
using MIROLIX.Flux.Configuration;
using MIROLIX.Flux.Queues;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BackEnd.Tests
{
    public class ControlRequestTests
    {
        [Fact]
        public void WorkerAnswersControlRequestsOnOneConnection()
        {
            using (TestWorker worker = new TestWorker())
            {
                string input = worker.Queue("in"), outA = worker.Queue("outA");
                worker.Thread("1", input, null, "{\"" + outA + "\":null}");
                worker.WorkerSettings["StatsReportMode"] = "File";
                worker.WorkerSettings["StorageDataType"] = "jsonxml";
                // A capacity of 5 is why the stats below hold exactly five ProcessLogEntries even
                // though more requests were handled.
                worker.WorkerSettings["ProcessLogListCapacity"] = 5;
                worker.Start();
                string message = JsonConvert.SerializeObject(new FluxMessage { Id = "m1", Body = new Dictionary<string, object> { { "Kind", "A" } } });

                using (WorkerClient client = new WorkerClient(worker.Port))
                {
                    Assert.Equal("OK", (string)client.Send(WorkerRequestType.CheckOnly)["ResponseCode"]);
                    Assert.Equal("OK", (string)client.Send(WorkerRequestType.MessageToQueue, "Message", message, "QueueName", input)["ResponseCode"]);
                    Assert.Equal("OK", (string)client.Send(WorkerRequestType.ForceExecutionThread, "IdThread", "1")["ResponseCode"]);
                    // Forcing thread 1 moved m1 from the input queue to outA, and Drain returns it
                    // as the only message there.
                    Assert.Equal("m1", Assert.Single(worker.Drain(outA)).Id);
                    // a Forward without QueueName makes the plug-in throw
                    Assert.Equal("OK", (string)client.Send(WorkerRequestType.MessageToQueue, "Message", "{\"Id\":\"m2\",\"Body\":{\"Action\":\"Forward\"}}", "QueueName", input)["ResponseCode"]);
                    // This second run handles m2, whose Forward without a QueueName throws, so one
                    // of the two actions fails.
                    Assert.Equal("OK", (string)client.Send(WorkerRequestType.ForceExecutionThread, "IdThread", "1")["ResponseCode"]);

                    JObject stats = client.Send(WorkerRequestType.SendStats);
                    JObject data = JObject.Parse((string)stats["Parameters"]["Data"]);
                    Assert.Equal(1, (int)data["ThreadStats"]["1"]["EndAction_Count"]);
                    // With one good and one failed action, EndAction_Health is 0.5 while
                    // EndAction_Count is 1.
                    Assert.Equal(0.5m, (decimal)data["ThreadStats"]["1"]["EndAction_Health"]);
                    Assert.Equal(5, ((JArray)data["WorkerLog"]["ProcessLogEntries"]).Count);

                    Assert.Equal("OK", (string)client.Send(WorkerRequestType.ForceReportStats)["ResponseCode"]);
                    // StorageDataType jsonxml gives a json and an xml copy of each report file,
                    // four files in all.
                    foreach (string file in new[] { "_1_json_wts.rflx2", "_1_xml_wts.rflx2", "_1_json_wws.rflx2", "_1_xml_wws.rflx2" })
                        Assert.True(File.Exists(Path.Combine(worker.Folder, worker.Name + file)), file);
                    Assert.Contains("\"EndAction_Count\":1", File.ReadAllText(Path.Combine(worker.Folder, worker.Name + "_1_json_wts.rflx2")));

                    JObject start = client.Send(WorkerRequestType.StartWorker);
                    Assert.Equal("INFO", (string)start["ResponseCode"]);
                    // StartWorker and StopWorker are answered with INFO, the first saying it is
                    // not implemented.
                    Assert.Equal("Método no implementado", (string)start["ResponseDescription"]);
                    Assert.Equal("INFO", (string)client.Send(WorkerRequestType.StopWorker)["ResponseCode"]);
                    Assert.Equal("ERROR", (string)client.Send(WorkerRequestType.SaveSettingsToDatabase)["ResponseCode"]);
                }
            }
        }

        [Fact]
        public void RequestsThatCannotBeDoneAreAnsweredAsSuch()
        {
            using (TestWorker worker = new TestWorker())
            {
                string input = worker.Queue("in");
                worker.Thread("1", input, null, null);
                worker.Start();

                using (WorkerClient client = new WorkerClient(worker.Port))
                {
                    // SendRaw skips the client's request building: text that isn't JSON, ended by
                    // the marker, comes back as ERROR with a failing FluxResult, and a bare
                    // marker, an empty package, comes back as VOID.
                    JObject notJson = client.SendRaw(Encoding.UTF8.GetBytes("not json++\n\t"));
                    Assert.Equal("ERROR", (string)notJson["ResponseCode"]);
                    Assert.True(notJson.ToObject<WorkerRequestResponse>().FluxResult.HasError);
                    Assert.Equal("VOID", (string)client.SendRaw(Encoding.UTF8.GetBytes("++\n\t"))["ResponseCode"]);
                    // A request without IdThread or without Message gives NOTOK, while an unknown
                    // thread id such as 9 gives ERROR.
                    Assert.Equal("NOTOK", (string)client.Send(WorkerRequestType.ForceExecutionThread)["ResponseCode"]);
                    Assert.Equal("ERROR", (string)client.Send(WorkerRequestType.ForceExecutionThread, "IdThread", "9")["ResponseCode"]);
                    Assert.Equal("NOTOK", (string)client.Send(WorkerRequestType.MessageToQueue, "QueueName", input)["ResponseCode"]);
                    // The JSON literal null parses to no message, which is reported as an empty
                    // object.
                    JObject empty = client.Send(WorkerRequestType.MessageToQueue, "Message", "null", "QueueName", input);
                    Assert.Equal("Invalid Message. Empty object.", (string)empty["ResponseDescription"]);
                    // For a queue name the worker doesn't know, the failure shows only in
                    // Parameters.FluxResult.HasError.
                    Assert.True((bool)client.Send(WorkerRequestType.MessageToQueue, "Message", "{\"Id\":\"m\"}", "QueueName", "unknown")["Parameters"]["FluxResult"]["HasError"]);

                    // ThreadSettings sent as a JSON array instead of an object keyed by thread id
                    // gives Thread=3 with comments and a failing FluxResult for that section, and
                    // 0 for the two sections not sent.
                    JObject malformed = client.Send(WorkerRequestType.ChangeSettings, "ThreadSettings", "[1,2]");
                    Assert.Equal("ChangeSettings Status: Worker=0, Thread=3, Queue=0", (string)malformed["ResponseDescription"]);
                    Assert.NotNull(malformed["Parameters"]["ThreadSettingsComments"]);
                    Assert.True((bool)malformed["Parameters"]["FluxResultThreadSettings"]["HasError"]);
                }
            }
        }

        [Fact]
        public void ChangedSettingsAreAppliedSavedToFilesAndReloaded()
        {
            using (TestWorker worker = new TestWorker())
            {
                worker.Thread("1", null, null, null);
                worker.Thread("2", null, null, null);
                var manager = worker.Start();
                // The Schedule object is kept to prove below that applying settings updates it in
                // place instead of replacing it.
                var oldSchedule = manager.ProcessThreadList["1"].Schedule;

                worker.Threads.Remove("2");
                worker.Thread("3", null, null, null);
                worker.Threads["1"]["ProcessDateTime"] = "2026-06-01T00:00:00";
                // Applied to the existing schedule, 30 becomes an Interval of 30 * 60 * 1000 =
                // 1,800,000 ms.
                worker.Threads["1"]["ScheduleFrequencyEvery"] = 30;
                using (WorkerClient client = new WorkerClient(worker.Port))
                {
                    JObject change = client.Send(WorkerRequestType.ChangeSettings,
                        "WorkerSettings", JsonConvert.SerializeObject(worker.WorkerSettings),
                        "ThreadSettings", JsonConvert.SerializeObject(worker.Threads),
                        "QueueSettings", "{}");
                    Assert.Equal("ChangeSettings Status: Worker=2, Thread=2, Queue=2", (string)change["ResponseDescription"]);
                    Assert.Equal("OK", (string)client.Send(WorkerRequestType.CheckAndApplySettings)["ResponseCode"]);

                    // After ChangeSettings and CheckAndApplySettings, thread 2 is gone, thread 3
                    // is added and loaded, and thread 1 keeps its Schedule object with the new
                    // interval.
                    Assert.Equal(new[] { "1", "3" }, new List<string>(manager.ProcessThreadList.Keys).ToArray());
                    Assert.Same(oldSchedule, manager.ProcessThreadList["1"].Schedule);
                    Assert.Equal(30 * 60 * 1000, oldSchedule.Interval);
                    Assert.True(manager.ProcessThreadList["3"].IsLoaded);

                    // SaveSettingsToFile writes the applied settings, so the second Start below,
                    // after Stop and with worker.Worker set to null, again comes up with threads 1
                    // and 3.
                    Assert.Equal("OK", (string)client.Send(WorkerRequestType.SaveSettingsToFile)["ResponseCode"]);
                }
                manager.Stop();

                worker.Worker = null;
                manager = worker.Start();
                Assert.Equal(new[] { "1", "3" }, new List<string>(manager.ProcessThreadList.Keys).ToArray());

                worker.Threads.Remove("3");
                // Settings edited on disk are read by ReloadSettings and take effect with
                // CheckAndApplySettings, here sent through worker.Request rather than a
                // WorkerClient connection.
                worker.WriteSettings();
                Assert.Equal("OK", (string)worker.Request(WorkerRequestType.ReloadSettings)["ResponseCode"]);
                Assert.Equal("OK", (string)worker.Request(WorkerRequestType.CheckAndApplySettings)["ResponseCode"]);
                Assert.Equal(new[] { "1" }, new List<string>(manager.ProcessThreadList.Keys).ToArray());

                // a removed thread added back again
                worker.Thread("3", null, null, null);
                // Thread 3 comes back loaded after being removed, so a removed id can be added
                // again.
                worker.WriteSettings();
                Assert.Equal("OK", (string)worker.Request(WorkerRequestType.ReloadSettings)["ResponseCode"]);
                Assert.Equal("OK", (string)worker.Request(WorkerRequestType.CheckAndApplySettings)["ResponseCode"]);
                Assert.True(manager.ProcessThreadList["3"].IsLoaded);

                // a new port: the worker answers there and no longer on the old one
                int port = TestWorker.FreePort();
                worker.WorkerSettings["Port"] = port;
                worker.WriteSettings();
                // After the port change the worker answers on the new port, and a WorkerClient on
                // the old one throws SocketException because nothing listens there.
                Assert.True(manager.CheckUpdateWorkerSettings("test"));
                using (WorkerClient client = new WorkerClient(port))
                    Assert.Equal("OK", (string)client.Send(WorkerRequestType.CheckOnly)["ResponseCode"]);
                Assert.Throws<SocketException>(() => new WorkerClient(worker.Port));
            }
        }
    }
}
