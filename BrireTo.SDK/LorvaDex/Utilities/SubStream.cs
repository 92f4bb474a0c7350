/*
 * Presents a window of Length bytes from a source stream as a stream of its own. The window
 * position is kept in _position and mapped to _start + _position on a backing stream that the
 * instance owns. File sources are reopened by name for reading, so each instance has its own
 * handle and position; other sources are copied into memory up front, and their window starts at
 * 0. Reads are clipped to the window, and disposing the instance closes the backing stream it
 * created, not the caller's.
 */
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SubStream : Stream
    {
        private Stream _source;
        private long _start;
        private long _length;

        private long _position;
        private bool _isDisposed;

        public SubStream(Stream source, long start, long length)
        {
            // FileShare.ReadWrite lets this handle read the file while it stays open for reading
            // and writing elsewhere.
            if((source as FileStream) is FileStream fs)
            {
                //this will let us use substreams on common files across multiple thread
                _source = new FileStream(fs.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            else
            {
                var ms = new MemoryStream();

                if (source != null)
                {
                    // The source is moved back to start after the copy. length becomes the count
                    // that CopyBytesTo reports, and the window is limited to that count.
                    source.Seek(start, SeekOrigin.Begin);
                    length = source.CopyBytesTo(ms, (int)length);
                    source.Seek(start, SeekOrigin.Begin);
                }
                else
                {
                    length = 0;
                }

                _source = ms;
                start = 0;
            }

            _start = start;
            _length = length;
        }

        public override bool CanRead => _source?.CanRead ?? false;

        public override bool CanSeek => _source?.CanSeek ?? false;

        public override bool CanWrite => _source?.CanWrite ?? false;

        public override long Length => _length;

        /// <summary>
        /// For memory-backed instances this is 0, not the offset within the original source.
        /// </summary>
        public long Offset => _start;

        public override int ReadTimeout => int.MaxValue;

        public override long Position
        {
            get => _position;
            set
            {
                _position = value;

                if(_source != null)
                {
                    long safety = _start + _position;

                    // A target before the start of the source is clamped to 0, while the window
                    // position keeps the value that was set.
                    _source.Position = safety >= 0 ? safety : 0;
                }
            }
        }

        public override void Flush()
        {
            if(_source != null)
            {
                _source.Flush();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int retVal = 0;

            if (_source != null)
            {
                // Moves the backing stream to _start + _position before each read, so every read
                // comes from the window's current offset.
                Seek(0, SeekOrigin.Current);

                // Clips the request to what remains. For example, Length 100, position 90 and
                // count 50 read at most 10 bytes; at or past the end, Read returns 0 without
                // touching the source.
                count = (int)Math.Min(count, _length - _position);

                if (count > 0)
                {
                    retVal = _source.Read(buffer, offset, count);
                    _position += retVal;
                }
            }
            else
            {
                throw new ObjectDisposedException(nameof(SubStream));
            }

            return retVal;
        }

        /// <summary>
        /// Turns an origin-relative offset into a window offset. With Length 100, (-4, End) gives
        /// 96, and (5, Current) at position 10 gives 15.
        /// </summary>
        private long ResovleToAbsoluteSeek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Current: // relative to current
                    offset += _position;
                    break;
                case SeekOrigin.End: // relative to end of stream
                    offset += _length;
                    break;
                case SeekOrigin.Begin: // relative to beginning of stream
                    break;
            }

            return offset;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long retVal = 0;

            if (_source != null)
            {
                offset = ResovleToAbsoluteSeek(offset, origin);
                _position = offset;

                if (_position > _length)
                {
                    retVal = _source.Seek(_length - _position, SeekOrigin.End) - _source.Length + _length; //use seek end to expand underlying stream if we have to
                }
                else if (_position < 0)
                {
                    retVal = _source.Seek(_start, SeekOrigin.Begin);
                }
                else
                {
                    // Inside the window, the return value is the window offset: with start 1000,
                    // Seek(10, Begin) puts the source at 1010 and returns 10.
                    retVal = _source.Seek(offset + _start, SeekOrigin.Begin) - _start;
                }
            }
            else
            {
                throw new ObjectDisposedException(nameof(SubStream));
            }

            return retVal;
        }

        public override void SetLength(long value)
        {
            if (_source != null)
            {
                // Only growing the backing stream past its current size changes anything. A value
                // that fits in the existing source leaves Length unchanged.
                if (value + _start > _source.Length)
                {
                    _source.SetLength(value + _start);
                    _length = value;
                }
            }
            else
            {
                throw new ObjectDisposedException(nameof(SubStream));
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
             throw new NotSupportedException("Currently cannot write to a SubStream");
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // _source is always a stream the constructor created, so disposing it
                        // leaves the caller's stream open. Once _source is null, Read, Seek and
                        // SetLength throw ObjectDisposedException, and _isDisposed keeps later
                        // Dispose calls from doing more.
                        if (_source?.CanRead ?? false)
                        {
                            _source?.Dispose();
                            _source = null;
                        }
                    }

                    _isDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
