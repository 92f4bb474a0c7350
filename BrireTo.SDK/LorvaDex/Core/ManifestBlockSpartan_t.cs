using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The manifest at offset 0 of a Spartan file: 32 + 12 + 6 x 16 + 8 = 148 bytes. The footer CRC
    /// covers the six entries, bytes 44 to 139.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ManifestBlockSpartan_t : ISupportByteArrayConversion
    {
        public FileInfoHeaderSpartan_t manifestHeader;
        public BlockHeaderSpartan_t blockHeader;
        // Entries in file order. SpartanRecordParser.Translate parses the fields that carry
        // FileSection, in declaration order.
        [FileSection(Section = SpartanFileBlock.Overall)]
        public ManifestEntrySpartan_t overallManifestEntry;
        [FileSection(Section = SpartanFileBlock.SessionLog)]
        public ManifestEntrySpartan_t sessionLogManifestEntry;
        [FileSection(Section = SpartanFileBlock.Note)]
        public ManifestEntrySpartan_t notesManifestEntry;
        [FileSection(Section = SpartanFileBlock.TimeHistory)]
        public ManifestEntrySpartan_t timeHistManifestEntry;
        [FileSection(Section = SpartanFileBlock.SoundRecords)]
        public ManifestEntrySpartan_t soundRecordsManifestEntry;
        [FileSection(Section = SpartanFileBlock.MeasHist)]
        public ManifestEntrySpartan_t measHistManifestEntry;
        public BlockFooterSpartan_t blockFooter;
    }
}
