/*
 * Splits a stream of incoming byte blocks into content-defined chunks, stores each distinct chunk
 * in a ChunkStore, and builds a tree of hashes whose single top hash becomes the blob key. Blocks
 * arrive as actor messages and are appended to an overlay buffer. DeDuplicate.ExtractNextChunkPos
 * finds the chunk borders, and each chunk is hashed, batched by hash and flushed to the store in
 * groups. The hash strings of one level are concatenated and chunked again as the next level until
 * one hash remains, while a SHA-256 over the level-0 bytes gives a flat blob hash. A caller sends
 * blocks, then a null block, and awaits WaitForEndResult, which joins the actor and can bind a new
 * GUID external key to the result.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.IO;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Common;
using BlobTransfer.ChunkStore;
using Ralneren.DeDupStore;

namespace BlobTransfer.DeDupStore.Impl
{
    public class Chunker : ActorBase
    {
        /// <summary>
        /// Carries one input block to the actor; a message whose block is null marks the end of the
        /// input.
        /// </summary>
        public class AddBlockMessage : Message
        {
            public byte[] block;
            public AddBlockMessage(byte[] block) { this.block = block; }
        }


        private const long BytesPerMegaByte = 1048576L;
        private bool adjustHighLevelChunks_ = true;
        private StoreReport storeReport_ = new StoreReport();
        private ALog alog_ = new("Chunker");
        private int level_;
        private BlobTransfer.ChunkStore.ChunkStore blobStore_;
        private bool isMongo_;
        private bool expectMoreData_ = true;
        /// <summary>
        /// Stays -1 until the first non-null block arrives, then sums all block lengths;
        /// WaitForEndResult binds this total together with the blob key.
        /// </summary>
        private long totLength_ = -1;
        /// <summary>
        /// Holds the bytes not yet cut into chunks, starting at bufOffset_ and running for
        /// leftInOverlayBuf_ bytes.
        /// </summary>
        private DisposableArraySegment<byte> overlayBuf_;
        private int leftInOverlayBuf_;
        private int bufOffset_;
        /// <summary>
        /// Position in the current level's data where the next chunk starts; it is not reset when
        /// the buffer is rebuilt, so ExtractNextChunkPos gets both this absolute position and
        /// bufOffset_ to map it into the array.
        /// </summary>
        private ulong fileOffset_;
        private DeDuplicate deDuplicate_ = new();
        /// <summary>
        /// Number of chunk hashes produced on the current level; the level-up loop runs while it is
        /// above one.
        /// </summary>
        private long numHashAdded_;
        /// <summary>
        /// Pending chunks keyed by hash, so a chunk repeated inside one batch is sent to the store
        /// only once.
        /// </summary>
        private Dictionary<string, byte[]> collectBeforeStore_;
        /// <summary>
        /// Batch size for a store call; the constructor lowers it to 30 for a Mongo store.
        /// </summary>
        private int NumChunksBeforeStore = 100;
        /// <summary>
        /// Chunk length per hash, read back when the store reports each hash so the byte statistics
        /// can be updated.
        /// </summary>
        private Dictionary<string, int> rememberChunkLength_ = new(500);
        /// <summary>
        /// Receives every chunk hash of the current level as ASCII text; this text is the input
        /// data of the next level.
        /// </summary>
        private RecyclableMemoryStream? hashConcatStream_;
        private bool useHashConcatStream = true;
        private SHA256 sha256_ = SHA256.Create();
        private LinkedList<List<string>>? hashConcatList_;
        /// <summary>
        /// Total characters of hash text written on the current level, used to size the next
        /// level's buffer in the list path.
        /// </summary>
        private int hashConcatSize_;
        /// <summary>
        /// Set only at the very end of InnerRun; WaitForEndResult reports failure while it is
        /// false.
        /// </summary>
        private bool storeCompleteAndOk_;
        private long numBytesLogged_ = 0L;
        /// <summary>
        /// SHA-256 over the level-0 chunk bytes in order, giving the flat hash of the whole input.
        /// </summary>
        private IncrementalHash? incrementalHash_;

        public Chunker(BlobTransfer.ChunkStore.ChunkStore blobStore, bool isMongo, Dictionary<string, object> logContext, CancellationToken ct) : base(4, ct)
        {
            this.blobStore_ = blobStore;
            this.expectMoreData_ = true;
            this.totLength_ = -1;
            this.adjustHighLevelChunks_ = true;
            this.isMongo_ = isMongo;
            this.alog_.LogDebug($"Chunker created: isMongo: {isMongo_}");
            this.alog_.AddRunContext(logContext);
            if (isMongo_)
            {
                this.NumChunksBeforeStore = 30;
            }
        }

        /// <summary>
        /// Joins the actor first, so every field read after the join holds the final state of Run.
        /// On success with doBind, a fresh GUID is bound as an external key to the blob key hash,
        /// level and total length; a false result from the bind sets UnexpectedError but still
        /// returns the report. The store is flushed in every successful path.
        /// </summary>
        public async Task<StoreReport> WaitForEndResult(string userProperty, bool doBind)
        {
            // userProperty is only used the first time the external key is bound to the blob.
            // For further external keys bound to the same blob this parameter is ignored.

            bool joined = await JoinAsync();
            if (!joined)
            {
                return new StoreReport { errMsg = "Failed to Join with Chunker process!" };
            }

            if (!this.storeCompleteAndOk_)
            {
                // An exception caught in Run or a failed store call leaves its message in
                // storeReport_.errMsg, which is passed on here.
                return new StoreReport { errMsg = "Store Failed or was Interrupted (" + storeReport_.errMsg + ")." };
            }

            if (doBind)
            {
                storeReport_.externalKey = MakeNewGuid();
                bool ok = await blobStore_.BindExternalKey(storeReport_.externalKey.ToByteArray(), storeReport_.blobKey.hash, storeReport_.blobKey.level, totLength_, userProperty);
                if (!ok)
                {
                    storeReport_.status = StoreReport.Status.UnexpectedError;
                }
                else
                {
                    storeReport_.status = StoreReport.Status.Ok;
                }
            }
            else
            {
                storeReport_.status = StoreReport.Status.Ok;
            }
            await blobStore_.FlushAsync();
            // Non-null here, because a complete store always passes through the creation in
            // InnerRun.
            this.collectBeforeStore_.Clear();
            return storeReport_;
        }

        /// <summary>
        /// Exceptions from InnerRun are turned into an UnexpectedError report; storeCompleteAndOk_
        /// stays false, so WaitForEndResult reports the failure.
        /// </summary>
        protected override async Task Run()
        {
            this.alog_.SetCodeContext($"Chunker(threadid: {Thread.CurrentThread.ManagedThreadId})");
            try
            {
                await InnerRun();
                this.alog_.LogDebug($"Chunker Done.");
            }
            catch (Exception exc)
            {
                storeReport_.errMsg = "Chunker.Exception: " + exc.Message;
                storeReport_.status = StoreReport.Status.UnexpectedError;
                this.alog_.LogError(exc, storeReport_.errMsg);
            }
        }

        /// <summary>
        /// Resets the per-run state, reads blocks until a null block, a stop message or
        /// cancellation, chunks level 0, then repeatedly chunks the concatenated hashes until a
        /// single hash remains.
        /// </summary>
        protected async Task InnerRun()
        {
            if (blobStore_ == null)
            {
                throw new NullReferenceException("BlobStore Pointer is NULL.");
            }
            storeReport_ = new StoreReport();
            this.alog_.LogDebug($"Chunker Started ctid: {this.cancellationToken_.GetHashCode()}.");
            this.level_ = 0;
            this.totLength_ = -1;
            storeCompleteAndOk_ = false;
            Task<bool> processOverlayBufTask = null;

            if (useHashConcatStream)
            {
                hashConcatStream_ = RecyclableStream.GetStream() as RecyclableMemoryStream;
            }
            else
            {
                hashConcatList_ = new LinkedList<List<string>>();
            }
            incrementalHash_ = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hashConcatSize_ = 0;

            //The overlay buffer is "level" buffer that "pull" new "bytes" from the left, and push "chunks" to the right.
            //Left side mostly full. Right side mostly empty.
            //While work is performed the "mostly empty" right side becomes "full" and the mostly "full" left side become "empty".
            //When the "left side is dominated by "empty" then the full or empty process is restarted at the original end.
            //...this process flipps back and forth over the complete set of data.
            //       processed      processed past  left in buffer   mostly empty
            //|-----chunks--------|---bytes---------|--bytes----------|-------------|
            // 0                  fileoffset_       bufOffset_        bufOffset_
            //                                                        + leftInOverlayBuf_
            //                                                                        overlayBuf_.Length

            int maxMillisecondInIdle = 10000;
            // A timeout only logs and waits again, so the loop ends only on a stop, a null block
            // or KeepOn turning false.
            while (base.KeepOn() && expectMoreData_)
            {
                Message msg = await WaitAsync(maxMillisecondInIdle);
                if (msg.IsTimeout())
                {
                    this.alog_.LogInformation($"Chunker Idle ({maxMillisecondInIdle}).");
                    continue;
                }
                if (msg.IsStop())
                {
                    this.alog_.LogWarning($"Chunker Told to Stop.");
                    this.expectMoreData_ = false;
                    break;
                }
                AddBlockMessage? addBlockMessage = msg as AddBlockMessage;
                if (addBlockMessage != null)
                {
                    if (addBlockMessage.block == null)
                    {
                        this.alog_.LogDebug($"Chunker addBlockMessage.block is null");
                        expectMoreData_ = false;
                        break;
                    }
                    if (totLength_ < 0)
                    {
                        totLength_ = 0;
                    }
                    totLength_ += addBlockMessage.block.Length;

                    this.alog_.LogTrace($"Chunker AddBlockMessage: {addBlockMessage.block.Length} / {totLength_}");

                    if (processOverlayBufTask != null)
                    {   // Confirm the previous call to ProcessOverlayBuf has completed/success before we modify "overlayBuf_"
                        // ProcessOverlayBuf runs concurrently with the wait for the next message;
                        // it reads overlayBuf_ and the offsets, so it must finish before the
                        // buffer is rebuilt.
                        bool ok = await processOverlayBufTask;
                        if (!ok)
                        {
                            this.alog_.LogError($"ProcessOverlayBuf return FALSE.");
                            return;
                        }
                        processOverlayBufTask = null;
                    }

                    //Dumb re-construct "overlayBuf_" each time. This needs to be improved when performance is evaluated.
                    if (overlayBuf_ == null)
                    {
                        overlayBuf_ = new DisposableArraySegment<byte>(addBlockMessage.block);
                        leftInOverlayBuf_ = addBlockMessage.block.Length;
                    }
                    else
                    {
                        //Create a new "overlayBuf_":
                        //   - should contain a copy of the unprocessed tail of the current "overlayBuf_", copyAmount.
                        //   - followed by the new block added with this call to AddBlock...
                        int newLength = addBlockMessage.block.Length + leftInOverlayBuf_;
                        // Example: 5000 unprocessed bytes at bufOffset_ 60000 and a new 65536-byte
                        // block give a 70536-byte buffer, with the tail at 0 and the block from
                        // 5000 on.
                        DisposableArraySegment<byte> newBuf = new(newLength);
                        if (leftInOverlayBuf_ > 0)
                            Array.Copy(overlayBuf_.Array, bufOffset_, newBuf.Array, 0, leftInOverlayBuf_);
                        Array.Copy(addBlockMessage.block, 0, newBuf.Array, leftInOverlayBuf_, addBlockMessage.block.Length);
                        overlayBuf_ = newBuf;
                        leftInOverlayBuf_ = newLength;
                    }
                    // The unprocessed bytes now start at index 0 in either branch.
                    bufOffset_ = 0;
                    // Chunking mid-stream starts only when more than MaxChunkSize bytes wait, and
                    // it stops once at most that many are left. Because ExtractNextChunkPos forces
                    // a border by MaxChunkSize bytes, each border is then found inside the data
                    // and never at the end of a block that happens to be in the buffer.
                    if (leftInOverlayBuf_ > (int)DeDuplicate.MaxChunkSize)
                    {
                        if (collectBeforeStore_ == null) { collectBeforeStore_ = new Dictionary<string, byte[]>(this.NumChunksBeforeStore); }
                        // Started without awaiting; the next message or the end of input awaits
                        // it.
                        processOverlayBufTask = ProcessOverlayBuf((int)DeDuplicate.MaxChunkSize, 0);
                    }
                }
            }


            if (processOverlayBufTask != null)
            {   // Confirm ongoing processing has completed and was ok
                bool ok = await processOverlayBufTask;
                if (!ok)
                {
                    this.alog_.LogError($"ProcessOverlayBuf return FALSE.");
                    return;
                }
            }

            if (!base.KeepOn())
            {
                storeReport_.errMsg = $"Input processing Interrupted from outside. cancellationToken_: {cancellationToken_.IsCancellationRequested}, ctid: {cancellationToken_.GetHashCode()}";
                this.alog_.LogWarning(storeReport_.errMsg);
                return;
            }

            this.alog_.LogDebug($"Input processing done.");



            // No non-null block arrived, so there is nothing to chunk and the run ends without
            // marking success.
            if (overlayBuf_ == null)
            {
                //State here just to understand the code flow.
                //This code path will be followed "NewData==false" 
                //    but only if "AddBlock" is not called with "zero" length, which we may assume to never happen.
                return;
            }

            // Created here when the input was too small to start chunking mid-stream.
            if (collectBeforeStore_ == null) { collectBeforeStore_ = new Dictionary<string, byte[]>(10); }

            //Here we know it's the first Level.
            //Currently we process in the current thread

            //We are at End-Of-File. Process all remaining data in the overlayBuf
            bool extractOk = await ProcessOverlayBuf(0, 0);
            if (!extractOk) return;

            //The remaining chunks to store...
            bool sendOk = await SendChunksToStorage(0, 0);
            if (!sendOk) return;

            //Done. We can free this memory.
            overlayBuf_.Dispose();
            overlayBuf_ = null;
            StoreStatistic stat = storeReport_.storeStatistic;

            //Move up a level...
            leftInOverlayBuf_ = 0;
            bufOffset_ = 0;

            // Each pass turns the hash text of one level into the data of the next. Example: 44000
            // characters of hash text are cut into at least two chunks of at most 32736 bytes,
            // giving at least 88 characters; if that next level is 88 characters, below
            // MinChunkSize, it becomes one chunk and the loop ends.
            while (numHashAdded_ > 1)
            {
                this.alog_.LogInformation($"Level {level_} done. Step up one level. Stored: {stat.noofBytesStored / BytesPerMegaByte} MB. Reused: {stat.noofBytesReused / BytesPerMegaByte} MB");

                if (useHashConcatStream)
                {
                    hashConcatStream_.Seek(0L, SeekOrigin.Begin);
                    // The whole hash text becomes the new buffer, and a fresh stream receives the
                    // hashes of the level being built.
                    overlayBuf_ = await hashConcatStream_.ReadDisposableArraySegmentAsync((int)hashConcatStream_.Length);
                    hashConcatStream_?.Dispose();
                    hashConcatStream_ = RecyclableStream.GetStream() as RecyclableMemoryStream;
                }
                else
                {
                    overlayBuf_ = new DisposableArraySegment<byte>(hashConcatSize_);
                    int offset = 0;
                    foreach (List<string> list in hashConcatList_)
                    {
                        foreach (var str in list)
                        {
                            // The list path accepts only 44-character hashes and ends the run
                            // without success otherwise.
                            if (str.Length != 44)
                            {
                                return;
                            }
                            Array.Copy(System.Text.Encoding.ASCII.GetBytes(str), 0, overlayBuf_.Array, offset, str.Length);
                            offset += str.Length;
                        }
                        list.Clear();
                    }
                    hashConcatList_.Clear();
                }
                hashConcatSize_ = 0;
                leftInOverlayBuf_ = overlayBuf_.Count;
                bufOffset_ = 0;
                // Offsets count from the start of each level, so its chunk borders fall on whole
                // 44 character hashes.
                fileOffset_ = 0;
                ++level_;
                numHashAdded_ = 0;

                //We are here on levels higher than zero. We have new "data" to deal with in overlayBuf
                //Process all remaining data in the overlayBuf
                extractOk = await ProcessOverlayBuf(0, level_);
                if (!extractOk) return;

                //The remaining chunks to store...
                sendOk = await SendChunksToStorage(0, level_);
                if (!sendOk) return;

                //Done. We can free this memory.
                overlayBuf_.Dispose();
                overlayBuf_ = null;
                leftInOverlayBuf_ = 0;
            }

            // The loop left exactly one hash in the stream (or list), and it names the top of the
            // hash tree; with one level-0 chunk, level_ stays 0 and the key is that chunk's own
            // hash.
            if (useHashConcatStream)
            {
                storeReport_.blobKey = new BlobKey
                {
                    hash = System.Text.Encoding.ASCII.GetString(hashConcatStream_.ToArray()),
                    level = level_
                };
                hashConcatStream_?.Dispose();
                hashConcatStream_ = null;
            }
            else
            {
                storeReport_.blobKey = new BlobKey
                {
                    hash = hashConcatList_.First.Value[0],
                    level = level_
                };
                hashConcatList_.Clear();
            }
            hashConcatSize_ = 0;

            var blobHash = incrementalHash_.GetHashAndReset();
            // Stored as Base64 text of the SHA-256 digest.
            storeReport_.blobHash = Convert.ToBase64String(blobHash);
            incrementalHash_.Dispose();
            incrementalHash_ = null;

            if (!base.KeepOn())
            {
                storeReport_.errMsg = $"Input processing Interrupted @ level {level_}. cancellationToken_: {cancellationToken_.IsCancellationRequested}";
                this.alog_.LogWarning(storeReport_.errMsg);
            }

            // No hash was produced on the last level, so no blob key exists.
            if (numHashAdded_ < 1)
            {   // This was not a full file/stream store/chunk op. The storeReport_ is not marked "ok".
                return;
            }
            storeCompleteAndOk_ = true;

            storeReport_.errMsg = "";
            this.alog_.LogInformation($"Level {level_} done. Final! Stored: {stat.noofBytesStored}. Reused: {stat.noofBytesReused}");
        }

        private Guid MakeNewGuid()
        {
            return System.Guid.NewGuid();
        }

        /// <summary>
        /// Cuts chunks from the overlay buffer while more than stopWhenLeft bytes remain, batching
        /// each new hash, writing it to the hash text, and flushing full batches to the store.
        /// Returns false on a failed store or when KeepOn turns false.
        /// </summary>
        private async Task<bool> ProcessOverlayBuf(int stopWhenLeft, int level)
        {
            bool levelAboveZero = (level > 0);

            // Above level 0 the data is hash text, so a goModulo of 44 moves each border to a
            // multiple of 44 from the level start; because fileOffset_ is reset per level, a
            // border found at 3000 moves to 3036, keeping each hash whole.
            var adjustChunks = levelAboveZero && adjustHighLevelChunks_ ? 44UL : 0UL;

            while (base.KeepOn() && leftInOverlayBuf_ > stopWhenLeft || (leftInOverlayBuf_ == 0 && level_ == 0 && !levelAboveZero))
            {
                // The end passed is absolute, fileOffset_ plus the bytes left; the returned value
                // is the absolute end of the next chunk.
                ulong newFileOffset = await deDuplicate_.ExtractNextChunkPos(overlayBuf_.Array, (ulong)bufOffset_, fileOffset_, (ulong)leftInOverlayBuf_ + fileOffset_, adjustChunks);

                ulong chunkLen = newFileOffset - fileOffset_;

                (byte[] block, string hash) = MakeChunk((long)chunkLen);       // It's slow to go to mongoDb for every chunk. Instead collect a reasonable number and update.

                // A hash already pending in this batch is counted as reused at once and not sent
                // again; repeats in later batches are reported by the store.
                if (!this.collectBeforeStore_.ContainsKey(hash))
                {
                    this.collectBeforeStore_[hash] = block;
                    this.rememberChunkLength_[hash] = block.Length;
                }
                else
                {
                    UpdateStatistics(ref storeReport_.storeStatistic, true, block.Length, levelAboveZero);
                }

                if (!levelAboveZero)
                {
                    // Only level-0 bytes are the real input; higher levels would add hash text to
                    // the flat hash.
                    incrementalHash_.AppendData(block, 0, block.Length);  // Flat hash used for blob "hash value"
                }

                ++numHashAdded_;
                if (useHashConcatStream)
                {
                    hashConcatStream_.Write(System.Text.Encoding.ASCII.GetBytes(hash), 0, hash.Length);
                }
                else
                {
                    if (hashConcatList_.Count == 0 || hashConcatList_.Last.Value.Count >= 1000)
                    { hashConcatList_.AddLast(new List<string>(1000)); }
                    hashConcatList_.Last.Value.Add(hash);
                }
                hashConcatSize_ += hash.Length;


                // The three offsets move together by the chunk length, keeping bufOffset_ plus
                // leftInOverlayBuf_ at the end of the data.
                leftInOverlayBuf_ -= (int)chunkLen;
                fileOffset_ = newFileOffset;
                bufOffset_ += (int)chunkLen;

                bool storedOk = await SendChunksToStorage(this.NumChunksBeforeStore, level);
                if (!storedOk) return false;


                // Ends the loop after the empty chunk that the second part of the loop condition
                // admits.
                if (leftInOverlayBuf_ <= 0) { break; }
            }
            bool keepOn = KeepOn();
            if (!keepOn)
                this.alog_.LogWarning($"ProcessOverlayBuf: Cancellation Requested({this.cancellationToken_.IsCancellationRequested}) or StopOrder({this.pleaseStop_})");
            return keepOn;
        }


        /// <summary>
        /// Flushes the pending batch when it holds at least numChunksBeforeStore chunks and is not
        /// empty. The store must report exactly the hashes sent; a missing or extra hash fails the
        /// run. Each reported flag counts its chunk as reused when true and as new when false.
        /// </summary>
        private async Task<bool> SendChunksToStorage(int numChunksBeforeStore, int level)
        {
            if (this.collectBeforeStore_.Count >= numChunksBeforeStore && this.collectBeforeStore_.Count > 0)
            {
                if (!KeepOn())
                {
                    this.alog_.LogWarning($"SendChunksToStorage: Cancellation Requested({this.cancellationToken_.IsCancellationRequested}) or StopOrder({this.pleaseStop_})");
                    return false;
                }

                // The reply maps each sent hash to a flag that UpdateStatistics treats as already
                // stored; a null reply means the store failed.
                Dictionary<string, bool> storedStatus = await blobStore_.StoreMultiBlob(collectBeforeStore_);//may return null if store did not succeed (for some reason)
                if (storedStatus == null)
                {
                    storeReport_.errMsg = "Failed to store chunks in Database (" + blobStore_.GetLastError() + ").";
                    this.alog_.LogError(storeReport_.errMsg);
                    return false;
                }
                if (storedStatus.Count < collectBeforeStore_.Count)
                {
                    storeReport_.errMsg = $"Failed to store all chunks in DataBase. Stored only {storedStatus.Count} of total {collectBeforeStore_.Count} chunks (" + blobStore_.GetLastError() + ").";
                    this.alog_.LogError(storeReport_.errMsg);
                    return false;
                }

                foreach (var item in collectBeforeStore_)
                {
                    if (!storedStatus.ContainsKey(item.Key))
                    {
                        storeReport_.errMsg = "Suspicious error in storing chunks. A requested Chunk-Hash was NOT reported back (" + blobStore_.GetLastError() + ").";
                        this.alog_.LogError(storeReport_.errMsg);
                        return false;
                    }
                }
                foreach (var item in storedStatus)
                {    // KeyValuePair<string, bool> - check if there are some reported back that were not included
                    if (!collectBeforeStore_.ContainsKey(item.Key))
                    {
                        storeReport_.errMsg = "Suspicious error in storing chunks. DB report back a hash that was NOT requested (" + blobStore_.GetLastError() + ").";
                        this.alog_.LogError(storeReport_.errMsg);
                        return false;
                    }
                    var size = 0;
                    if (rememberChunkLength_.TryGetValue(item.Key, out size))
                    {
                        UpdateStatistics(ref storeReport_.storeStatistic, item.Value, size, level > 0);
                    }
                }

                // Progress is logged each time the total crosses a new multiple of the step.
                // Example: 99 MB logged before and 101 MB now give 1 against 0, so it logs.
                const long StatGranularity /*Every 100 MB*/ = 100 * BytesPerMegaByte;
                long statGranularity = StatGranularity;
                if (level > 0)
                    statGranularity = 5 * BytesPerMegaByte;

                long totStoredBytes = storeReport_.storeStatistic.noofBytesStored + storeReport_.storeStatistic.noofBytesReused;
                if (totStoredBytes / statGranularity > this.numBytesLogged_ / statGranularity)
                {
                    this.alog_.LogInformation($"Stored so far: {totStoredBytes / BytesPerMegaByte} MB: (fresh: {storeReport_.storeStatistic.noofBytesStored / BytesPerMegaByte}. reused: {storeReport_.storeStatistic.noofBytesReused / BytesPerMegaByte}. @level: {level})");
                    this.numBytesLogged_ = totStoredBytes;
                }

                //Empty Buffer that will collect hash/chunk until DB store is called...
                collectBeforeStore_ = new Dictionary<string, byte[]>(numChunksBeforeStore <= 0 ? 10 : numChunksBeforeStore);
            }
            return true;
        }

        /// <summary>
        /// Copies chunkLen bytes at bufOffset_ out of the overlay buffer and hashes the copy, so
        /// the chunk survives later buffer rebuilds.
        /// </summary>
        private (byte[] block, string hash) MakeChunk(long chunkLen)
        {
            ReadOnlySpan<byte> fullBlock = overlayBuf_.AsSpan();
            ReadOnlySpan<byte> chunk = fullBlock.Slice(bufOffset_, (int)chunkLen);
            byte[] blob = chunk.ToArray();
            return (chunk.ToArray(), GetHash(blob));
        }

        private string GetHash(byte[] blob)
        {
            // Reuses the single SHA256 instance of this chunker for every chunk hash.
            return ChunkStore.ChunkStore.ComputeHashStr(blob, sha256_);
        }

        /// <summary>
        /// Adds one chunk to either the reused or the new counters; above level 0 its size also
        /// counts as overhead, since that data is hash text and not input.
        /// </summary>
        private void UpdateStatistics(ref StoreStatistic stat, in bool storedAlready, in long size, bool levelAboveZero)
        {
            if (storedAlready)
            {
                ++stat.noofReusedChunks;
                stat.noofBytesReused += size;
            }
            else
            {
                ++stat.noofNewChunks;
                stat.noofBytesStored += size;
            }
            if (levelAboveZero)
            {
                stat.noofOverheadBytes += size;
            }
        }
    }
}
