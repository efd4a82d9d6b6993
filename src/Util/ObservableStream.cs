/*
 * Wraps another stream and reports position moves. Read, Write, Seek and setting Position forward
 * to the wrapped stream, then call OnPositionChanged with the position taken beforehand. That
 * raises PositionChanged carrying the old and new positions. Events fire only when the wrapped
 * stream can seek; otherwise the calls simply pass through. Disposing the wrapper disposes the
 * wrapped stream.
 */
using System;
using System.IO;

namespace MeldeRix.Util
{
    /// <summary>
    /// Both positions are read from the wrapped stream, one before and one after a single
    /// operation.
    /// </summary>
    public class StreamPositionEventArgs : EventArgs
    {
        public long NewPosition { get; private set; }
        public long OldPosition { get; private set; }
        public StreamPositionEventArgs(long newPos, long oldPos)
        {
            NewPosition = newPos;
            OldPosition = oldPos;
        }
    }

    public class ObservableStream : Stream
    {
        /// <summary>
        /// Owned by the wrapper: Dispose(true) disposes it.
        /// </summary>
        private readonly Stream baseStream;
        private bool disposed;
        public event EventHandler<StreamPositionEventArgs> PositionChanged;

        public ObservableStream(Stream stream)
        {
            baseStream = stream;
        }

        public override long Position
        {
            get
            {
                if (!CanSeek)
                    throw new NotSupportedException();
                return baseStream.Position;
            }
            set
            {
                if (!CanSeek)
                    throw new NotSupportedException();
                var oldPos = CanSeek ? Position : 0;
                baseStream.Position = value;
                OnPositionChanged(oldPos);
            }
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // The old position is read before the call. The event fires even when nothing moved;
            // for example, a Read returning 0 at end of stream reports equal old and new
            // positions.
            var oldPos = CanSeek ? Position : 0;
            var read = baseStream.Read(buffer, offset, count);
            OnPositionChanged(oldPos);
            return read;
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            var oldPos = CanSeek ? Position : 0;
            var newPos = baseStream.Seek(offset, origin);
            OnPositionChanged(oldPos);
            return newPos;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var oldPos = CanSeek ? Position : 0;
            baseStream.Write(buffer, offset, count);
            OnPositionChanged(oldPos);
        }

        public override bool CanRead
        {
            get { return baseStream.CanRead; }
        }
        public override bool CanSeek
        {
            get { return baseStream.CanSeek; }
        }
        public override bool CanWrite
        {
            get { return baseStream.CanWrite; }
        }
        public override void Flush()
        {
            baseStream.Flush();
        }

        public override long Length
        {
            get
            {
                if (!CanSeek)
                    throw new NotSupportedException();
                return baseStream.Length;
            }
        }
        public override void SetLength(long value)
        {
            if (!CanSeek)
                throw new NotSupportedException();
            baseStream.SetLength(value);
        }

        void OnPositionChanged(long oldPos)
        {
            // No event is raised without subscribers or on a non-seekable stream, since Position
            // would throw there.
            if (CanSeek && PositionChanged != null)
                PositionChanged(this, new StreamPositionEventArgs(Position, oldPos));
        }

        protected override void Dispose(bool disposing)
        {
            // The flag ensures repeated Dispose calls dispose the wrapped stream only once.
            if (!disposed)
            {
                if (disposing)
                    baseStream.Dispose();
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
