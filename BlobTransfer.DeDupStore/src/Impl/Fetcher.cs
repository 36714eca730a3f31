/*
 * Serves one blob, found by its external key, part by part to actors that send FetchRequest. Run
 * starts loading the level 0 chunk list at once, then answers each request through NextPartAsync.
 * NextPartAsync waits a bounded time first for that list and then for the pending part read. Parts
 * hold up to 100 chunks and go out in list order, with nextChunk_ as the shared cursor. After an
 * OK reply the next part's read starts at once, so it runs while the caller handles the current
 * one.
 */
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Logging;
using Ralneren.DeDupStore;

namespace BlobTransfer.DeDupStore.Impl
{
	/// <summary>
	/// Asks the Fetcher for the next part of its blob; the reply goes to fetchCollector. The waits
	/// (ms) bound how long the Fetcher may take before it answers TEMPORARY_UNAVAILABLE.
	/// </summary>
	public class FetchRequest : Message
	{
		public Address fetchCollector = null!;
		public int waitForLevel0List;
		public int waitForNextPartBlock;
	}

	public class FetchReply : Message
	{
		public FetchPartReport.Status status;
		public DisposableArraySegment<byte>? blobPart;
		public string errMsg = "";
	}

	/// <summary>
	/// Reads one blob part by part for FetchNextPart: the level 0 list is loaded as the actor
	/// starts, and each part is read while the previous one is on its way. The last part is DONE.
	/// </summary>
	public class Fetcher : ActorBase
	{
		private const int ChunksPerPart = 100;

		private readonly BlobTransfer.ChunkStore.ChunkStore chunkStore_;
		private readonly Guid externalKey_;
		private readonly ALog alog_ = new("Fetcher");
		private Task<List<string>?>? level0Task_;
		private Task<FetchReply>? partTask_;
		private int nextChunk_;
		private string lastErrMsg_ = "";

		public static async Task<Fetcher?> Create(BlobTransfer.ChunkStore.ChunkStore chunkStore, Guid externalKey)
		{
			var fetcher = new Fetcher(chunkStore, externalKey);
			return await fetcher.StartAsync() ? fetcher : null;
		}

		private Fetcher(BlobTransfer.ChunkStore.ChunkStore chunkStore, Guid externalKey) : base(20)
		{
			chunkStore_ = chunkStore;
			externalKey_ = externalKey;
		}

		protected override async Task Run()
		{
			level0Task_ = LoadLevel0ListAsync();
			while (KeepOn())
			{
				var msg = await WaitAsync();
				if (msg.IsStop())
					break;
				if (msg is FetchRequest request)
					request.fetchCollector.Send(await NextPartAsync(request));
			}
		}

		private async Task<FetchReply> NextPartAsync(FetchRequest request)
		{
			if (!chunkStore_.Ready())
				return new FetchReply { status = FetchPartReport.Status.NOT_ONLINE, errMsg = "The chunk store is not online." };
			// A timeout leaves level0Task_ running, so a later request can use its result.
			if (!await CompletesWithin(level0Task_!, request.waitForLevel0List))
				return new FetchReply { status = FetchPartReport.Status.TEMPORARY_UNAVAILABLE, errMsg = "Loading the list of chunks." };
			var level0 = await level0Task_!;
			if (level0 == null)
				return new FetchReply { status = FetchPartReport.Status.NOT_COMPLETE, errMsg = lastErrMsg_ };

			// A read left pending by an earlier TEMPORARY_UNAVAILABLE reply is reused here, so its
			// part is neither skipped nor read twice.
			partTask_ ??= ReadPartAsync(level0);
			if (!await CompletesWithin(partTask_, request.waitForNextPartBlock))
				return new FetchReply { status = FetchPartReport.Status.TEMPORARY_UNAVAILABLE, errMsg = "Reading the next part." };
			var reply = await partTask_;
			// After DONE, NOT_COMPLETE or ERROR no read is pending, and the next request starts a
			// new one from nextChunk_.
			partTask_ = reply.status == FetchPartReport.Status.OK ? ReadPartAsync(level0) : null;
			return reply;
		}

		private static async Task<bool> CompletesWithin(Task task, int milliSec)
		{
			// A negative wait becomes 0, so the call only checks for completion, since
			// Task.Delay(-1) would wait forever.
			return task == await Task.WhenAny(task, Task.Delay(Math.Max(milliSec, 0)));
		}

		private async Task<List<string>?> LoadLevel0ListAsync()
		{
			var topKey = await chunkStore_.GetTopKeyInfo(externalKey_.ToByteArray());
			// blobLevel stays -1 when the store does not know the key.
			if (topKey.blobLevel < 0)
			{
				lastErrMsg_ = "Unknown external key: " + externalKey_ + ".";
				return null;
			}
			var (ok, level0, _) = await new DeDupUtils(chunkStore_).GetLevel0List(topKey.blobLevel, new List<string> { topKey.blobKey });
			if (!ok)
				lastErrMsg_ = "Missing chunks in the tree of " + externalKey_ + ".";
			return ok ? level0 : null;
		}

		private async Task<FetchReply> ReadPartAsync(List<string> level0)
		{
			try
			{
				// For example, with 250 chunks and nextChunk_ at 200, this takes 50 hashes and
				// moves nextChunk_ to 250, so the reply is DONE.
				var hashes = level0.GetRange(nextChunk_, Math.Min(ChunksPerPart, level0.Count - nextChunk_));
				nextChunk_ += hashes.Count;
				using var part = new MemoryStream();
				if (!await chunkStore_.FetchBlobsAsync(hashes, part))
				{
					// The report names the chunk itself; the store's last error may be stale.
					string? missing = null;
					foreach (var hash in hashes)
					{
						if (!await chunkStore_.Exist(hash))
						{
							missing = hash;
							break;
						}
					}
					return new FetchReply { status = FetchPartReport.Status.NOT_COMPLETE, errMsg = "Missing chunk: " + (missing ?? chunkStore_.GetLastError()) };
				}
				return new FetchReply
				{
					status = nextChunk_ >= level0.Count ? FetchPartReport.Status.DONE : FetchPartReport.Status.OK,
					blobPart = new DisposableArraySegment<byte>(part.GetBuffer().AsSpan(0, (int)part.Length))
				};
			}
			catch (Exception e)
			{
				alog_.LogError(e, "ReadPartAsync: {0}", e.Message);
				return new FetchReply { status = FetchPartReport.Status.ERROR, errMsg = e.Message };
			}
		}
	}
}
