// Stands in for a meter: the part of its HTTP SDK interface that ConnectionExtensions calls
// through ILDConnection. It takes a whole admin file (/sdk?func=uploadadminfile) and the staged
// upload (/v2/sdk?func=upload, stage=start|send|close), and keeps every file it receives in a
// folder. Replies are built as a meter's link builds them: JSON bytes through RawResponse.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.Stubs.Meter
{
    /// <summary>
    /// One block as it arrived: the upload's file name, its block number and its length.
    /// </summary>
    public class ReceivedBlock
    {
        public string FileName { get; set; }
        public int BlockNum { get; set; }
        public int Length { get; set; }
    }

    public class MeterConnectionStub : ILDConnection
    {
        private class Upload
        {
            public string FileName;
            public byte[] Content;
        }

        private readonly ConcurrentDictionary<int, Upload> _uploads = new ConcurrentDictionary<int, Upload>();
        private readonly ConcurrentQueue<ReceivedBlock> _blocks = new ConcurrentQueue<ReceivedBlock>();
        private int _nextKey;

        /// <summary>
        /// The meter keeps received files in storageFolder; a staged upload is offered in blocks
        /// of blockSize bytes with at most streams blocks in flight.
        /// </summary>
        public MeterConnectionStub(string storageFolder, int blockSize = 1024, int streams = 2)
        {
            StorageFolder = storageFolder;
            BlockSize = blockSize;
            Streams = streams;
            Directory.CreateDirectory(storageFolder);
        }

        public string StorageFolder { get; }
        public int BlockSize { get; }
        public int Streams { get; }

        /// <summary>
        /// The blocks of staged uploads in the order they arrived.
        /// </summary>
        public IReadOnlyList<ReceivedBlock> ReceivedBlocks => _blocks.ToList();

        public async Task<JsonResponse> GetJsonAsync(string query, byte[] body = null)
        {
            // A meter answers over the network: never on the caller's own stack.
            await Task.Yield();

            int q = query.IndexOf('?');
            string path = q < 0 ? query : query.Substring(0, q);
            var args = HttpUtility.ParseQueryString(q < 0 ? string.Empty : query.Substring(q + 1));

            JObject reply;
            try
            {
                if (path == "/sdk" && args["func"] == "uploadadminfile")
                {
                    reply = StoreAdminFile(args["path"], body ?? new byte[0]);
                }
                else if (path == "/v2/sdk" && args["func"] == "upload")
                {
                    switch (args["stage"])
                    {
                        case "start": reply = Start(args["filename"], long.Parse(args["fileSize"])); break;
                        case "send": reply = Send(int.Parse(args["key"]), int.Parse(args["blockNum"]), int.Parse(args["__length__"]), body); break;
                        case "close": reply = Close(int.Parse(args["key"])); break;
                        default: throw new InvalidOperationException($"unknown upload stage '{args["stage"]}'");
                    }
                }
                else
                {
                    throw new InvalidOperationException($"unknown request '{query}'");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is ArgumentException)
            {
                return Reply(false, new JObject { ["Error"] = ex.Message });
            }

            return Reply(true, reply);
        }

        private static JsonResponse Reply(bool success, JObject json)
        {
            var raw = new RawResponse(Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None)))
            {
                Success = success,
                Error = success ? LDError.Success : LDError.IoErrorIoError,
            };
            return raw.JsonResponseFromRawResponse(JsonSanitization.All);
        }

        /// <summary>
        /// The file's place in the storage folder; the remote path may not leave it.
        /// </summary>
        private string LocalPath(string remotePath)
        {
            if (string.IsNullOrWhiteSpace(remotePath))
            {
                throw new ArgumentException("no file name");
            }
            string root = Path.GetFullPath(StorageFolder);
            string local = Path.GetFullPath(Path.Combine(root, remotePath.TrimStart('/', '\\')));
            if (!local.StartsWith(root + Path.DirectorySeparatorChar))
            {
                throw new ArgumentException($"path '{remotePath}' is outside the meter's storage");
            }
            return local;
        }

        private JObject StoreAdminFile(string remotePath, byte[] body)
        {
            string local = LocalPath(remotePath);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllBytes(local, body);
            return new JObject { ["path"] = remotePath, ["size"] = body.Length };
        }

        private JObject Start(string fileName, long fileSize)
        {
            LocalPath(fileName);
            if (fileSize < 0 || fileSize > int.MaxValue)
            {
                throw new ArgumentException($"file size {fileSize} out of range");
            }
            int key = Interlocked.Increment(ref _nextKey);
            _uploads[key] = new Upload { FileName = fileName, Content = new byte[fileSize] };
            return new JObject { ["blockSize"] = BlockSize, ["streams"] = Streams, ["key"] = key };
        }

        private JObject Send(int key, int blockNum, int length, byte[] body)
        {
            if (!_uploads.TryGetValue(key, out var upload))
            {
                throw new InvalidOperationException($"no upload with key {key}");
            }
            long offset = (long)blockNum * BlockSize;
            if (body == null || body.Length != length || length > BlockSize || blockNum < 0 || offset + length > upload.Content.Length)
            {
                throw new ArgumentException($"block {blockNum} of {body?.Length ?? 0} bytes does not fit the upload");
            }
            Buffer.BlockCopy(body, 0, upload.Content, (int)offset, length);
            _blocks.Enqueue(new ReceivedBlock { FileName = upload.FileName, BlockNum = blockNum, Length = length });
            return new JObject { ["key"] = key, ["blockNum"] = blockNum };
        }

        /// <summary>
        /// Keeps the file at the size announced by the start stage, each block at its offset.
        /// </summary>
        private JObject Close(int key)
        {
            if (!_uploads.TryRemove(key, out var upload))
            {
                throw new InvalidOperationException($"no upload with key {key}");
            }
            File.WriteAllBytes(LocalPath(upload.FileName), upload.Content);
            return new JObject { ["key"] = key, ["fileSize"] = upload.Content.Length };
        }
    }
}
