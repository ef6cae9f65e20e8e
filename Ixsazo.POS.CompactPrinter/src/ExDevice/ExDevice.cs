/*
 * Defines the register link. A Command byte plus data makes an FPURequest. SecureComm sends the
 * frame as a four-byte big-endian length and body over a socket or serial port, then reads one
 * reply the same way. The caller splits the reply into an FPUResponse, and SFResponse renders
 * results as pipe-separated text. Each SendRecv writes one request and then reads one reply on the
 * same stream, so replies match requests only by order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Ixsazo.ExDevice
{
    /// <summary>
    /// The value becomes the first byte of every request frame.
    /// </summary>
    public enum Command : byte
    {
        PAIRING = 1,
        TIMEOUT_INFO = 2,
        SIGNIN_CASHIER = 3,
        CHECK_STATUS = 4,
        DOCUMENT_HEADER = 5,
        RAW_DATA = 6,
        PARTIAL_CANCEL_OR_ADJUST = 7,
        CORRECT = 8,
        VOID = 9,
        SUBTOTAL = 10,
        PAYMENT = 11,
        FOOTER_NOTES = 12,
        CLOSE_RECEIPT = 13,
        VOID_RECEIPT = 14,
        X_REPORT = 15,
        Z_REPORT = 16,
        LAST_DOCUMENT_INFO = 17,
        DAILY_SUMMARY = 18
    }

    public class FPURequest
    {
        public Command Command { get; private set; }
        public byte[] Data { get; private set; }

        public FPURequest(Command command, byte[] data)
        {
            Command = command;
            // Null data is stored as an empty array, so the frame can always be built from it.
            Data = data ?? new byte[0];
        }
    }

    public class FPUResponse
    {
        public int ErrorCode { get; set; }
        public int FPUState { get; set; }
        public byte[] Data { get; set; }
    }

    public enum SFResponseLabel
    {
        ERROR_CODE,
        STATUS,
        PARAM
    }

    /// <summary>
    /// Cevap metni: "hata|durum|parametre|parametre...".
    /// </summary>
    public class SFResponse
    {
        /// <summary>
        /// Until set, both values are 0, so a fresh object renders as "0|0".
        /// </summary>
        private object errorCode = 0;
        private object status = 0;
        private readonly List<object> parameters = new List<object>();

        public void Add(SFResponseLabel label, object value)
        {
            if (label == SFResponseLabel.ERROR_CODE) errorCode = value;
            else if (label == SFResponseLabel.STATUS) status = value;
            else parameters.Add(value);
        }

        public string GetString()
        {
            List<object> parts = new List<object> { errorCode, status };
            parts.AddRange(parameters);
            // Values are joined by their ToString form, with PARAM values in the order they were
            // added.
            return string.Join("|", parts);
        }
    }

    public interface ISecureComm
    {
        int BufferSize { get; }
        int ConnTimeout { get; set; }
        bool IsVx675 { get; }
        byte[] SendRecv(byte[] frame);
    }

    /// <summary>
    /// Yazarkasa hattı: kendisine verilen Socket (TCP) veya SerialPort üzerinde uzunluk önekli
    /// çerçeveler (4 bayt büyük uçlu uzunluk + içerik).
    /// </summary>
    public class SecureComm : ISecureComm
    {
        private readonly Stream stream;

        public SecureComm(object comm, int bufferSize, bool isVx675)
        {
            if (comm is Socket)
                stream = new NetworkStream((Socket)comm, false);
            else if (comm is SerialPort)
                stream = ((SerialPort)comm).BaseStream;
            else
                throw new ArgumentException("Desteklenmeyen bağlantı nesnesi: " + (comm == null ? "null" : comm.GetType().Name));
            BufferSize = bufferSize;
            IsVx675 = isVx675;
        }

        public int BufferSize { get; private set; }
        public bool IsVx675 { get; private set; }

        public int ConnTimeout
        {
            get { return stream.ReadTimeout; }
            // The timeout is in milliseconds. A reply that does not arrive in time makes Read
            // throw, and SendRecv wraps that as an IOException.
            set { stream.ReadTimeout = value; }
        }

        public byte[] SendRecv(byte[] frame)
        {
            try
            {
                // BitConverter gives host order, which is little-endian on common platforms, and
                // the reverse makes it big-endian. A 300-byte frame is announced as 00 00 01 2C.
                byte[] length = BitConverter.GetBytes(frame.Length);
                Array.Reverse(length);
                stream.Write(length, 0, 4);
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
                byte[] header = ReadExactly(4);
                Array.Reverse(header);
                return ReadExactly(BitConverter.ToInt32(header, 0));
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is TimeoutException || ex is InvalidOperationException)
            {
                throw new IOException("Yazarkasa bağlantısı koptu: " + ex.Message, ex);
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            // Read may return fewer bytes than asked, so this loops until count bytes arrive. A
            // zero return means the peer closed the link.
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("bağlantı kapandı");
                read += n;
            }
            return buffer;
        }
    }
}
