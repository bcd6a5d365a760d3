/*
 * Wraps another stream and forwards every read, write, seek, length and position call to it
 * unchanged. Closing the wrapper flushes the inner stream instead of closing it, so the data
 * reaches that stream while the code that supplied it still owns it and must close it.
 */
using System.IO;

namespace Support
{
    internal class FlushOnCloseStream : Stream
    {
        private Stream InnerStream;

        internal FlushOnCloseStream(Stream aInnerStream)
        {
            InnerStream = aInnerStream;
        }

        public override bool CanRead
        {
            get { return InnerStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return InnerStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return InnerStream.CanWrite; }
        }

        public override void Flush()
        {
            InnerStream.Flush();
        }

        public override long Length
        {
            get { return InnerStream.Length; }
        }

        public override long Position
        {
            get { return InnerStream.Position; }
            set { InnerStream.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return InnerStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return InnerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            InnerStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            InnerStream.Write(buffer, offset, count);
        }

        public override void Close()
        {
            // base.Close runs first and then the inner stream is flushed. The inner stream stays
            // open and can still be used after the wrapper is closed.
            base.Close();
            InnerStream.Flush();
        }
    }
}
