/*
 * Wraps another stream and XORs every byte read or written with a repeating key, picking the key
 * byte by the byte's offset, so the same operation both encodes and decodes. Reads transform the
 * caller's buffer in place, writes transform a copy, and Seek or Position keep the offset used for
 * the key in step with the base stream.
 */
using System;
using System.IO;

namespace Telvovio.Support.AdtScriptSourceManager
{
    [Obsolete("Pozor! Tato třída zatím nebyla otestována a ověřena - nutno přes použítm ji prověřit")]
    public class GAdtRC4Stream : Stream
    {
        private readonly Stream _baseStream;
        private readonly byte[] _key;
        /// <summary>
        /// Offset that selects the key byte; it starts at 0 at construction, and Seek replaces it
        /// with the base stream's absolute position.
        /// </summary>
        private long _position;

        public GAdtRC4Stream(Stream baseStream, byte[] key)
        {
            this._baseStream = baseStream;
            this._key = key;
            this._position = 0;
        }

        public override bool CanRead => this._baseStream.CanRead;

        public override bool CanSeek => this._baseStream.CanSeek;

        public override bool CanWrite => this._baseStream.CanWrite;

        public override long Length => this._baseStream.Length;

        public override long Position
        {
            get { return this._position; }
            set { this.Seek(value, SeekOrigin.Begin); }
        }

        public override void Flush()
        {
            this._baseStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = this._baseStream.Read(buffer, offset, count);
            for (int i = 0; i < bytesRead; i++)
            {
                buffer[offset + i] ^= this.GetKeyByte(this._position + i);
            }
            this._position += bytesRead;
            return bytesRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long newPosition = this._baseStream.Seek(offset, origin);
            this._position = newPosition;
            return newPosition;
        }

        public override void SetLength(long value)
        {
            this._baseStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // A copy is transformed so the caller's buffer stays unchanged.
            byte[] encrypted = new byte[count];
            for (int i = 0; i < count; i++)
            {
                encrypted[i] = (byte)(buffer[offset + i] ^ this.GetKeyByte(this._position + i));
            }
            this._baseStream.Write(encrypted, 0, count);
            this._position += count;
        }

        private byte GetKeyByte(long position)
        {
            // The key repeats every key-length bytes: with a 4-byte key, offset 10 uses key[2].
            // The key must be non-empty, or the modulo divides by zero.
            int index = (int)(position % this._key.Length);
            return this._key[index];
        }
    }
}
