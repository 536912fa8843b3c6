// Stand-in for SQL Server, for tests and tries: not SQL Server. It speaks the small TDS subset that
// System.Data's SqlClient uses to call the project's stored procedures (see ../shared/tds-notes.md),
// accepts any login, and serves exactly those procedures from tables kept in memory, read from a JSON
// data file (table name -> array of rows) and written back to it after each insert.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BackEnd.Stubs.SqlServer
{
    public class SqlServerStandIn
    {
        private static readonly string[] WorkerKey = { "@WorkerName", "@InstanceNumber", "@ServerName", "@SolutionName" };
        private static readonly string[] Stats =
        {
            "@AddMessage_Health", "@DeleteMessage_Health", "@GetMessage_Health", "@EndAction_Health", "@EndExecution_Health",
            "@AddMessage_HealthLast10", "@DeleteMessage_HealthLast10", "@GetMessage_HealthLast10", "@EndAction_HealthLast10", "@EndExecution_HealthLast10",
            "@AddMessage_AvgTime", "@DeleteMessage_AvgTime", "@GetMessage_AvgTime", "@EndAction_AvgTime", "@EndExecution_AvgTime",
            "@AddMessage_AvgTimeLast10", "@DeleteMessage_AvgTimeLast10", "@GetMessage_AvgTimeLast10", "@EndAction_AvgTimeLast10", "@EndExecution_AvgTimeLast10",
            "@Health", "@HealthLast10", "@Count", "@CountErrors", "@CountErrorsLast10", "@StorageDataType", "@JSONData", "@XMLData"
        };

        /// <summary>
        /// Procedure name -> its table, whether it inserts (else it selects), and its parameters in order.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, bool, string[]>> Procedures = new Dictionary<string, Tuple<string, bool, string[]>>(StringComparer.OrdinalIgnoreCase)
        {
            { "spflux_workersettings_select", Tuple.Create("WorkerSettings", false, WorkerKey) },
            { "spflux_threadsettings_select", Tuple.Create("ThreadSettings", false, WorkerKey) },
            { "spflux_queues_select", Tuple.Create("Queues", false, new[] { "@QueueName" }) },
            { "spflux_assemblybinary_selone", Tuple.Create("AssemblyBinary", false, new[] { "@IdAssembly" }) },
            { "spflux_eventlog_insert", Tuple.Create("EventLog", true, new[] { "@IdEventLog", "@EventType", "@EventHash", "@EventDateTime", "@StorageDataType", "@JSONData", "@XMLData" }) },
            { "spflux_threadstats_inform", Tuple.Create("ThreadStats", true, new[] { "@IdThread" }.Concat(Stats).ToArray()) },
            { "spflux_threadstatsdetail_inform", Tuple.Create("ThreadStatsDetail", true, new[] { "@IdThread", "@StatName", "@StatValue" }) },
            { "spflux_workerstats_inform", Tuple.Create("WorkerStats", true, WorkerKey.Concat(Stats).ToArray()) },
            { "spflux_workerstatsdetail_inform", Tuple.Create("WorkerStatsDetail", true, WorkerKey.Concat(new[] { "@StatName", "@StatValue" }).ToArray()) }
        };

        /// <summary>
        /// The one varbinary column; every other column is nvarchar.
        /// </summary>
        private const string BinaryColumn = "AssemblyBinary";

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly string dataFile;
        private readonly JObject tables;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;

        public SqlServerStandIn(string dataFile)
        {
            this.dataFile = dataFile;
            tables = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(dataFile), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        public int Port { get; private set; }

        public void Start(int port)
        {
            // Binds to the loopback address only, where SQL Server listens on the interfaces it is
            // configured for.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (clients) clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Stop closed the listener
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients) clients.ForEach(c => c.Close());
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    // A message of any other type, such as a SQL batch, closes the connection with
                    // no reply, where SQL Server would run it.
                    if (type == 0x12) Send(stream, PreLoginReply());
                    else if (type == 0x10) Send(stream, LoginReply());
                    else if (type == 0x03) Send(stream, RpcReply(message));
                    else return;
                }
            }
            catch (IOException)
            {
                // the client went away
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        private static byte[] ReadMessage(NetworkStream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                message.Write(ReadExactly(stream, (header[2] << 8 | header[3]) - 8), 0, (header[2] << 8 | header[3]) - 8);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(data, read, count - read);
                if (n == 0) return null;
            }
            return data;
        }

        private static void Send(NetworkStream stream, byte[] reply)
        {
            byte packetId = 1;
            for (int offset = 0; offset < reply.Length || offset == 0; offset += 4088)
            {
                int length = Math.Min(4088, reply.Length - offset);
                bool last = offset + length >= reply.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(reply, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        private static byte[] PreLoginReply()
        {
            byte[][] options = { new byte[] { 13, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            MemoryStream reply = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int token = 0; token < options.Length; token++)
            {
                reply.Write(new[] { (byte)token, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[token].Length }, 0, 5);
                offset += options[token].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] option in options) reply.Write(option, 0, option.Length);
            return reply.ToArray();
        }

        /// <summary>
        /// A successful login reply is sent whatever credentials arrived; SQL Server checks the
        /// login and refuses bad ones.
        /// </summary>
        private static byte[] LoginReply()
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
            EnvChange(w, 1, "master");
            EnvChange(w, 4, "4096");
            byte[] program = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + program.Length + 4));
            w.Write((byte)0x01); w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(program.Length / 2)); w.Write(program); w.Write(new byte[] { 13, 0, 0, 0 });
            w.Write((byte)0xFD); w.Write((ushort)0); w.Write((ushort)0); w.Write((ulong)0);
            return reply.ToArray();
        }

        private static void EnvChange(BinaryWriter w, byte type, string value)
        {
            byte[] text = Encoding.Unicode.GetBytes(value);
            w.Write((byte)0xE3); w.Write((ushort)(1 + 2 * (1 + text.Length))); w.Write(type);
            w.Write((byte)value.Length); w.Write(text);
            w.Write((byte)value.Length); w.Write(text);
        }

        private byte[] RpcReply(byte[] message)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = r.ReadUInt32();
            ushort nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            string lastValue = null;
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                // SQL Server takes parameters of every type; here a non-nvarchar parameter throws.
                if (r.ReadByte() != 0xE7) throw new NotSupportedException("Only nvarchar parameters are served.");
                ushort maxLength = r.ReadUInt16();
                r.ReadBytes(5);
                lastValue = maxLength == 0xFFFF ? ReadPlp(r) : ReadText(r);
                if (name != string.Empty) parameters[name] = lastValue;
            }

            Tuple<string, bool, string[]> definition;
            // Every sp_executesql call is answered as this parameter lookup and its statement text
            // is ignored, where SQL Server runs the statement it is given.
            if (procedure == "sp_executesql")
            {
                // the information_schema.parameters lookup, whose last parameter names the procedure
                IEnumerable<string> names = lastValue != null && Procedures.TryGetValue(lastValue, out definition) ? definition.Item3 : new string[0];
                return ResultSet(new[] { "PARAMETER_NAME", "DATA_TYPE" }, names.Select(n => new JObject { { "PARAMETER_NAME", n }, { "DATA_TYPE", "nvarchar" } }).ToList());
            }
            if (!Procedures.TryGetValue(procedure, out definition))
                return Error(2812, string.Format("Could not find stored procedure '{0}'.", procedure), procedure);

            lock (tables)
            {
                if (tables[definition.Item1] == null) tables[definition.Item1] = new JArray();
                JArray table = (JArray)tables[definition.Item1];
                if (definition.Item2)
                {
                    JObject row = new JObject();
                    foreach (string name in definition.Item3)
                        row[name.Substring(1)] = parameters.ContainsKey(name) ? parameters[name] : null;
                    table.Add(row);
                    File.WriteAllText(dataFile, tables.ToString(Formatting.Indented));
                    return DoneProc(0x0010, 1);
                }
                // Rows are chosen by matching each parameter to the column of the same name, a
                // missing or null column matching any value, instead of running the procedure's
                // own body.
                List<JObject> rows = table.Cast<JObject>().Where(row => parameters.All(p => row[p.Key.Substring(1)] == null
                    || row[p.Key.Substring(1)].Type == JTokenType.Null || Text(row[p.Key.Substring(1)]) == p.Value)).ToList();
                return ResultSet(table.Cast<JObject>().SelectMany(row => row.Properties().Select(p => p.Name)).Distinct().ToArray(), rows);
            }
        }

        private static string ReadText(BinaryReader r)
        {
            ushort length = r.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
        }

        private static string ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            MemoryStream text = new MemoryStream();
            for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static string Text(JToken value)
        {
            return value == null || value.Type == JTokenType.Null ? null : value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
        }

        private static byte[] ResultSet(string[] columns, List<JObject> rows)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            w.Write((byte)0x81); w.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                // Every column is reported as nvarchar(max) except AssemblyBinary, whatever types
                // the real tables declare.
                w.Write((uint)0); w.Write((ushort)0x0001);
                if (column == BinaryColumn) { w.Write((byte)0xA5); w.Write((ushort)0xFFFF); }
                else { w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); }
                w.Write((byte)column.Length); w.Write(Encoding.Unicode.GetBytes(column));
            }
            foreach (JObject row in rows)
            {
                w.Write((byte)0xD1);
                foreach (string column in columns)
                {
                    string text = Text(row[column]);
                    byte[] value = text == null ? null : column == BinaryColumn ? Convert.FromBase64String(text) : Encoding.Unicode.GetBytes(text);
                    if (value == null) { w.Write(ulong.MaxValue); continue; }
                    w.Write((ulong)value.Length);
                    if (value.Length > 0) { w.Write((uint)value.Length); w.Write(value); }
                    w.Write((uint)0);
                }
            }
            w.Write(DoneProc(0x0010, rows.Count));
            return reply.ToArray();
        }

        private static byte[] Error(int number, string message, string procedure)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter b = new BinaryWriter(body);
            b.Write(number); b.Write((byte)1); b.Write((byte)16);
            b.Write((ushort)message.Length); b.Write(Encoding.Unicode.GetBytes(message));
            b.Write((byte)"stand-in".Length); b.Write(Encoding.Unicode.GetBytes("stand-in"));
            b.Write((byte)procedure.Length); b.Write(Encoding.Unicode.GetBytes(procedure));
            b.Write(1);
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            w.Write((byte)0xAA); w.Write((ushort)body.Length); w.Write(body.ToArray());
            w.Write(DoneProc(0x0002, 0));
            return reply.ToArray();
        }

        private static byte[] DoneProc(ushort status, int rowCount)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            w.Write((byte)0xFE); w.Write(status); w.Write((ushort)0); w.Write((ulong)rowCount);
            return reply.ToArray();
        }
    }
}
