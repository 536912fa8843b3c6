/*
 * Starts a TCPServer, sends packages split across writes and packages joined in one write, and
 * checks three things. The server cuts them at the "++\n\t" end marker, raises OnMessageReceived
 * once per package with the marker removed, and lets the handler answer on the same socket through
 * SendToClient. After StopServer a new connection to the port must fail.
 */
using MIROLIX.Flux.Net;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BackEnd.Tests
{
    public class TCPServerTests
    {
        [Fact]
        public void PackagesAreCutAtTheEndMarkerAndAnsweredOnTheSameConnection()
        {
            TCPServer server = new TCPServer();
            List<string> received = new List<string>();
            server.OnMessageReceived += (sender, e) =>
            {
                lock (received)
                    received.Add(e.MessageText);
                ((TCPSocketListener)sender).SendToClient(Encoding.UTF8.GetBytes("re:" + e.MessageText + "++\n\t"));
            };
            server.StartServer();
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", server.Port))
                {
                    NetworkStream stream = client.GetStream();
                    // The first package is split over two writes 200 ms apart, and its ñ takes two
                    // bytes in UTF-8.
                    Send(stream, "{\"a\":\"ñ\"");
                    Thread.Sleep(200);
                    Send(stream, "}++");
                    Thread.Sleep(200);
                    // Two packages in one write, each starting right after the previous marker.
                    Send(stream, "\n\t{\"b\":2}++\n\t{\"c\":3}++\n\t");

                    // ReadUntil waits for three markers, and the replies come back in the order
                    // the packages were sent.
                    Assert.Equal("re:{\"a\":\"ñ\"}++\n\tre:{\"b\":2}++\n\tre:{\"c\":3}++\n\t", WorkerClient.ReadUntil(stream, 3));
                    Assert.Equal(new[] { "{\"a\":\"ñ\"}", "{\"b\":2}", "{\"c\":3}" }, received);
                }
            }
            finally
            {
                server.StopServer();
            }
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", server.Port));
        }

        private static void Send(NetworkStream stream, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }
}
