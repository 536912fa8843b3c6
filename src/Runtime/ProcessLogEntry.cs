/*
 * Builds log entries that carry a thread id, an entry type, an optional exception and free-form
 * properties, and turns them into text, an array of values or a dictionary. Every NewEntry
 * overload ends in the four-argument one, which stamps the local time and pairs keys with values.
 * The conversion methods round-trip the entry through Json.NET, so they see only what it
 * serializes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MIROLIX.Flux.Runtime
{
    /// <summary>
    /// Represent the log entry 
    /// </summary>
    public class ProcessLogEntry
    {
        public Exception Exception { get; set; }
        /// <summary>
        /// True exactly when Exception is set; being a public property, it also shows up in the
        /// serialized forms.
        /// </summary>
        public Boolean HasError
        {
            get
            {
                if (Exception != null) return true;
                else return false;
            }
        }
        public string IdThread { get; set; }
        /// <summary>
        /// Json.NET skips private members by default, so the enum stays out of the serialized forms
        /// and only its name, copied into ProcessLogEntryType at creation, is carried.
        /// </summary>
        private ProcessLogEntryType processLogEntryType { get; set; }
        public string ProcessLogEntryType { get; set; }
        public Dictionary<string, object> Properties { get; set; }

        public ProcessLogEntry()
        {
            this.Properties = new Dictionary<string, object>();
        }

        public DateTime? EntryDateTime { get; set; }

        public static ProcessLogEntry NewEntry(string processSettingId, ProcessLogEntryType entryType)
        {
            return NewEntry(processSettingId, entryType, null, null);
        }

        public static ProcessLogEntry NewEntry(string processSettingId, ProcessLogEntryType entryType, Exception ex)
        {
            return NewEntry(processSettingId, entryType, ex, null);
        }

        public static ProcessLogEntry NewEntry(string processSettingId, ProcessLogEntryType entryType, params Object[] keysAndValues)
        {
            return NewEntry(processSettingId, entryType, null, keysAndValues);
        }


        public override string ToString()
        {
            StringBuilder props = new StringBuilder();
            // Nested values such as Properties or Exception come back from this round-trip as
            // Json.NET tokens and print as JSON text; members that are null are dropped by the
            // check below.
            Dictionary<string, object> dicObjectProperties = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(this));

            foreach (var item in dicObjectProperties)
            {
                if (item.Value != null)
                    props.AppendLine(string.Format("{0}: {1}", item.Key, item.Value));
            }
            return props.ToString();
        }

        public object[] ToArray()
        {
            Dictionary<string, object> dicPropertiesObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(this));

            return dicPropertiesObject.Values.ToArray();
        }

        public Dictionary<string, object> ToDictionary()
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(this));
        }

        public static ProcessLogEntry NewEntry(string threadId, ProcessLogEntryType entryType, Exception ex, params Object[] keysAndValues)
        {
            ProcessLogEntry ple = new ProcessLogEntry();
            ple.EntryDateTime = DateTime.Now;
            ple.IdThread = threadId;
            ple.processLogEntryType = entryType;
            ple.ProcessLogEntryType = ple.processLogEntryType.ToString();
            ple.Exception = ex;
            ple.Properties = new Dictionary<string, object>();

            // Arguments alternate key and value. For example ("a", 1, "b") yields a = 1 and b =
            // null, since a trailing key with no value is stored with null. A null key is stored
            // as an empty string, and a repeated key makes Dictionary.Add throw ArgumentException.
            if (keysAndValues != null)
            {
                bool isKey = false;
                string key = null;
                object value = null;

                foreach (object item in keysAndValues)
                {
                    if (!isKey)
                    {
                        key = item == null ? string.Empty : item.ToString();
                        isKey = true;
                    }
                    else
                    {
                        value = item;
                        isKey = false;
                        ple.Properties.Add(key, value);
                    }
                }
                if (isKey) ple.Properties.Add(key, null);
            }

            return ple;
        }
    }
}
