/*
 * Writes 3000 entries from parallel threads to an EventLog with Disabled storage and checks that
 * lastEventLog keeps exactly 1000 entries, all of them distinct.
 */
using MIROLIX.Flux;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BackEnd.Tests
{
    public class EventLogTests
    {
        [Fact]
        public void EventLogKeepsItsLastThousandEntriesWrittenFromManyThreads()
        {
            EventLog eventLog = new EventLog("w", 1, "worker", "P1", "Process", "7", "server", null, null, null, 0, EventLogStorageType.Disabled, StorageDataType.json, "", null, null, 1, "test", "FluxEventLog", "spflux_eventlog_insert", true);

            Parallel.For(0, 3000, i => eventLog.WriteLog(EventType.Info, "Class.Entry()", i.ToString()).Wait());

            Assert.Equal(1000, eventLog.lastEventLog.Count);
            // Descriptions are the loop indexes, so a duplicated entry would lower the distinct
            // count.
            Assert.Equal(1000, eventLog.lastEventLog.Select(e => e.Description).Distinct().Count());
        }
    }
}
