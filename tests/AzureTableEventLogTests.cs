/*
 * Checks that EventLog writes to Azure Table storage when pointed at Azurite: a recordable Warn
 * entry lands as exactly one entity in a new table, and an entry written after IsRecordable is set
 * to 0 adds none.
 */
using MIROLIX.Flux;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Runs where Azurite's connection string is given (.ci/run starts Azurite and gives it), else is skipped.
    /// </summary>
    public sealed class AzuriteFactAttribute : FactAttribute
    {
        public AzuriteFactAttribute()
        {
            // The skip is decided when xUnit builds the attribute, so without the variable the
            // test is reported as skipped rather than failed.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AZURITE_TABLE_CONNECTION_STRING")))
                Skip = "AZURITE_TABLE_CONNECTION_STRING is not set: start Azurite as the README says.";
        }
    }

    public class AzureTableEventLogTests
    {
        [AzuriteFact]
        public void EventLogInsertsEachRecordableEntryIntoItsTable()
        {
            string connectionString = Environment.GetEnvironmentVariable("AZURITE_TABLE_CONNECTION_STRING");
            // An eight-hex-digit suffix from a new Guid gives each run its own table, so rows from
            // earlier runs can't reach Assert.Single.
            string tableName = "FluxEventLog" + Guid.NewGuid().ToString("N").Substring(0, 8);

            EventLog eventLog = new EventLog("w1", 2, "Worker", "P1", "Process", "7", "server", null, null, "owner", 0, EventLogStorageType.AzureTableStorage, StorageDataType.json, connectionString, null, null, 1, "test", tableName, "spflux_eventlog_insert", true);
            string id = eventLog.WriteLog(EventType.Warn, "Class.Azure()", "text").Result;
            eventLog.IsRecordable = 0;
            eventLog.WriteLog(EventType.Info, "Class.NotRecorded()", "text").Wait();

            CloudTable table = CloudStorageAccount.Parse(connectionString).CreateCloudTableClient().GetTableReference(tableName);
            // Single proves that the entry written with IsRecordable set to 0 was not stored.
            DynamicTableEntity entity = Assert.Single(table.ExecuteQuerySegmentedAsync(new TableQuery<DynamicTableEntity>(), null).Result.Results);
            Assert.NotNull(id);
            Assert.Equal(id, entity.Properties["IdEventLog"].StringValue);
            // The entity's PartitionKey is the entry's EventHash, read back from the log's own
            // lastEventLog list.
            Assert.Equal(eventLog.lastEventLog.First().EventHash, entity.PartitionKey);
            Assert.Equal("Warn", entity.Properties["EventType"].StringValue);
            Assert.Equal("Class.Azure()", entity.Properties["ClassEvent"].StringValue);
            Assert.Equal("text", entity.Properties["Description"].StringValue);
            Assert.Equal("Worker", entity.Properties["WorkerName"].StringValue);
            Assert.Equal(2, entity.Properties["InstanceNumber"].Int32Value);
            Assert.Equal("7", entity.Properties["IdThread"].StringValue);
        }
    }
}
