// Stand-in for the Windows Bluetooth LE API and its radio: the buffer of a data section and the
// call that copies it out.
namespace Windows.Storage.Streams
{
    public sealed class Buffer
    {
        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static void CopyToByteArray(Windows.Storage.Streams.Buffer buffer, out byte[] value)
        {
            value = (byte[])buffer.Bytes.Clone();
        }
    }
}
