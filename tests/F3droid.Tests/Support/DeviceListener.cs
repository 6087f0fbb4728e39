using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace F3droid.Tests.Support
{
    /// <summary>
    /// Stands in for the measuring device: listens on 127.0.0.1 (ephemeral port) and sends the
    /// queued lines, each ending with CRLF, to the first client that connects. The connection
    /// stays open until the listener is disposed.
    /// </summary>
    public sealed class DeviceListener : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private TcpClient client;

        public DeviceListener(params string[] lines)
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Send(lines);
            Task.Run(Serve);
        }

        public int Port { get; }

        /// <summary>
        /// The address as the Bluetooth setting names it, e.g. "127.0.0.1:40123".
        /// </summary>
        public string Address => "127.0.0.1:" + Port;

        /// <summary>
        /// Queues more lines; they are sent once a client is connected.
        /// </summary>
        public void Send(params string[] more)
        {
            foreach (var line in more)
                lines.Add(line);
        }

        private async Task Serve()
        {
            try
            {
                client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                foreach (var line in lines.GetConsumingEnumerable())
                {
                    var bytes = Encoding.Latin1.GetBytes(line + "\r\n");
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            catch (Exception) when (lines.IsAddingCompleted)
            {
                // Disposed while waiting or sending.
            }
        }

        public void Dispose()
        {
            lines.CompleteAdding();
            listener.Stop();
            client?.Dispose();
        }
    }
}
