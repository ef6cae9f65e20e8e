/*
 * Adapts SerialPort to IConnection. Each Open builds a new port from the stored name and baud
 * rate, with 4500 ms timeouts, the shared buffer size and code page 1254 (Windows Turkish).
 */
using System.IO.Ports;
using System.Text;

namespace IxsazoBridge
{
    public class SerialConnection : IConnection
    {
        private SerialPort _sp;
        private string _name;
        private int _baud;
        /// <summary>
        /// The buffer size is static, so a value set through one instance applies to every later
        /// Open on all instances.
        /// </summary>
        private static int _bufSize = 2048;

        public SerialConnection(string name, int baud)
        {
            _name = name;
            _baud = baud;
        }

        public void Open()
        {
            _sp = new SerialPort(_name, _baud);
            _sp.WriteTimeout = 4500;
            _sp.ReadTimeout = 4500;
            _sp.ReadBufferSize = _bufSize;
            _sp.WriteBufferSize = _bufSize;
            _sp.Encoding = Encoding.GetEncoding(1254);
            _sp.Open();
        }

        public bool IsOpen => _sp != null && _sp.IsOpen;
        public void Close() { if (_sp != null) _sp.Close(); }
        /// <summary>
        /// Only the read timeout is mapped; the write timeout stays at 4500. Open must be called
        /// first, since _sp is null until then.
        /// </summary>
        public int FPUTimeout { get => _sp.ReadTimeout; set => _sp.ReadTimeout = value; }
        public int BufferSize
        {
            get => _sp.ReadBufferSize;
            // Setting the buffer size closes the port, stores the new size and opens a fresh
            // SerialPort with it.
            set { Close(); _bufSize = value; Open(); }
        }
        public object ToObject() => _sp;
    }
}
