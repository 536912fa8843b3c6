/*
 * Reads one client's byte stream on a background thread and gathers bytes until the last four
 * equal the UTF-8 end marker. The text before the marker goes to the owning TCPServer, so one
 * connection can carry many requests in a row. Replies go out through SendToClient, which locks
 * the stream so writes from different threads don't interleave. When the stream ends or reading
 * fails, the listener removes itself from the server's list and closes the client.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MIROLIX.Flux.Net
{
    /// <summary>
    /// Atiende un cliente del TCPServer: corta lo leído en cada marca de fin "++\n\t" y responde por
    /// SendToClient. La conexión sigue abierta para más solicitudes.
    /// </summary>
    public class TCPSocketListener
    {
        private static readonly byte[] EndMarker = Encoding.UTF8.GetBytes("++\n\t");

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly TCPServer _server;

        public TCPSocketListener(TcpClient client, TCPServer server)
        {
            _client = client;
            _stream = client.GetStream();
            _server = server;
        }

        public void StartReading()
        {
            new Thread(ReadPackages) { IsBackground = true }.Start();
        }

        public void SendToClient(byte[] data)
        {
            lock (_stream)
                _stream.Write(data, 0, data.Length);
        }

        public void Close()
        {
            _client.Close();
        }

        private void ReadPackages()
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[8192];
            try
            {
                int read;
                while ((read = _stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        pending.Add(buffer[i]);
                        // The marker is checked after each added byte, so a marker split across
                        // two reads is still found, and several packages in one read are each
                        // raised in order.
                        if (EndsWithMarker(pending))
                        {
                            // Only the bytes before the marker are decoded; a package that is just
                            // the marker yields an empty string.
                            string messageText = Encoding.UTF8.GetString(pending.ToArray(), 0, pending.Count - EndMarker.Length);
                            pending.Clear();
                            _server.MessageReceived(this, messageText);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // El cliente o StopServer cerró la conexión
            }
            // Reached both after a clean end of stream, when Read returns 0, and after any
            // exception.
            _server.Remove(this);
            Close();
        }

        private static bool EndsWithMarker(List<byte> data)
        {
            if (data.Count < EndMarker.Length)
                return false;
            for (int i = 0; i < EndMarker.Length; i++)
            {
                if (data[data.Count - EndMarker.Length + i] != EndMarker[i])
                    return false;
            }
            return true;
        }
    }
}
