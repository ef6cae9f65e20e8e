/*
 * Plain connection settings with no behaviour: ip and port, comPort and baudrate, fiscalId, and
 * connectionType.
 */
namespace IxsazoBridge
{
    /// <summary>
    /// Bağlantı isteği JSON modeli.
    /// </summary>
    public class ConnectRequest
    {
        public string ip { get; set; }
        public int port { get; set; }
        public string fiscalId { get; set; }
        public string comPort { get; set; }
        public int baudrate { get; set; }
        public string connectionType { get; set; }
    }
}
