/*
 * Wraps a TCP socket for the printer library. Open builds and connects a new IPv4 socket with a
 * 4500 ms receive timeout, and ToObject hands that raw socket to the caller. Setting BufferSize
 * closes and reopens the link with a new socket, so a socket taken earlier from ToObject no longer
 * matches.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace IxsazoBridge
{
    public class TCPConnection : IConnection, IDisposable
    {
        private Socket _client;
        private string _ip;
        private int _port;
        /// <summary>
        /// Static, so a size set through one connection applies to every connection opened later in
        /// the process.
        /// </summary>
        private static int _bufSize = 2048;

        public TCPConnection(string ip, int port)
        {
            _ip = ip;
            _port = port;
        }

        public void Open()
        {
            Close(); // Önceki bağlantıyı temizle
            // IPAddress.Parse accepts only address text. A host name throws here, before any
            // socket is created.
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(_ip), _port);
            _client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _client.ReceiveTimeout = 4500;
            _client.ReceiveBufferSize = _bufSize;
            _client.SendBufferSize = _bufSize;
            _client.Connect(ep);
        }

        public bool IsOpen
        {
            get { return _client != null && _client.Connected; }
        }

        public void Close()
        {
            // A socket that was never connected, or was already dropped, is closed too.
            if (_client != null)
            {
                try { _client.Shutdown(SocketShutdown.Both); } catch { }
                try { _client.Close(); } catch { }
            }
        }

        public int FPUTimeout
        {
            get { return _client.ReceiveTimeout; }
            set { _client.ReceiveTimeout = value; }
        }

        public int BufferSize
        {
            get { return _client.SendBufferSize; }
            set
            {
                // Reopening replaces _client, and the new size takes effect through the static
                // field.
                Close();
                _bufSize = value;
                Open();
            }
        }

        public object ToObject() { return _client; }

        public void Dispose() { Close(); }
    }
}
