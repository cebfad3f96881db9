// Stands in for Windows.Storage.Streams (WinRT): the byte buffer that GATT writes and notifications carry, and the
// DataWriter / DataReader that fill and read it.
namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes => bytes;
        public uint Length => (uint)bytes.Length;
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly List<byte> _bytes = new List<byte>();

        public void WriteBytes(byte[] value) => _bytes.AddRange(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }

        public void Dispose() => _bytes.Clear();
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes) => _bytes = bytes;

        /// <summary>
        /// This only accepts the stub's own ByteBuffer; any other IBuffer fails the cast, unlike
        /// WinRT's reader, which takes any buffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            if (_position + value.Length > _bytes.Length)
                throw new InvalidOperationException("The buffer holds fewer bytes than asked for.");
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public void Dispose() { }
    }
}
