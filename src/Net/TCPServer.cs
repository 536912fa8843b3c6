/*
 * Accepts TCP clients on a background thread and gives each connection its own TCPSocketListener,
 * which reads on a thread of its own and calls MessageReceived for every package. The server then
 * raises OnMessageReceived with that listener as sender, so a handler can reply through it. The
 * _clients list is touched by the accept thread, by reading threads removing themselves and by
 * StopServer, so each access locks it. StopServer stops the listener created by StartServer, which
 * ends the accept loop, then closes every tracked client.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MIROLIX.Flux.Net
{
    /// <summary>
    /// Servidor TCP del worker: acepta clientes y levanta OnMessageReceived por cada paquete, con el
    /// TCPSocketListener del cliente como sender.
    /// </summary>
    public class TCPServer
    {
        public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);
        public event MessageReceivedEventHandler OnMessageReceived;

        private TcpListener _listener;
        private readonly List<TCPSocketListener> _clients = new List<TCPSocketListener>();

        /// <summary>
        /// Sin puerto escucha en uno libre; Port indica cuál.
        /// </summary>
        public TCPServer() : this(0)
        {
        }

        public TCPServer(int port)
        {
            Port = port;
        }

        public string IP { get; private set; }

        public int Port { get; private set; }

        public void StartServer()
        {
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
            // A Port of 0 asks the system for a free port, so the real one is read back from
            // LocalEndpoint after Start; IP is the bound address, which for IPAddress.Any is
            // 0.0.0.0.
            IPEndPoint endPoint = (IPEndPoint)_listener.LocalEndpoint;
            IP = endPoint.Address.ToString();
            Port = endPoint.Port;
            new Thread(AcceptClients) { IsBackground = true }.Start(_listener);
        }

        public void StopServer()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TCPSocketListener client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        private void AcceptClients(object listener)
        {
            try
            {
                while (true)
                {
                    // AcceptTcpClient blocks until a client arrives; stopping the listener makes
                    // it throw, which ends this loop through the catches below.
                    TCPSocketListener client = new TCPSocketListener(((TcpListener)listener).AcceptTcpClient(), this);
                    lock (_clients)
                        _clients.Add(client);
                    client.StartReading();
                }
            }
            catch (SocketException)
            {
                // StopServer cerró el listener
            }
            catch (System.ObjectDisposedException)
            {
            }
        }

        internal void MessageReceived(TCPSocketListener client, string messageText)
        {
            // Runs on the client's reading thread, so handlers run there too; with no subscriber
            // the package is simply dropped.
            OnMessageReceived?.Invoke(client, new MessageReceivedEventArgs(messageText));
        }

        internal void Remove(TCPSocketListener client)
        {
            lock (_clients)
                _clients.Remove(client);
        }
    }
}
