using System.IO;
using System.Text;

namespace ELVIRO.Net
{
    /// <summary>
    /// Builds up the body of a network message out of small pieces, so a few values don't have to be
    /// packed into bytes by hand.
    /// </summary>
    /// <remarks>
    /// The message is sent with a length prefix by the connection itself, so there's no separate
    /// framing for a developer to worry about.
    /// </remarks>
    public sealed class NetMessageWriter
    {
        /// <summary>
        /// No type tags are written, so the reader has to read the same types in the same order.
        /// </summary>
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        /// <summary>
        /// Creates an empty writer.
        /// </summary>
        public NetMessageWriter()
        {
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
        }

        /// <summary>
        /// Writes a byte.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, so calls can be chained.</returns>
        public NetMessageWriter WriteByte(byte value)
        {
            _writer.Write(value);
            return this;
        }

        /// <summary>
        /// Writes a true or false value, as a single byte.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, so calls can be chained.</returns>
        public NetMessageWriter WriteBool(bool value)
        {
            // One byte, 0 or 1.
            _writer.Write(value);
            return this;
        }

        /// <summary>
        /// Writes a 32 bit whole number.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, so calls can be chained.</returns>
        public NetMessageWriter WriteInt(int value)
        {
            // Four bytes, little-endian: 1 becomes 01 00 00 00.
            _writer.Write(value);
            return this;
        }

        /// <summary>
        /// Writes a single precision decimal number.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, so calls can be chained.</returns>
        public NetMessageWriter WriteFloat(float value)
        {
            _writer.Write(value);
            return this;
        }

        /// <summary>
        /// Writes some text. BinaryWriter stores a string with its length in front of it, so it can be
        /// read back without needing to know how long it is in advance.
        /// </summary>
        /// <param name="value">The text to write. A null value is written as an empty string.</param>
        /// <returns>This writer, so calls can be chained.</returns>
        public NetMessageWriter WriteString(string value)
        {
            // The prefix is the UTF-8 byte count, not the character count: "héllo" is 6 bytes, so
            // the prefix is 6.
            _writer.Write(value ?? string.Empty);
            return this;
        }

        /// <summary>
        /// Finishes the message and returns its bytes, ready to send.
        /// </summary>
        /// <returns>The message bytes.</returns>
        public byte[] ToArray()
        {
            // Flush first so any bytes the writer still buffers reach the stream.
            _writer.Flush();
            // ToArray copies, so writing more afterwards appends to the stream and leaves the
            // returned array unchanged.
            return _stream.ToArray();
        }
    }
}
