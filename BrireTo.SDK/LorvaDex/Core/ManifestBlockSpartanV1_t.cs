/*
 * The version 1 manifest layout, marshalled field by field in declaration order. It matches
 * ManifestBlockSpartan_t except that the measurement history entry is missing, so the footer
 * follows directly after the sound records entry.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Version 1 manifest: five entries, no measurement history entry. 132 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ManifestBlockSpartanV1_t : ISupportByteArrayConversion
    {
        public FileInfoHeaderSpartan_t manifestHeader;
        public BlockHeaderSpartan_t blockHeader;
        public ManifestEntrySpartan_t overallManifestEntry;
        public ManifestEntrySpartan_t sessionLogManifestEntry;
        public ManifestEntrySpartan_t notesManifestEntry;
        public ManifestEntrySpartan_t timeHistManifestEntry;
        public ManifestEntrySpartan_t soundRecordsManifestEntry;
        /// <summary>
        /// Starts at byte 124, since 32 + 12 + 5 × 16 = 124.
        /// </summary>
        public BlockFooterSpartan_t blockFooter;
    }
}
