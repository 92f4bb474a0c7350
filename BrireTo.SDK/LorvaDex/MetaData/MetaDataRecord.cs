  using System;
  using System.IO;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Threading.Tasks;
  using Newtonsoft.Json;
  using BrireTo.SDK.LorvaDex.Core;
  using BrireTo.SDK.LorvaDex.Interface;
  using BrireTo.SDK.LorvaDex.Legacy;
  using BrireTo.SDK.LorvaDex.Utilities;
  using BrireTo.SDK.LorvaDex.Extension;

  namespace BrireTo.SDK.LorvaDex.MetaData
  {
    /// <summary>
    /// Writes the metadata blocks after the measured data, then the manifest, then an 8-byte end
    /// tag. It works only when ManifestBlock is set, because the manifest supplies the position
    /// where the measured data ends.
    /// </summary>
    public class MetaDataRecord : IMetaDataRecord
    {
      #region Public Properties

      public IGeneralMetaBlock GeneralBlock { get; set; } = new GeneralMetaBlock();
      public IEditBandMetaBlock EditBandBlock { get; set; } = new EditBandMetaBlock();
      public IChartMetaBlock ChartBlock { get; set; } = new ChartMetaBlock();
      public ICommentMetaBlock MarkersBlock { get; set; } = new CommentMetaBlock();
      public SoundRecordMetaBlock SoundRecordBlock { get; set; }
      public ManifestMetaBlock ManifestBlock { get; set; }
      public IRt60DecayMetaBlock Rt60DecayBlock { get; set; } = new Rt60DecayMetaBlock();
      public string FileName { get; set; }
      public bool IsModified { get; set; }
      public bool IsReadOnlyFile { get; set; }
      public string UniqueFileId { get; set; }

      #endregion // Public Properties

      #region Constructor(s)

      public MetaDataRecord()
      {
      }

      #endregion // Constructor(s)

      #region Public Methods

      /// <summary>
      /// Appends the current MetaData blocks to the end of the file.
      /// </summary>
      /// <returns>true: write was successful</returns>
      public Task<bool> AppendMetaBlocks()
      {
        return AppendMetaBlocks(FileName);
      }

      /// <summary>
      /// Appends the current MetaData blocks to the end of the file.
      /// </summary>
      /// <param name="fileName"></param>
      /// <returns>true: write is successful</returns>
      public async Task<bool> AppendMetaBlocks(string fileName)
      {
        bool result = false;

        try
        {
          // FileShare.Read lets other readers keep the file open while this writer truncates and
          // rewrites its tail.
          using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read | FileAccess.Write, FileShare.Read))
          {
            result = await AppendMetaBlocks(fs);
          }
        }
        catch (Exception ex)
        {
          // The exception text is built and then dropped, so any failure shows up only as a false
          // result.
          ex.ToFullExceptionString(int.MaxValue);
        }

        return result;
      }

      /// <summary>
      /// Appends the current MetaData blocks to the end of the file.
      /// </summary>
      /// <param name="fs"></param>
      /// <returns>true: write was successful</returns>
      public Task<bool> AppendMetaBlocks(FileStream fs)
      {
        // Starts as false, so a null ManifestBlock or a stream that cannot be written reports
        // failure because nothing was written.
        bool result = false;
        try
        {
          // Without a manifest there is no known end of the measured data, and writing anywhere
          // else could overwrite that data.
          if (ManifestBlock != null && fs.CanWrite)
          {
            BlockHeader_t hdr = new BlockHeader_t();
            MetaBlockInfo blockInfo = null;
            int hdrLen = Marshal.SizeOf(hdr);
            string metaJson = string.Empty;
            int metaTag = (int)BlockTag.GeneralInfo;

            // Seek to the start of the MetaData record if necessary
            if (ManifestBlock.EndOfMeterDataPos != fs.Position)
            {
              // Every write starts at the end of the measured data, so any old metadata is
              // overwritten in place rather than piled up after it.
              fs.Seek(ManifestBlock.EndOfMeterDataPos, SeekOrigin.Begin);
            }

            #region General Block

            if (GeneralBlock != null)
            {
              // The manifest may still list this block under its 4.0 tag. Reusing that entry keeps
              // one entry per block rather than adding a duplicate.
              blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              if (blockInfo == null)
              {
                // Try the 4.0 tag for this block
                metaTag = (int)BlockTag40.GeneralInfo;
                blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              }

              if (blockInfo == null)
              {
                // Not in the manifest, add it
                blockInfo = new MetaBlockInfo(BlockTag.GeneralInfo);
                ManifestBlock.BlockList.Add(blockInfo);
              }

              // Create the json string
              metaJson = JsonConvert.SerializeObject(GeneralBlock);

              // The header always uses the current tag, even when the manifest entry found above
              // carries the 4.0 tag.
              hdr.tag = (uint)BlockTag.GeneralInfo;
              hdr.length = (uint)(metaJson.Length + hdrLen);
              hdr.records = 1;
              hdr.this_prev = 0;
              hdr.ver = 1;

              // Write the header and general data json string to the file
              byte[] buff = hdr.StructToByteArray<BlockHeader_t>();
              byte[] metaData = metaJson.StringToByteArray();
              fs.Write(buff, 0, buff.Length);
              // The manifest offset points past the header, at the start of the JSON, and its
              // length counts only the JSON bytes.
              blockInfo.Offset = fs.Position;
              blockInfo.Length = metaData.Length;
              fs.Write(metaData, 0, metaData.Length);
              // After every block this marks the end of the blocks written so far. The manifest
              // offset below relies on it.
              ManifestBlock.NextMetaBlockPos = fs.Position;
            }

            #endregion // General Block

            #region EditBand Block

            if (EditBandBlock != null)
            {
              metaTag = (int)BlockTag.EditBands;
              blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              if (blockInfo == null)
              {
                // Try the 4.0 tag for this block
                metaTag = (int)BlockTag40.EditBands;
                blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              }

              if (blockInfo == null)
              {
                // Not in the manifest, add it
                blockInfo = new MetaBlockInfo(BlockTag.EditBands);
                ManifestBlock.BlockList.Add(blockInfo);
              }

              // Create the json string
              metaJson = JsonConvert.SerializeObject(EditBandBlock);

              hdr.tag = (uint)BlockTag.EditBands;
              hdr.length = (uint)(metaJson.Length + hdrLen);
              hdr.records = 1;
              hdr.this_prev = 0;
              hdr.ver = 1;

              // Write the header and general data json string to the file
              byte[] buff = hdr.StructToByteArray<BlockHeader_t>();
              byte[] metaData = metaJson.StringToByteArray();
              fs.Write(buff, 0, buff.Length);
              blockInfo.Offset = fs.Position;
              blockInfo.Length = metaData.Length;
              fs.Write(metaData, 0, metaData.Length);
              ManifestBlock.NextMetaBlockPos = fs.Position;
            }

            #endregion // EditBand Block

            #region Comments Block

            if (MarkersBlock != null)
            {
              metaTag = (int)BlockTag.Comments;
              blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              if (blockInfo == null)
              {
                // Try the 4.0 tag for this block
                metaTag = (int)BlockTag40.Comments;
                blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              }

              if (blockInfo == null)
              {
                // Not in the manifest, add it
                blockInfo = new MetaBlockInfo(BlockTag.Comments);
                ManifestBlock.BlockList.Add(blockInfo);
              }

              // Create the json string
              metaJson = JsonConvert.SerializeObject(MarkersBlock);

              hdr.tag = (uint)BlockTag.Comments;
              hdr.length = (uint)(metaJson.Length + hdrLen);
              hdr.records = 1;
              hdr.this_prev = 0;
              hdr.ver = 1;

              // Write the header and general data json string to the file
              byte[] buff = hdr.StructToByteArray<BlockHeader_t>();
              byte[] metaData = metaJson.StringToByteArray();
              fs.Write(buff, 0, buff.Length);
              blockInfo.Offset = fs.Position;
              blockInfo.Length = metaData.Length;
              fs.Write(metaData, 0, metaData.Length);
              ManifestBlock.NextMetaBlockPos = fs.Position;
            }

            #endregion // Comments Block

            #region Rt60 Decay Block

            if (Rt60DecayBlock != null)
            {
              metaTag = (int)BlockTag.Rt60Decay;
              blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              if (blockInfo == null)
              {
                // Try the 4.0 tag for this block
                metaTag = (int)BlockTag40.Rt60Decay;
                blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              }

              if (blockInfo == null)
              {
                // Not in the manifest, add it
                blockInfo = new MetaBlockInfo(BlockTag.Rt60Decay);
                ManifestBlock.BlockList.Add(blockInfo);
              }

              // Create the json string
              metaJson = JsonConvert.SerializeObject(Rt60DecayBlock);

              hdr.tag = (uint)BlockTag.Rt60Decay;
              hdr.length = (uint)(metaJson.Length + hdrLen);
              hdr.records = 1;
              hdr.this_prev = 0;
              hdr.ver = 1;

              // Write the header and general data json string to the file
              byte[] buff = hdr.StructToByteArray<BlockHeader_t>();
              byte[] metaData = metaJson.StringToByteArray();
              fs.Write(buff, 0, buff.Length);
              blockInfo.Offset = fs.Position;
              blockInfo.Length = metaData.Length;
              fs.Write(metaData, 0, metaData.Length);
              ManifestBlock.NextMetaBlockPos = fs.Position;
            }

            #endregion // Rt60 Decay Block

            #region Chart Block

            if (ChartBlock != null)
            {
              metaTag = (int)BlockTag.ChartInfo;
              blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              if (blockInfo == null)
              {
                // Try the 4.0 tag for this block
                metaTag = (int)BlockTag40.ChartInfo;
                blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              }

              if (blockInfo == null)
              {
                // Not in the manifest, add it
                blockInfo = new MetaBlockInfo(BlockTag.ChartInfo);
                ManifestBlock.BlockList.Add(blockInfo);
              }

              // Create the json string
              metaJson = JsonConvert.SerializeObject(ChartBlock);

              hdr.tag = (uint)BlockTag.ChartInfo;
              hdr.length = (uint)(metaJson.Length + hdrLen);
              hdr.records = 1;
              hdr.this_prev = 0;
              hdr.ver = 1;

              // Write the header and general data json string to the file
              byte[] buff = hdr.StructToByteArray<BlockHeader_t>();
              byte[] metaData = metaJson.StringToByteArray();
              fs.Write(buff, 0, buff.Length);
              blockInfo.Offset = fs.Position;
              blockInfo.Length = metaData.Length;
              fs.Write(metaData, 0, metaData.Length);
              ManifestBlock.NextMetaBlockPos = fs.Position;
            }

            #endregion // Chart Block

            #region Sound Record Block

            // SoundRecordBlock has no default value, so this block is written only after a caller
            // assigns it.
            if (SoundRecordBlock != null)
            {
              metaTag = (int)BlockTag.SoundRecords;
              blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              if (blockInfo == null)
              {
                // Try the 4.0 tag for this block
                metaTag = (int)BlockTag40.SoundRecords;
                blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == metaTag).FirstOrDefault();
              }

              if (blockInfo == null)
              {
                // Not in the manifest, add it
                blockInfo = new MetaBlockInfo(BlockTag.SoundRecords);
                ManifestBlock.BlockList.Add(blockInfo);
              }

              // Create the json string
              metaJson = JsonConvert.SerializeObject(SoundRecordBlock);

              hdr.tag = (uint)BlockTag.SoundRecords;
              hdr.length = (uint)(metaJson.Length + hdrLen);
              hdr.records = 1;
              hdr.this_prev = 0;
              hdr.ver = 1;

              // Write the header and general data json string to the file
              byte[] buff = hdr.StructToByteArray<BlockHeader_t>();
              byte[] metaData = metaJson.StringToByteArray();
              fs.Write(buff, 0, buff.Length);
              blockInfo.Offset = fs.Position;
              blockInfo.Length = metaData.Length;
              fs.Write(metaData, 0, metaData.Length);
              ManifestBlock.NextMetaBlockPos = fs.Position;
            }

            #endregion // Sound Record Block

            #region Manifest Block

            // Now the Manifest Block
            metaJson = JsonConvert.SerializeObject(ManifestBlock);

            hdr.tag = (uint)BlockTag.Manifest;
            hdr.length = (uint)(metaJson.Length + hdrLen);
            hdr.records = 1;
            // The manifest header carries the end tag value in this_prev, unlike the data blocks,
            // which use 0.
            hdr.this_prev = 1296454484;
            hdr.ver = 1;

            // Write the header and general data json string to the file
            byte[] mnfstBuff = hdr.StructToByteArray<BlockHeader_t>();
            byte[] mnfstMetaData = metaJson.StringToByteArray();
            fs.Write(mnfstBuff, 0, mnfstBuff.Length);
            // The manifest records its blocks' offsets, so it is serialized only after every block
            // has been written.
            fs.Write(mnfstMetaData, 0, mnfstMetaData.Length);

            // Keep a copy of the offset back from the end of the file to where the Manifest block begins
            // so that it can be written as the last int in the file. See below in end tag.
            int calculatedStartOfManifestOffset = (int)(ManifestBlock.NextMetaBlockPos - (fs.Position + sizeof(uint) + sizeof(int)));

            // Restore this for next write
            ManifestBlock.NextMetaBlockPos = ManifestBlock.EndOfMeterDataPos;

            #endregion // Manifest Block

            // Write the meta record end tag
            metaTag = 1296454484;
            fs.Write(BitConverter.GetBytes(metaTag), 0, 4);

            // Write the length of the data, starting at the manifest
            fs.Write(BitConverter.GetBytes(calculatedStartOfManifestOffset), 0, 4);

            // A shorter rewrite would otherwise leave the tail of older metadata after the new end
            // tag.
            if (fs.Position != fs.Length)
            {
              // Set the file length
              fs.SetLength(fs.Position);
            }

            result = true;
          }
        }
        catch (Exception ex)
        {
          ex.ToFullExceptionString(int.MaxValue);
          result = false;
        }

        return Task.FromResult(result);
      }

      #endregion // Public Methods
    }
  }
