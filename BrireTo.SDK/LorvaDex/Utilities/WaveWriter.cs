/*
 * Writes a PCM WAVE file. The constructor creates the file with a 44-byte header whose data length
 * is zero. Each WriteData call raises the RIFF size at offset 4 and the data size at offset 40 by
 * the byte count, then appends the samples. A reader and a writer share one stream for those
 * read-modify-write steps, so the header matches the bytes written so far.
 */
using System;
using System.IO;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class WaveWriter : IDisposable
    {
        public WaveWriter(short nChannels, int sampleRate, short bitDepth, string fileName)
        {
            _stream = File.Open(fileName, FileMode.Create);
            _w = new BinaryWriter(_stream);
            _r = new BinaryReader(_stream);

            _w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // 36 is the RIFF size with no samples: 4 bytes of WAVE, 24 of fmt chunk and 8 of data
            // chunk header.
            _w.Write(36);
            _w.Write(Encoding.ASCII.GetBytes("WAVE"));
            _w.Write(Encoding.ASCII.GetBytes("fmt "));
            _w.Write(16);
            _w.Write((short)1);
            _w.Write(nChannels);
            _w.Write(sampleRate);
            // Byte rate. For example, 44100 Hz, 16-bit stereo gives 44100 * 2 * 2 = 176400.
            _w.Write(sampleRate * (bitDepth / 8) * nChannels);
            // Block align. Two channels at 16 bits give 2 * 16 / 8 = 4 bytes per frame.
            _w.Write((short)(nChannels * bitDepth / 8));
            _w.Write(bitDepth);
            _w.Write(Encoding.ASCII.GetBytes("data"));
            // The data size starts at 0 and is raised by WriteData.
            _w.Write(0);
            _w.Flush();
        }

        public void WriteData(byte[] data, int offset, int count)
        {
            // An empty write leaves the header untouched.
            if (count == 0)
                return;

            _stream.Seek(4, SeekOrigin.Begin);
            int n = _r.ReadInt32();
            n += count;
            _stream.Seek(4, SeekOrigin.Begin);
            _w.Write(n);     //set overall file size

            _stream.Seek(40, SeekOrigin.Begin);
            n = _r.ReadInt32();
            n += count;
            _stream.Seek(40, SeekOrigin.Begin);
            _w.Write(n);     //set data chunk size

            // The header updates move the stream position, so the stream seeks back to the end
            // before appending.
            _stream.Seek(0, SeekOrigin.End);
            _w.Write(data, offset, count);
            _w.Flush();
        }

        /// <summary>
        /// Only the stream is closed and cleared. A second call returns at once.
        /// </summary>
        public void Close()
        {
            if (_stream == null) 
                return;

            _stream.Close();
            _stream.Dispose();
            _stream = null;
        }

        #region IDisposable Support
        private System.IO.Stream _stream;
        private BinaryWriter _w;
        private BinaryReader _r;

        private bool _disposed; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Close();
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
