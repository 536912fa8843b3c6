/*
 * Implements adding, fetching and deleting messages once, over four abstract entry operations that
 * the subclasses supply. AddMessage serializes the message, checks its size and, under a lock,
 * writes it under a name built from a prefix, an insertion time, an expiration time and a GUID.
 * GetMessage lists those names in ordinal order, removes expired entries and returns the first
 * readable one not already handed out. It stamps the message with the entry name and GUID so that
 * DeleteMessage can match both. All three lock on the instance. The handed-out set belongs to this
 * object, so a new queue object can deliver the same entry again.
 */
using MIROLIX.Flux.Result;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MIROLIX.Flux.Queues
{
    /// <summary>
    /// Comportamiento común de las colas FileSystem y Memory: cada mensaje se guarda como JSON bajo
    /// un nombre hecho con los campos de FileNameParts, en su orden, unidos por "_".
    /// </summary>
    public abstract class QueueBase : IQueue
    {
        private const string MessagePrefix = "msg";

        /// <summary>
        /// Last insertion time used, so each new name gets a strictly later time even when the
        /// clock repeats or goes back.
        /// </summary>
        private long lastInsertionTicks;

        /// <summary>
        /// Entradas ya entregadas por GetMessage y aún no eliminadas: no se entregan de nuevo
        /// mientras viva este objeto de cola.
        /// </summary>
        private readonly HashSet<string> handedOutEntries = new HashSet<string>();

        protected QueueBase(string name, QueueType queueType, Dictionary<string, object> settings)
        {
            Name = name;
            QueueType = queueType;
            Description = SettingText(settings, "Description");
            Location = SettingText(settings, "Location");
            // A missing setting parses "0", giving zero, which means no expiry here and no limit
            // for MaxMessageSize; "00:10:00" would give ten minutes.
            ExpirationTimeout = TimeSpan.Parse(SettingText(settings, "ExpirationTimeout") ?? "0");
            MaxMessageSize = long.Parse(SettingText(settings, "MaxMessageSize") ?? "0");
            HashEnabled = Core.ToBoolean(SettingText(settings, "HashEnabled"));
            HashTimeout = TimeSpan.Parse(SettingText(settings, "HashTimeout") ?? "0");
            // The "as" cast leaves Parameters null when the value is not a Dictionary<string,
            // object>.
            Parameters = settings.ContainsKey("Parameters") ? settings["Parameters"] as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Cero: los mensajes no expiran.
        /// </summary>
        public TimeSpan ExpirationTimeout { get; set; }

        /// <summary>
        /// Tamaño máximo en bytes del JSON del mensaje; cero: sin límite.
        /// </summary>
        public long MaxMessageSize { get; set; }

        public QueueType QueueType { get; private set; }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string Location { get; set; }

        public Dictionary<string, object> Parameters { get; set; }

        public bool HashEnabled { get; set; }

        public TimeSpan HashTimeout { get; set; }

        protected abstract void WriteEntry(string entryName, string json);

        protected abstract IEnumerable<string> EntryNames();

        /// <summary>
        /// null si la entrada ya no existe.
        /// </summary>
        protected abstract string ReadEntry(string entryName);

        /// <summary>
        /// false si la entrada no existe.
        /// </summary>
        protected abstract bool RemoveEntry(string entryName);

        /// <summary>
        /// NoInlining keeps this method in its own stack frame, so frame 1 is the caller, whose
        /// name goes into the FluxResult.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetCurrentMethod()
        {
            var st = new System.Diagnostics.StackTrace();
            var sf = st.GetFrame(1);
            return sf.GetMethod().Name;
        }

        public FluxResult AddMessage(FluxMessage message)
        {
            try
            {
                string json = Core.SerializeObjectToJSON(message);
                // The limit counts UTF-8 bytes of the serialized JSON, not characters: "ñ" counts
                // as 2.
                if (MaxMessageSize > 0 && Encoding.UTF8.GetByteCount(json) > MaxMessageSize)
                    return new FluxResult(GetCurrentMethod(), new Exception(string.Format("El mensaje excede MaxMessageSize ({0} bytes) de la cola {1}.", MaxMessageSize, Name)));

                lock (this)
                {
                    // Tiempos de inserción crecientes, para que el orden de los nombres sea el orden de llegada
                    long insertionTicks = Math.Max(DateTime.UtcNow.Ticks, lastInsertionTicks + 1);
                    lastInsertionTicks = insertionTicks;
                    // With a one-minute timeout this adds 600,000,000 ticks; with zero, the
                    // expiration is DateTime.MaxValue.Ticks, which the clock never reaches.
                    long expirationTicks = ExpirationTimeout > TimeSpan.Zero ? insertionTicks + ExpirationTimeout.Ticks : DateTime.MaxValue.Ticks;

                    string[] parts = new string[4];
                    parts[(int)FileNameParts.Prefix] = MessagePrefix;
                    // Padding to 19 digits makes string order match numeric order; a current
                    // 18-digit tick count gets one leading zero.
                    parts[(int)FileNameParts.InsertionTime] = insertionTicks.ToString("D19");
                    parts[(int)FileNameParts.ExpirationTime] = expirationTicks.ToString("D19");
                    // The "N" format has no hyphens or underscores, so splitting the name on '_'
                    // gives back exactly four parts.
                    parts[(int)FileNameParts.MessageId] = Guid.NewGuid().ToString("N");
                    // The FileNameParts values set the field order in the name, and GetMessage
                    // sorts by the whole name.
                    WriteEntry(string.Join("_", parts), json);
                }
                return new FluxResult(GetCurrentMethod());
            }
            catch (Exception ex)
            {
                return new FluxResult(GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// El mensaje más antiguo no expirado ni entregado antes, o null; los expirados se eliminan.
        /// </summary>
        public FluxMessage GetMessage()
        {
            lock (this)
            {
                // Only names starting with the prefix and "_" are considered, so other entries in
                // the location are ignored.
                foreach (string entryName in EntryNames().Where(n => n.StartsWith(MessagePrefix + "_")).OrderBy(n => n, StringComparer.Ordinal))
                {
                    // Handed-out entries are skipped before the expiry check, so they are not
                    // removed here even after they expire.
                    if (handedOutEntries.Contains(entryName)) continue;
                    string[] parts = entryName.Split('_');
                    if (long.Parse(parts[(int)FileNameParts.ExpirationTime]) <= DateTime.UtcNow.Ticks)
                    {
                        RemoveEntry(entryName);
                        continue;
                    }
                    string json = ReadEntry(entryName);
                    // The entry may have vanished between listing and reading; it is skipped.
                    if (json == null) continue;

                    FluxMessage message = FluxMessage.DeserializeObject(json);
                    // DeleteMessage needs this full name and the GUID part together.
                    message.PreId = entryName;
                    message.PopReceipt = parts[(int)FileNameParts.MessageId];
                    handedOutEntries.Add(entryName);
                    return message;
                }
                return null;
            }
        }

        public FluxResult DeleteMessage(string messageId, string popReceipt)
        {
            try
            {
                lock (this)
                {
                    // A null argument, a receipt that does not end the name, and a missing entry
                    // all give the same "does not exist" error, and the entry then stays in the
                    // handed-out set.
                    if (messageId == null || popReceipt == null || !messageId.EndsWith("_" + popReceipt) || !RemoveEntry(messageId))
                        return new FluxResult(GetCurrentMethod(), new Exception(string.Format("No existe el mensaje {0} en la cola {1}.", messageId, Name)));
                    handedOutEntries.Remove(messageId);
                }
                return new FluxResult(GetCurrentMethod());
            }
            catch (Exception ex)
            {
                return new FluxResult(GetCurrentMethod(), ex);
            }
        }

        private static string SettingText(Dictionary<string, object> settings, string key)
        {
            // Missing, null and empty values all return null, so the callers' "??" defaults apply
            // to each of them.
            return settings.ContainsKey(key) && settings[key] != null && settings[key].ToString() != string.Empty ? settings[key].ToString() : null;
        }
    }
}
