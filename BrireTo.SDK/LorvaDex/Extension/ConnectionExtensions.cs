using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace BrireTo.SDK.LorvaDex.Extension
{
	public static class ConnectionExtensions
	{
		/// <summary>
		/// Sends the whole buffer in one request; the path is URL-encoded so separators and spaces
		/// survive the query string.
		/// </summary>
		public static async Task<JObject> Upload(this ILDConnection conn, string path, byte[] buffer)
		{
			var query = "/sdk?func=uploadadminfile&path=" + HttpUtility.UrlEncode(path);

			return (await conn.GetJsonAsync(query, buffer)).Json as JObject;
		}

		public static Task<JObject> Upload(this ILDConnection conn, VerbatimTransferFileType type, string remoteName, System.IO.Stream source)
		{
			return Task.Run(async () =>
			{
				long startPos = source.Position;          // keep our starting position in case it is not at the first position

				long length = source.Length - startPos;   // This is the file length of the file we are writing

				var blockIndex = 0;
				var result = new JObject();

				// The start stage returns the block size, the number of parallel streams and the
				// key that later send and close requests must carry.
				var query = string.Format("/v2/sdk?func=upload&stage=start&filename={0}&type={1}&fileSize={2}", HttpUtility.UrlEncode(remoteName), (int)type, length);

				using (var resp = await conn.GetJsonAsync(query))
				{
					if (resp?.Success == true)
					{
						if ((resp.Json as JObject) is JObject startResultJson && startResultJson.ContainsKey("blockSize"))
						{
							int blockSize = (int)startResultJson["blockSize"];
							int streams = (int?)startResultJson["streams"] ?? 1;
							// Block count rounds up: a 10,000 byte file with 4,096 byte blocks
							// gives 2 full blocks plus 1 partial, so 3.
							int blockCount = (int)(length / blockSize);
							int key = (int)startResultJson["key"];

							if (length % blockSize != 0)
								blockCount++;

							// Each queued buffer is one free stream slot; at most "streams" blocks
							// are in flight at once.
							var buffers = new ConcurrentQueue<byte[]>();

							// Prime the pump
							for (int ix = 0; ix < streams; ix++)
							{
								buffers.Enqueue(new byte[blockSize]);
							}

							var tcs = new TaskCompletionSource<bool>();
							int sentCount = 0;
							bool blockFailed = false;

							// An empty file has no blocks, so nothing would ever complete the wait
							// below.
							if (blockCount == 0)
								tcs.SetResult(true);
							
							while (blockIndex < blockCount)
							{
								// All slots are busy; poll until a send finishes and returns its
								// buffer.
								if (buffers.IsEmpty)
								{
									await Task.Delay(10);
									continue;
								}

								if (buffers.TryDequeue(out var buffer))
								{
									// Seeks from the saved start so each block is read at its own
									// offset regardless of where the last read left the stream.
									source.Seek(startPos + (blockIndex * blockSize), System.IO.SeekOrigin.Begin);

									int blockLength = source.Read(buffer, 0, buffer.Length);

									if (blockLength > 0)
									{
										// A short final block is copied so only the bytes read are
										// sent, and the length in the query matches.
										var buffTemp = blockLength < buffer.Length ? buffer.Take(blockLength).ToArray() : buffer;
										// Captures the index for the background send, since
										// blockIndex moves on before the send runs.
										var tempBlockIndex = blockIndex;

										Task.Run(async () =>
										{
											var sendQuery = string.Format("/v2/sdk?func=upload&stage=send&key={0}&blockNum={1}&__length__={2}", key, tempBlockIndex, buffTemp.Length);

											try
											{
												using (var blockResp = await conn.GetJsonAsync(sendQuery, buffTemp))
												{
													// A block the meter does not acknowledge fails the
													// upload.
													if (!(blockResp?.Success == true && (blockResp.Json as JObject) is JObject respJson && respJson.ContainsKey("blockNum")))
													{
														blockFailed = true;
													}
												}
											}
											catch (Exception)
											{
												blockFailed = true;
											}
											// The buffer goes back to the pool whether or not the
											// block went through, so the loop never waits on a lost
											// slot.
											buffers.Enqueue(buffer);

											// Done once every block's send has finished, whichever
											// finishes last, so close never overtakes a block.
											if (Interlocked.Increment(ref sentCount) >= blockCount)
											{
												tcs.SetResult(true);
											}
										});
										blockIndex++;
									}
								}
							}
							await tcs.Task;

							// The close stage tells the meter the upload with this key is done;
							// its reply is not read.
							query = string.Format("/v2/sdk?func=upload&stage=close&key={0}", key);

							using (var closeResp = await conn.GetJsonAsync(query))
							{
							}

							if (blockFailed)
							{
								result["Result"] = "Failed";
							}
						}
					}
					else
					{
						// A failed start stage, or a block that failed, marks the result; a finished
						// upload returns an empty object.
						result["Result"] = "Failed";
					}
				}
				return result;
			});

		}
	}
}
