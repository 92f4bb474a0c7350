using System;
using System.IO;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Archive
{
    /// <summary>
    /// Archive over a stream in the little-endian layout of the legacy files. It either loads
    /// (objects read themselves through Reader) or stores.
    /// </summary>
    public class MfcArchive : IArchive, IDisposable
    {
        private readonly bool _isStoring;

        public MfcArchive(Stream stream, bool isStoring = false)
        {
            _isStoring = isStoring;
            if (!isStoring)
            {
                Reader = new BinaryReader(stream, Encoding.ASCII, true);
            }
        }

        /// <summary>
        /// Reader of the archived stream; null when storing.
        /// </summary>
        public BinaryReader Reader { get; }

        public bool IsStoring()
        {
            return _isStoring;
        }

        public void Dispose()
        {
            Reader?.Dispose();
        }
    }
}
