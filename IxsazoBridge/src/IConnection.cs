/*
 * Describes an openable device link with a timeout, a buffer size and an underlying object.
 */
namespace IxsazoBridge
{
    public interface IConnection
    {
        void Open();
        bool IsOpen { get; }
        void Close();
        int FPUTimeout { get; set; }
        object ToObject();
        int BufferSize { get; set; }
    }
}
