/*
 * Stores content-addressed chunks in a MongoDB collection and binds external byte keys to
 * top-level chunk hashes in a second collection. Each chunk is keyed by MakeHashOfHash of its
 * content hash and stored encoded through the base class's EncodeBlob. Its RefCount is raised by
 * the store calls and raised or lowered by ChangeRefCount, and DeleteRefCountZeroChunks removes
 * entries whose count reached 0. Callers get an instance only through Create, which connects,
 * pings the database and opens both collections, then starts and configures a ChunkRemover actor
 * with the same connection settings. IsConnectedAsync re-pings at most every ten seconds and drops
 * the client on failure, so the next ConnectAsync builds a new one; failures are recorded in
 * lastErrorMsg_, which GetLastError returns.
 */
using Microsoft.AspNetCore.Authentication;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Diagnostics;
using MongoDB.Bson.Serialization.Attributes;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Actor;
using CommonActors = Garrato.CsUtils.Actor.CommonActors;

namespace BlobTransfer.ChunkStore
{
    // ******************************************************
    public class MongoChunkStore : ChunkStore
    {
        /// <summary>
        /// Source of the UtcNow stamps put on new chunks and top keys; MarkExternalKeyDeleted reads
        /// DateTime.UtcNow directly instead.
        /// </summary>
        private readonly ISystemClock systemClock_ = new SystemClock();
        /// <summary>
        /// Set by ConnectAsync and cleared by DisposeAsync; the methods that dereference these
        /// fields with ! expect a successful connect first.
        /// </summary>
        private IMongoCollection<BlobEntry>? blobCollection_;
        private IMongoCollection<TopKey>? topKeyCollection_;
        /// <summary>
        /// Kept so that a reconnect and the ChunkRemover config use the same settings that were
        /// given to Create.
        /// </summary>
        private readonly string mongoConnectionString_;
        private readonly string mongoDatabaseName_;
        /// <summary>
        /// Nulled when a ping fails, which makes Ready() false and makes the next ConnectAsync
        /// build a new client.
        /// </summary>
        private MongoClient? mongoClient_;
        /// <summary>
        /// Message of the last failure, read through GetLastError; it is reset at the start of
        /// ConnectAsync, the content-hashing StoreBlobAsync and PutChunk_Update_From_Grpc_Version.
        /// </summary>
        private string lastErrorMsg_ = "";
        /// <summary>
        /// Logger whose run context SetLogContext replaces; some calls reach it with ?. and others
        /// with !.
        /// </summary>
        private ALog? alog_ = new ALog ("MongoChunkStore");
        /// <summary>
        /// Time since the last successful ping. It starts at construction, so IsConnectedAsync
        /// skips its ping during the first ten seconds unless ConnectAsync restarts it.
        /// </summary>
        private Stopwatch lastPing_ = Stopwatch.StartNew ();

        // ******************************************************
        // Support static construction since we need async init.
        public static async Task<MongoChunkStore?> Create (string mongoConnectionString, string mongoDatabaseName, CancellationToken ct)
        {
            // The constructor only stores the settings and nothing connects until Init runs, so a
            // null result means that either the connection or the remover setup failed.
            var store = new MongoChunkStore (mongoConnectionString, mongoDatabaseName, ct);
            if ( await store . Init () == true )
                return store;
            else
                return null;
        }

        // ******************************************************
        // Support static construction since we need async init.
        private async Task<bool> Init ()
        {
            // Connecting comes first, so the remover is started only when this store can reach the
            // database.
            bool connected = await ConnectAsync ();
            if ( connected == true )
            {
                // The ChunkRemover comes from a UniqueActorStore and is started, then addressed,
                // under the empty name.
                var removerStore = CommonActors.UniqueActorStore<ChunkRemover>.Instance;
                var removerStarted = await removerStore . StartAsync ("");
                if ( removerStarted == false ) return false;

                // The remover receives the connection string, database name and cancellation token
                // as plain values, not a reference to this store.
                var removerConfig = new ChunkRemover.ConfigMessage ();
                removerConfig . mongoConnectionString = mongoConnectionString_;
                removerConfig . mongoDatabaseName     = mongoDatabaseName_;
                removerConfig . ct                    = cancellationToken_;
                var addr = await removerStore . GetAddressAsync ("");
                var configSent  = await addr . SendAsync (removerConfig);
                // The store counts as created only when the config message was sent.
                return configSent;
            }
            return false;
        }

        // ******************************************************
        private MongoChunkStore (string mongoConnectionString, string mongoDatabaseName, CancellationToken ct)
        {
            mongoConnectionString_ = mongoConnectionString;
            mongoDatabaseName_ = mongoDatabaseName;
            // This token is later passed to the remover's config and to the stream writes in
            // FetchBlobsSubSet.
            cancellationToken_ = ct;
        }

        // ******************************************************
        public override void SetLogContext (Dictionary<string, object> logContext)
        {
            // Replaces the logger's run context; it does nothing when the logger is null.
            if ( alog_ != null )
                alog_ . SetRunContext (logContext);
        }

        // ******************************************************
        public override bool Ready ()
        {
            // Checks only that the cached objects exist, not that the server answers;
            // IsConnectedAsync adds the ping. Any exception thrown while reading these properties
            // counts as not ready.
            try
            {
                // Used by RefCounterUpdater to see if we are OK.
                if ( blobCollection_     == null ||
                     blobCollection_ . Database == null ||
                     topKeyCollection_   == null ||
                     topKeyCollection_ . Database == null ||
                     mongoClient_        == null ) // Don't make it "More compact" with if ( C == null)..

                    // Evidently we don't have any of these for the .Database accesses to fail.
                    return false;

                // Both collections must reach a client through their database.
                return ( topKeyCollection_. Database . Client != null &&
                         blobCollection_  . Database . Client != null );
            }
            catch ( Exception e )
            {
                return false;
            }
        }

        // ******************************************************
        // Check if we are not connected. Do a ping.
        private async Task<bool> IsConnectedAsync ()
        {
            // Readiness is checked first; with no client or collections, no ping is tried and
            // false is returned.
            bool isConnected = Ready ();
            // The ping runs only when more than 10000 ms have passed since the last successful
            // one, so frequent calls cost nothing extra.
            if ( isConnected == true && lastPing_ . ElapsedMilliseconds > 10000 )
            {
                try
                {
                    // The client is non-null here because Ready() returned true just before.
                    var mongoDb = mongoClient_! . GetDatabase (mongoDatabaseName_);
                    // Do a ping with a timeout of half a second.
                    Task<BsonDocument> commandTask = mongoDb . RunCommandAsync<BsonDocument> ("{ping:1}");
                    // The awaited result is read as whether the ping finished within 500 ms; a
                    // timeout marks the connection as lost.
                    var tasksCanceled = !await commandTask . WaitAsync (500);
                    var commandExecuted = !tasksCanceled && commandTask.IsCompleted;
                    if ( commandExecuted == false )
                    {
                        lastErrorMsg_ = "Connection to Mongo DB (" + mongoDatabaseName_ + ") lost.";
                        alog_ ?. LogError (lastErrorMsg_);
                        // Dropping the client makes the next Ready() false, so ConnectAsync
                        // rebuilds the client and both collections.
                        mongoClient_ = null;
                        return false;
                    }
                    // Only a successful ping restarts the ten-second window.
                    lastPing_ . Restart ();
                }
                catch ( Exception ex )
                {
                    // An exception during the ping is treated like a timeout: the error is logged,
                    // the client is dropped and false is returned.
                    lastErrorMsg_ = "Exception on Ping to Mongo DB (" + mongoDatabaseName_ + ").";
                    alog_ ?. LogError (lastErrorMsg_);
                    mongoClient_ = null;
                    return false;
                }
            }

            // When no ping was due, the Ready() result is returned as it is.
            return isConnected;
        }

        // ******************************************************
        public async Task<bool> ConnectAsync ()
        {
            // A live, recently pinged connection is reused; otherwise the client and both
            // collections are rebuilt below.
            if ( await IsConnectedAsync () == true )
            {
                // OK, leave with blob collection setup.
                return true;
            }

            lastErrorMsg_ = "";
            try
            {
                // Only the first 15 characters of the connection string are logged. Math.Min keeps
                // the slice valid for shorter strings, so a 10-character string is logged whole.
                alog_?. LogDebug ($"Need reconnect to Mongo DB ({mongoConnectionString_[..Math.Min (15, mongoConnectionString_.Length)]} ..., {mongoDatabaseName_})");
                // The null checks here and below turn an empty result into a logged false;
                // exceptions go to the catch at the end.
                var connStrBuilder = MongoClientSettings . FromConnectionString (mongoConnectionString_);
                if ( null == connStrBuilder )
                {
                    lastErrorMsg_ = "Failed to extract MongoClientSettings from (" + mongoDatabaseName_ + ".)";
                    alog_ ?. LogError (lastErrorMsg_);
                    return false;
                }

                mongoClient_ = new MongoClient (connStrBuilder);
                if ( null == mongoClient_ )
                {
                    lastErrorMsg_ = "Failed to create MongoClient from (" + mongoDatabaseName_ + ")" ;
                    alog_ ?. LogError (lastErrorMsg_);
                    return false;
                }

                var mongoDb = mongoClient_ . GetDatabase (mongoDatabaseName_) ;
                if ( mongoDb == null )
                {
                    lastErrorMsg_ = "Failed to create MongoDatabase for DB (" + mongoDatabaseName_ + ")";
                    alog_ ?. LogError (lastErrorMsg_);
                    return false;
                }

                // Do a ping with a timeout of five seconds.
                Task<BsonDocument> commandTask = mongoDb . RunCommandAsync<BsonDocument> ("{ping:1}");
                // The first ping gets 5000 ms, ten times the 500 ms of the periodic check, before
                // the connection is abandoned and the client dropped.
                var tasksCanceled = !await commandTask . WaitAsync (5000) ;
                var commandExecuted = !tasksCanceled && commandTask.IsCompleted;
                if ( commandExecuted == false )
                {
                    lastErrorMsg_ = "Mongo DB (" + mongoDatabaseName_ + ") does not respond. Connection aborted.";
                    alog_ ?. LogError (lastErrorMsg_);
                    mongoClient_ = null;
                    return false;
                }

                // Restarting the stopwatch here means the IsConnectedAsync call at the end sees a
                // fresh ping and does not ping again.
                lastPing_ . Restart ();

                // Both collection names are fixed, so every store on the same database shares the
                // same chunks and top keys.
                blobCollection_ = mongoDb . GetCollection<BlobEntry> ("BlobTransferChunks");
                topKeyCollection_ = mongoDb . GetCollection<TopKey> ("TopKey");
                if ( blobCollection_ == null )
                {
                    lastErrorMsg_ = "GetCollection(BlobTransferChunks) failed.";
                    alog_ ?. LogError (lastErrorMsg_);
                    return false;
                }
                if ( topKeyCollection_ == null )
                {
                    lastErrorMsg_ = "GetCollection(TopKey) failed.";
                    alog_ ?. LogError (lastErrorMsg_);
                    return false;
                }
                alog_?. LogDebug ($"Reconnect to DB ({mongoConnectionString_[..Math.Min (15, mongoConnectionString_.Length)]}, {mongoDatabaseName_}) {Ready ()}!");
                // Because lastPing_ was just restarted, this final check comes down to Ready().
                return await IsConnectedAsync ();
            }
            catch ( Exception ex )
            {
                // Any exception, for example from parsing or from the ping, gives false. This path
                // does not set lastErrorMsg_, so it stays empty after the reset above.
                alog_ ?. LogError ("Exception in Connect: " + ex . Message);
                return false;
            }
        }

        // ******************************************************
        // StoreBlobAsync() is defined in base class as a call to this overloaded function, with knownHash == "".
        // Here we will need to compute the hash our selves.
        public override async Task<(bool OK, bool Stored, string Hash)> StoreBlobAsync (byte[] blob)
        {
            // Reset first, so GetLastError reports only failures from this call.
            lastErrorMsg_ = "";
            // The hash is computed from the content; Hash in the result is this value, or an empty
            // string when storing failed.
            string blobHash = ComputeHashStr (blob);
            // The inner flag is true when the chunk already existed, and that flag is passed out
            // as Stored.
            var ( OK, AlreadyExist ) = await StoreBlobAsync (blob, blobHash);
            if ( OK == false )
                return (false, false, "");
            else
                return (true, AlreadyExist, blobHash);
        }

        // ******************************************************
        // This version is typically called by the Ingestor and knows the blob-hash.
        public override async Task<(bool OK, bool Stored)> StoreBlobAsync (byte[] blob, string knownHash)
        {
            // New chunks start with RefCount 1. An existing chunk gets +1, or is set to 1000001 if
            // the increment throws.
            var (OK,existed) = await DoStoreBlobAsync (blob, knownHash, refCountForNewEntries: 1, refCountForExistingUnset: 1000001);
            return (OK, existed);
        }

        // ******************************************************
        // This version is typically called by the Ingestor and knows the blob-hash.
        private async Task<(bool OK, bool Stored)> StoreBlobAsync (byte[]              blob, 
                                                                   string              knownHash, 
                                                                   IClientSessionHandle session)
        {
            // Uses the same counts as the public overload, but the insert of a new chunk runs
            // inside the given session.
            var (OK, existed) = await DoStoreBlobAsync (blob, 
                                                        knownHash, 
                                                        refCountForNewEntries   : 1, 
                                                        refCountForExistingUnset: 1000001, 
                                                        session);
            return (OK, existed);
        }

        // ******************************************************
        private async Task<(bool OK, bool Stored)> DoStoreBlobAsync (byte[]                blob, 
                                                                     string                knownHash, 
                                                                     int                   refCountForNewEntries, 
                                                                     int                   refCountForExistingUnset,
                                                                     IClientSessionHandle? session = null)
        {
            // Null content throws instead of being reported as a failed store.
            if ( blob == null )
                throw new ArgumentNullException ("blob");

            // The stored key is the hash of the given hash, never the content hash itself; every
            // lookup by content hash in this class applies the same MakeHashOfHash step.
            var blobHashKey = ChunkStore . MakeHashOfHash (knownHash);

            // The lookup is started before encoding, so the query and EncodeBlob overlap; it is
            // awaited only once the entry has been built.
            var checkBlobTask = blobCollection_ ! . Find (x => x.Key == blobHashKey) . Limit (1) . FirstOrDefaultAsync ();
            // Value holds the encoded bytes while Size keeps the raw length, so FetchBlobSize
            // reports the decoded size.
            byte[] encBlob    = EncodeBlob (blob);
            var currentTime = systemClock_ . UtcNow;
            // Built before it is known whether the chunk exists; only the insert path uses it.
            var blobEntry   = new BlobEntry
            {
                Key = blobHashKey,
                Value = encBlob,
                Size = blob . Length,
                RefCount = refCountForNewEntries,
                CreatedAt = currentTime
            };

            var checkBlobResult = await checkBlobTask;
            // An existing chunk is never overwritten; only its count changes, and the result
            // reports that it already existed.
            if ( checkBlobResult != null )
            {
                // An atomic increment, so concurrent stores of the same chunk lose none. A negative
                // (unknown) count stays as it is, as in the Lite store.
                var increment = Builders<BlobEntry> . Update . Inc (x => x . RefCount, 1);
                // The Gte 0 condition leaves negative counts alone: a chunk at -1 stays at -1,
                // while one at 3 becomes 4.
                var filter = Builders<BlobEntry> . Filter . And (Builders<BlobEntry> . Filter . Eq (x => x . Key, blobHashKey),
                                                                 Builders<BlobEntry> . Filter . Gte (x => x . RefCount, 0));

                try
                {
                    await blobCollection_! . UpdateOneAsync (filter, increment);

                } catch ( Exception es)
                {
                    // If we catch an OverFlow, or other exception, just set the refcount to fixed max.
                    // With the background counter updater, this should not really happend more than
                    // rarely. Since the overflow will probably cost a few seconds to resolve.
                    var setFixedCount = Builders<BlobEntry> . Update . Set (x => x . RefCount, refCountForExistingUnset);
                    var keyFilter     = Builders<BlobEntry> . Filter . Eq (x => x . Key, blobHashKey);
                    // The fallback filter matches on the key alone, so here even a negative count
                    // is replaced with refCountForExistingUnset; a failure of this update reaches
                    // the caller.
                    await blobCollection_! . UpdateOneAsync (keyFilter, setFixedCount);
                }
                // Reported as already existing even when the count update matched nothing, for
                // example for a negative count.
                return (true, true);
            }

            // The blob does not exist. Update with our value.
            try
            {
                Task insertTask;
                // Both forms of the insert bypass document validation; the session form runs
                // inside the caller's session.
                if ( session == null )
                    insertTask = blobCollection_ . InsertOneAsync (blobEntry,
                                                                   new InsertOneOptions () { BypassDocumentValidation = true });
                else
                    insertTask = blobCollection_ . InsertOneAsync (session,
                                                                   blobEntry,
                                                                   new InsertOneOptions () { BypassDocumentValidation = true });
                // Waits at most 30 seconds for the insert by racing it against a delay.
                var finished = await Task . WhenAny (insertTask, Task . Delay (30000));
                // On timeout the store reports failure, although the insert was not cancelled and
                // may still complete later.
                if ( finished != insertTask )
                {
                    //  Nothing we can do here.
                    lastErrorMsg_ = "MongoDb: InsertOneAsync failed or took more than 30 seconds to finish.";
                    alog_ ?. LogError (lastErrorMsg_);
                    insertTask . Dispose ();
                    return (false, false);
                }
                else
                {
                    // A failed insert rethrows here into the catch below.
                    await insertTask;
                    // Newly inserted, so the chunk is reported as not previously existing.
                    return (true, false);
                }
            }
            catch ( Exception e )
            {
                // Insert errors end here as a failed store, for example a duplicate-key error on
                // the document id when the same chunk is inserted concurrently.
                lastErrorMsg_ = "MongoDb Exception: " + e . Message + ".";
                alog_ ?. LogError (lastErrorMsg_);
            }

            return (false, false);
        }

        // ******************************************************
        // The Mongo chunk store is not configured to use buffered write, thus Flush does nothing.
        public override bool FlushSync ()
        {
            return true;
        }

        // ******************************************************
        public override Task<bool> FlushAsync ()
        {
            // Returns an already completed task, matching FlushSync.
            return Task . FromResult (true);
        }

        // ******************************************************
        // Store multiple blobs, all with refCount: 1000001 for existing entries that fail to update.
        public override async Task<Dictionary<string,bool>?> StoreMultiBlob (Dictionary<string, byte[]> blobsWithHash)
        {
            // A null map gives null, the same value a failed store gives, while a store that is
            // not ready gives an empty map.
            if ( blobsWithHash == null )
                return null;
            
            // Each value says whether that chunk already existed; the keys are the caller's
            // content hashes.
            Dictionary<string,bool> retVal = new (blobsWithHash.Count);
            
            if ( Ready () == false )
            {
                // Shouldn't be, but...
                return retVal;
            }

            var timer = new TimeMeasure ();
            int numBytesStored    = 0;
            int numBytesNotStored = 0;
            int numChunksStored    = 0;
            int numChunksNotStored = 0;
            
            foreach ( var bvh in blobsWithHash )
            {
                // Chunks are stored one at a time, with the caller's hash used as the known hash;
                // the content is not hashed again.
                var (OK, Exist) = await DoStoreBlobAsync (bvh . Value, 
                                                           bvh . Key,
                                                           refCountForNewEntries   : 1,
                                                           refCountForExistingUnset: 1000001);
                // The first failure aborts and discards the results gathered so far, but the
                // chunks already stored stay in the database with their raised counts.
                if ( OK == false )
                    return null;

                retVal[bvh.Key] = Exist;
                // Existing chunks count as not stored. For example, three chunks of 10 bytes with
                // one already present log 2+1=3 chunks and 20+10=30 bytes.
                if ( Exist == true )
                {
                    numBytesNotStored += bvh . Value . Length;
                    numChunksNotStored++;
                }
                else
                {
                    numBytesStored += bvh . Value . Length;
                    numChunksStored++;
                }
            }

            // This does nothing.
            await FlushAsync ();

            long durMs = timer.Get();

            alog_ ?. LogDebug ($"Store: NumChunks: {numChunksStored}+{numChunksNotStored}"           + 
                              $"={blobsWithHash.Count}; NumBytes: {numBytesStored}+{numBytesNotStored}" + 
                              $"={numBytesStored+numBytesNotStored} bytes storied in {durMs} ms.");

            return retVal;
        }

        // ******************************************************
        public override async Task<byte[]?> FetchBlobAsync (string blobHash)
        {
            // Null or empty hashes are not looked up.
            if ( String . IsNullOrEmpty (blobHash) )
                return null;
            
            var hashOfHash    = ChunkStore . MakeHashOfHash (blobHash); 
            // Looks the chunk up by hash-of-hash; the collection field must have been set by a
            // successful connect.
            var blobEntryCursor = await blobCollection_ ! . FindAsync (Builders<BlobEntry> . Filter . Eq (x => x . Key, hashOfHash));
            var blobEntry     = await blobEntryCursor . FirstOrDefaultAsync ();
            if ( blobEntry == null )
                return null;

            // DecodeBlob from the base class reverses EncodeBlob; a null result means the data
            // could not be decoded, and the chunk is reported as missing.
            byte[]? blob = base . DecodeBlob (blobEntry . Value);
            if ( blob == null )
                return null;

            return blob;
        }

        // ******************************************************
        public override async Task<bool> FetchBlobsAsync (List<string> blobHashes, Stream? targetStream)
        {
            // Without a target stream there is nothing to write, so false is returned before any
            // query.
            if ( targetStream == null )
                return false;

            if ( Ready () == false )
                return false;

            // Up to 1000 hashes go into one query. Longer lists are cut into slices of 1000
            // written in order, so 2500 hashes become 1000, 1000 and 500.
            const int splitLimit = 1000;

            // An empty list also goes this way and returns true with nothing written.
            if ( blobHashes . Count <= splitLimit )
                return await FetchBlobsSubSet (blobHashes, targetStream);

            int numFetched = 0;

            // Split the query to avoid bson size troubles.
            while ( numFetched < blobHashes . Count )
            {
                int numToFetch = blobHashes . Count - numFetched;
                if ( numToFetch > splitLimit )
                    numToFetch = splitLimit;

                List<string> blobHashSubSet = blobHashes . GetRange (numFetched, numToFetch);
                // Each slice writes its chunks before the next slice is fetched, so the stream
                // holds the chunks in list order; a failed slice leaves the earlier chunks already
                // written.
                bool OK = await FetchBlobsSubSet (blobHashSubSet, targetStream);
                if ( OK == false )
                    return false;

                numFetched += numToFetch;
            }

            return true;
        }

        // ******************************************************
        // One query for the slice; the chunks are written in list order. False when one is missing.
        private async Task<bool> FetchBlobsSubSet (List<string> blobHashes, Stream targetStream)
        {
            // Duplicates in the list stay in hashOfHashes, so a repeated chunk is written once for
            // each occurrence.
            var hashOfHashes = blobHashes . Select (hash => ChunkStore . MakeHashOfHash (hash)) . ToList ();
            var entries      = await blobCollection_ ! . Find (Builders<BlobEntry> . Filter . In (x => x . Key, hashOfHashes)) . ToListAsync ();
            // The key is the document id, so the database returns each key at most once and
            // ToDictionary sees no duplicate keys even when hashes repeat.
            var byKey        = entries . ToDictionary (x => x . Key);
            foreach ( var hashOfHash in hashOfHashes )
            {
                // A missing chunk stops the writing and leaves a partly written stream.
                if ( !byKey . TryGetValue (hashOfHash, out var entry) )
                    return false;
                byte[]? blob = base . DecodeBlob (entry . Value);
                if ( blob == null )
                    return false;
                // Writes use the store's cancellation token.
                await targetStream . WriteAsync (blob, cancellationToken_);
            }
            return true;
        }

        // ******************************************************
        public override async Task<bool> Exist (string blobHash)
        {
            // Null or empty hashes count as absent.
            if ( String . IsNullOrEmpty (blobHash) )
                return false;
            
            var hashOfHash    = ChunkStore . MakeHashOfHash (blobHash); 
            var blobEntryCursor = await blobCollection_ ! . FindAsync (Builders<BlobEntry> . Filter . Eq (x => x . Key, hashOfHash));
            // SingleOrDefaultAsync works here because the key is the document id, so at most one
            // entry can match.
            var blobEntry     = await blobEntryCursor . SingleOrDefaultAsync ();
            if ( blobEntry == null )
                return false;

            return true;
        }
        
        // ******************************************************
        public override async Task<long> FetchBlobSize (string blobHash)
        {
            // -1 means either no hash or no chunk; a found chunk returns its raw Size.
            if ( String . IsNullOrEmpty (blobHash) )
                return -1;
            
            var hashOfHash = ChunkStore . MakeHashOfHash (blobHash);
            // Only Size is projected; MongoDB still returns the _id, so the entry's Key is filled.
            var projection = Builders<BlobEntry> . Projection . Include (x => x . Size);
            var blobEntryTask = blobCollection_ ! . Find (Builders<BlobEntry> . Filter . Eq (x => x . Key, hashOfHash)) .
                                                    Project<BlobEntry> (projection) .
                                                    FirstOrDefaultAsync ();
            var blobEntry = await blobEntryTask;
            if ( blobEntry == null )
                return -1;
            return blobEntry . Size;
        }

        // ******************************************************
        public override async Task<Dictionary<string, byte[]>?> FetchBlobsAsync (List<string> blobHashes)
        {
            // Null input gives null, a store that is not ready also gives null, and an empty list
            // gives an empty map.
            if ( blobHashes == null )
                return null;
            
            if ( Ready () == false )
                return null;
            
            Dictionary<string, byte[]> retVal = new ();
            // A single hash goes through FetchBlobAsync; a missing chunk is left out, as in the
            // branch for several hashes.
            if ( blobHashes . Count == 1 )
            {
                // No need for more complex code.
                var blob = await FetchBlobAsync (blobHashes [0]);
                if ( blob != null )
                    retVal [blobHashes [0]] = blob;
                return retVal;
            }

            // Keys are gathered until the list holds more than 2000 or the last hash is reached,
            // and each such group becomes one In query projected to Value.
            const int batchLimit = 2000;

            List<string> hashOfHashList = new (batchLimit);
            // Maps each hash-of-hash back to the caller's hash for the result keys; a repeated
            // hash only overwrites its own entry.
            Dictionary<string, string> mapBackSet = new (batchLimit);

            for ( int ix = 0 ; ix < blobHashes . Count ; ix++ )
            {
                var hash    = blobHashes [ix];
                var hashOfHash = ChunkStore . MakeHashOfHash (hash);
                hashOfHashList . Add (hashOfHash);
                mapBackSet [hashOfHash] = hash;

                // For 3 hashes, the single query runs at index 2; a list of 5000 is sent as groups
                // of 2001, 2001 and 998.
                if ( hashOfHashList . Count > batchLimit || ix == blobHashes . Count - 1 )
                {
                    // The projection keeps Value; the _id comes back by default and supplies Key.
                    var projection = Builders<BlobEntry> . Projection . Include (x => x . Value);

                    var blobEntryTask =
                            await blobCollection_! . Find (Builders<BlobEntry> . Filter . In (x => x . Key, hashOfHashList)) .
                                                     Project<BlobEntry> (projection) .
                                                     ToListAsync  ();
                    foreach ( var bEnt in blobEntryTask )
                    {
                        byte[]? blob = base . DecodeBlob (bEnt . Value);
                        // A chunk that fails to decode is still put in the map, with a null value,
                        // and is then deleted from the collection whatever its RefCount.
                        retVal [mapBackSet [bEnt.Key]] = blob;
                        if ( blob == null )
                            // This chunk is corrupt. Remove.
                            await DeleteChunkWithHashOfHash (bEnt . Key);
                    }

                    // Both collections are cleared after each query so the next group starts
                    // empty; chunks that were not found never enter the result.
                    hashOfHashList . Clear ();
                    mapBackSet . Clear ();
                }
            }

            return retVal;
        }

        // ******************************************************
        private byte[]? ReCheck (byte[]? blob, string blobHash)
        {
            // Null input passes through as null.
            if ( blob == null )
                return null;

            // A chunk whose recomputed hash differs from blobHash is logged as corrupt and
            // returned as null, so a caller would treat it as missing.
            var reHash = ComputeHashStr (blob);
            if ( reHash != blobHash )
            {
                alog_ ?. LogWarning ("Chunk with hash: '" + blobHash + "' is corrupt!");
                return null;                    
            }
            return blob;
        }

        // ******************************************************
        public async Task DeleteChunkWithHashOfHash (string hoh)
        {
            // Takes the stored key directly, so callers pass a hash-of-hash, not a content hash;
            // the chunk is removed whatever its RefCount.
            var filter = Builders<BlobEntry> . Filter . Eq (key => key . Key, hoh);
            await blobCollection_! . DeleteOneAsync (filter);
        }

        // ******************************************************
        public override async Task<long> FetchBlobSize (string [] blobHashes)
        {
            // -1 means no hashes, a missing chunk or an unmatched key; otherwise the result is the
            // sum of the raw sizes.
            if ( blobHashes == null || blobHashes.Length < 1)
                return -1;

            if ( blobHashes.Length == 1 )
            {
                return await FetchBlobSize (blobHashes[0]);
            }

            const int batchLimit = 1000;
           
            long retVal = 0;

            // Counts how often each hash-of-hash occurs, so a repeated chunk is queried once but
            // adds its size once per occurrence: hashes a, a, b with sizes 100 and 50 give 100*2 +
            // 50 = 250.
            Dictionary <string, int> hashOfHashMap = new (batchLimit);

            for ( int ix = 0 ; ix < blobHashes.Length ; ix++ )
            {
                var blobHash   = blobHashes [ix];
                var hashOfHash = ChunkStore . MakeHashOfHash (blobHash);
                if ( hashOfHashMap . TryGetValue (hashOfHash, out int count) == true )
                {
                    hashOfHashMap [hashOfHash] = count + 1;
                }
                else
                {
                    hashOfHashMap . Add (hashOfHash, 1);
                }
                
                // A query runs once the map holds more than 1000 distinct keys, or at the last
                // hash. The map is then cleared, so a hash repeated in a later group is queried
                // again and still counted each time.
                if ( hashOfHashMap . Count > batchLimit || ix == blobHashes . Length - 1 )
                {
                    // Do query.
                    // Hope for the query not to stall.

                    List<string> keys = new (hashOfHashMap.Count);
                    foreach ( var hoh in hashOfHashMap )
                    {
                        keys . Add (hoh.Key);
                    }

                    var projection = Builders<BlobEntry> . Projection . Include (x => x.Size);
                    var blobTask   = blobCollection_! . Find (Builders<BlobEntry> . Filter . In (x => x.Key, keys)) .
                                                          Project<BlobEntry> (projection) . ToListAsync ();
                    var blobs      = await blobTask;
                    // Fewer documents than distinct keys means at least one chunk is missing, and
                    // the whole answer becomes -1.
                    if ( blobs . Count != hashOfHashMap . Count )
                        return -1;

                    foreach ( var blob in blobs )
                    {
                        if ( hashOfHashMap . TryGetValue (blob . Key, out int blobCount) == true )
                        {
                            // Size is a long and the count is widened, so large totals do not wrap
                            // at int range.
                            retVal += blob . Size * (long)blobCount;
                        }
                        else
                        {
                            // Hmm, lets be safe so we do not make assumptions somewhere else.
                            return -1;
                        }
                    }
                    hashOfHashMap . Clear ();
                }
            }

            return retVal;
        }

        // ******************************************************
        public override async Task<Dictionary<string, long>> FetchBlobSizes (string [] blobHashes)
        {
          // Every requested hash starts at -1, so hashes whose chunk is missing keep that value.
          Dictionary<string, long> retVal = new (blobHashes.Length);
            for ( int ix = 0 ; ix < blobHashes.Length ; ix++ )
            {
                retVal [blobHashes [ix]] = -1;
            }
            
            if ( blobHashes == null || blobHashes.Length < 1)
                return retVal;

            if ( blobHashes.Length == 1 )
            {
                retVal [blobHashes [0]] = await FetchBlobSize (blobHashes [0]);
            }

            const int batchLimit = 1000;

            // Sizes found so far, keyed by hash-of-hash. A hash seen again after its group was
            // queried takes its size from here, without another query.
            Dictionary<string, long> extractedLenghts = new ();
            // Distinct keys of the current group; duplicates inside one group collapse here.
            HashSet<string> querySet = new (batchLimit);
            Dictionary<string, string> mapBackSet = new ();

            for ( int ix = 0 ; ix < blobHashes.Length ; ix++ )
            {
                var blobHash   = blobHashes [ix];
                var hashOfHash = ChunkStore . MakeHashOfHash (blobHash);
                if ( extractedLenghts . TryGetValue (hashOfHash, out long len) == true )
                {
                    retVal [blobHash] = len;
                    continue;
                }

                querySet . Add (hashOfHash);
                mapBackSet [hashOfHash] = blobHash;
                
                // As in FetchBlobSize, a group is sent once it holds more than 1000 keys, or at
                // the last hash.
                if ( querySet . Count > batchLimit || ix == blobHashes . Length - 1 )
                {
                    // Do query.
                    // Hope for the query not to stall.

                    List<string> keys = new (querySet.Count);
                    keys . AddRange (querySet);

                    var projection = Builders<BlobEntry> . Projection . Include (x => x.Size);
                    var blobs      = await blobCollection_! . Find (Builders<BlobEntry> . Filter . In (x => x.Key, keys)) .
                                                          Project<BlobEntry> (projection) . ToListAsync ();

                    if ( blobs != null )
                    {
                        foreach ( var blob in blobs )
                        {
                            if ( mapBackSet . TryGetValue (blob . Key, out string? orgKey) == true )
                            {
                                // The size is stored under the caller's hash; hashes whose chunk
                                // was not found keep -1.
                                retVal [orgKey] = blob . Size;
                            }
                            else
                            {
                                // Imposiibru!
                                retVal [orgKey] = -1;
                            }
                            
                            // Keep lengths for successive queries.
                            extractedLenghts [blob.Key] = blob.Size;
                        }
                    }
                    // Clearing both sets ends the group; only extractedLenghts carries over to
                    // later groups.
                    querySet . Clear ();
                    mapBackSet . Clear ();
                }
            }

            return retVal;
        }

        // ******************************************************
        public override async Task<bool> BindExternalKey (byte [] externalKey, string hash, int level, long length, string userProperty)
        {
            // A null key throws; a store that is not ready returns false.
            if ( externalKey == null )
                throw new ArgumentNullException ("externalKey");

            if ( Ready () == false )
                return false;

            string extKey = "";
            try
            {
                // The Guid form is used only for the log line. A key that is not 16 bytes makes
                // the Guid constructor throw, and the log then shows an empty key.
                extKey = new Guid(externalKey) . ToString ();
            }
            catch (Exception e) { }
            alog_ ?. LogInformation ($"BindExternalKey({extKey}, bkHash: {hash}, bkLevel: {level})");

            var currentTime = systemClock_ . UtcNow;
            // Every bind writes a full new document: CreateTime and LastAccessTime become now and
            // DeleteTime is cleared, so rebinding a key marked for deletion makes it valid again.
            var topKey      = new TopKey
            {
                ExternalKey      = externalKey,
                BlobKey          = hash,
                BlobLevel        = (short)level,
                CreateTime       = currentTime,
                DeleteTime       = null,
                LastAccessTime   = currentTime,
                UserProperty     = userProperty,
                AssumedLength    = length
            };
            var filter = Builders<TopKey> . Filter . Eq (x => x . ExternalKey, externalKey);
            // IsUpsert inserts the document when no entry has this key and replaces it otherwise;
            // because the key is the document id, it is bound to at most one chunk hash.
            var options = new ReplaceOptions { BypassDocumentValidation = true, IsUpsert = true };
            var replaceResult = await topKeyCollection_ ! . ReplaceOneAsync (filter, topKey, options);
            // Success means the server acknowledged the write, not that a document changed.
            return replaceResult . IsAcknowledged;
        }

        // ******************************************************
        public override async Task UpdateLastAccessTime (byte [] externalKey)
        {
            if ( externalKey == null )
                throw new ArgumentNullException ("externalKey");

            var currentTime = systemClock_ . UtcNow;
            // Keys marked for deletion are skipped, so their access time stays frozen; a key that
            // does not exist is ignored without error.
            var filter = FilterForValidExternalKey (externalKey);
            var set    = Builders<TopKey> . Update . Set (x => x . LastAccessTime, currentTime);

            await topKeyCollection_ ! . UpdateOneAsync (filter, set);
        }

        // ******************************************************
        private FilterDefinition<TopKey> FilterForValidExternalKey (byte [] externalKey)
        {
            // Matches the key only while DeleteTime is null, which is how this class tells valid
            // keys from keys marked for deletion.
            return Builders<TopKey> . Filter . And
                    (
                        Builders<TopKey> . Filter . Eq (x => x . ExternalKey, externalKey),
                        Builders<TopKey> . Filter . Eq (x => x . DeleteTime, null)
                    );
        }

        // ******************************************************
        public override async Task<bool> MarkExternalKeyDeleted (byte [] externalKey, double delayDays = 0)
        {
            // A null key, a store that is not ready and a key that is missing or already marked
            // all give false; only the last case sets lastErrorMsg_.
            if ( externalKey == null )
                return false;
            
            if ( Ready () == false )
                return false;

            var filter       = FilterForValidExternalKey (externalKey);
            var topKeyEntity = topKeyCollection_ ! . Find (filter);
            // The lookup uses the valid-key filter, so marking the same key twice fails the second
            // time.
            var exist        = await topKeyEntity . FirstOrDefaultAsync ();
            if ( exist == null )
            {
                lastErrorMsg_ = "Blob with Key: " + Convert . ToBase64String (externalKey) + " does not exist, or is already marked for deletion.";
                return false;
            }

            // A delay of 0 marks the key deleted as of now, while 1.5 moves DeleteTime 36 hours
            // ahead; GetTopKeys with MARKED_FOR_DELETE lists only keys whose time has passed.
            DateTime deleteTime = DateTime . UtcNow . AddDays (delayDays);
            // The UTC DateTime converts to an offset of zero.
            var setDeleteTime = Builders<TopKey> . Update . Set (x => x . DeleteTime, (DateTimeOffset)deleteTime);

            // The update filter matches on the key alone; the DeleteTime check was already done by
            // the lookup above.
            filter = Builders<TopKey> . Filter . Eq (x => x . ExternalKey, externalKey);
            await topKeyCollection_ ! . UpdateOneAsync (filter, setDeleteTime);

            return true;
        }

        // ******************************************************
        public override async Task<TopKeyInfo> GetTopKeyInfo (byte [] externalKey)
        {
            // A null key, a store that is not ready, or a key that is missing or marked for
            // deletion all give a default TopKeyInfo.
            if ( externalKey == null )
                return new TopKeyInfo ();

            if ( Ready () == false )
                return new TopKeyInfo ();

            var filter       = FilterForValidExternalKey (externalKey);
            var result  = topKeyCollection_ ! . Find (filter);
            var blobTopKey   = await result . FirstOrDefaultAsync ();
            if ( blobTopKey == null )
                return new TopKeyInfo ();

            // Only valid keys match the filter, so deleteTime comes out as an empty string here.
            var info = new TopKeyInfo 
            {
                blobKey        = blobTopKey . BlobKey,
                blobLevel      = blobTopKey . BlobLevel,
                createTime     = blobTopKey . CreateTime . ToString (),
                lastAccessTime = blobTopKey . LastAccessTime . ToString (),
                userProperty   = blobTopKey . UserProperty,
                deleteTime     = CompactTime (blobTopKey . DeleteTime),
                externalKey    = externalKey,
                length         = blobTopKey . AssumedLength,
            };

            return info;
        }

        // ******************************************************
        public override async Task<Dictionary<byte [], TopKeyInfo>> GetTopKeys (TopKeyCategory categoryToList, int maxNum = -1, 
                                                                                                               int skip   = -1)
        {
            Dictionary<byte [], TopKeyInfo> retVal = new (new ByteArrayComparer ());

            if ( Ready () == false )
                return retVal;
            
            var currentTime = systemClock_ . UtcNow;

            IFindFluent<TopKey,TopKey>? result = null;
            // Each category chooses its filter: MARKED_FOR_DELETE takes DeleteTime at or before
            // now, VALID takes no DeleteTime, ALL_INVALID takes any DeleteTime including future
            // ones, and NON_FILTERED takes everything. Any other value returns an empty map.
            if ( categoryToList == TopKeyCategory.MARKED_FOR_DELETE )
            {
                result = topKeyCollection_ ! . Find (Builders<TopKey> . Filter . Lte (x => x.DeleteTime, currentTime));
            }
            else if ( categoryToList == TopKeyCategory.VALID )
            {
                result = topKeyCollection_ ! . Find (Builders<TopKey> . Filter . Eq (x => x.DeleteTime, null));
            }
            else if ( categoryToList == TopKeyCategory.ALL_INVALID )
            {
                result = topKeyCollection_ ! . Find (Builders<TopKey> . Filter . Ne (x => x.DeleteTime, null));
            }
            else if ( categoryToList == TopKeyCategory.NON_FILTERED )
            {
                result = topKeyCollection_ ! . Find (_ => true);
            }

            if ( result == null )
                return retVal;

            // maxNum and skip are applied only when they are positive.
            if ( maxNum > 0 )
                result.Limit (maxNum);

            if ( skip > 0 )
                result.Skip (skip);

            // Byte-array keys in this set and in the result map are compared through
            // ByteArrayComparer.
            HashSet<byte []> faultyEntries = new (new ByteArrayComparer ());

            var extractedKeys = await result . ToListAsync ();

            int cntInvalidExKeys = 0;
            foreach ( var blobTopKey in extractedKeys )
            {
                // A sainity check to see that the DB has no accidentally purged External keys.
                if ( blobTopKey .ExternalKey .Length != 16 )
                {
                    // Entries whose key is not 16 bytes are left out of the result and counted, so
                    // the follow-up read below can make up for them.
                    cntInvalidExKeys++;
                    continue;
                }

                var info = new TopKeyInfo 
                {
                    blobKey        = blobTopKey . BlobKey,
                    blobLevel      = blobTopKey . BlobLevel,
                    createTime     = blobTopKey . CreateTime . ToString (),
                    lastAccessTime = blobTopKey . LastAccessTime . ToString (),
                    userProperty   = blobTopKey . UserProperty,
                    externalKey    = blobTopKey . ExternalKey,
                    length         = blobTopKey . AssumedLength,
                };
                // Only a set DeleteTime is formatted; otherwise deleteTime keeps TopKeyInfo's
                // default.
                if ( blobTopKey . DeleteTime . HasValue )
                    info . deleteTime = CompactTime (blobTopKey . DeleteTime);
                
                retVal [info.externalKey] = info;

                // Listing MARKED_FOR_DELETE also removes those top keys: every listed key whose
                // delete time has passed is queued for deletion from the TopKey collection, while
                // keys skipped for their length are not queued.
                if ( categoryToList  == TopKeyCategory.MARKED_FOR_DELETE )
                {
                    faultyEntries . Add (blobTopKey . ExternalKey);
                }

                // Do a batch delete.
                if ( faultyEntries . Count > 100 )
                {
                    // Deletion runs in groups of 101 keys, once the set holds more than 100, and
                    // each key is logged before the DeleteMany.
                    foreach ( var ext in faultyEntries )
                    {
                        alog_ ! . LogInformation ("Delete External Key " + Convert . ToBase64String (ext) + " from DB.");
                    }

                    var filter = Builders<TopKey> . Filter . In (x => x . ExternalKey, faultyEntries);
                    await topKeyCollection_ ! . DeleteManyAsync (filter);
                    faultyEntries . Clear ();
                }
            }

            // Flush rest
            if ( faultyEntries . Count > 0 )
            {
                // Keys left over after the loop are logged and deleted the same way.
                foreach ( var ext in faultyEntries )
                {
                    alog_ ! . LogInformation ("Delete External Key " + Convert . ToBase64String (ext) + " from DB.");
                }

                var filter = Builders<TopKey> . Filter . In (x => x . ExternalKey, faultyEntries);
                await topKeyCollection_ ! . DeleteManyAsync (filter);
            }

            // Only when a page size was asked for are the skipped keys made up, by reading that
            // many entries right after this page; the call is recursive, so bad keys in that read
            // trigger a further read.
            if ( cntInvalidExKeys > 0 && maxNum > 0 )
            {
                var skip2      = skip > 0 ? skip : 0;
                // Example: skip 0, maxNum 10 and 2 bad keys give a follow-up read of 2 entries
                // starting at entry 10, just after this page.
                var extraSkip  = skip2 + maxNum;
                var extraEntries = await GetTopKeys (categoryToList, cntInvalidExKeys, extraSkip);
                foreach ( var entry in extraEntries )
                {
                    // Entries from the follow-up read are merged into the result by key.
                    retVal [entry . Key] = entry . Value;
                }
            }
            return retVal;
        }
        
        // ******************************************************
        internal async Task DeleteRefCountZeroChunks ()
        {
            // Only an exact 0 matches: negative counts and documents without a RefCount field are
            // kept.
            var filter          = Builders<BlobEntry> . Filter . Eq (x => x . RefCount, 0);
            var delManyResult   = await blobCollection_ ! . DeleteManyAsync (filter);
            if ( delManyResult . DeletedCount > 0 )
                alog_ ! . LogInformation ($"Delete {delManyResult.DeletedCount} chunks with RefCount 0 from Mongo DB.");
        }

        // ******************************************************
        // External callers can heave with number of transactions the Mongo DB. Default batch is 5000 chunks.
        public override async Task ChangeRefCount (HashSet<string>? chunkToChangeSet, bool decrement)
        {
            // A null set is ignored.
            if ( chunkToChangeSet == null )
                return;

            const int batchLimit = 5000;

            List<string> hashOfHashList = new (batchLimit);

            int numSeen = 0;
            // The same +1 or -1 is applied to every chunk in the set.
            int adjust = decrement == true ? -1 : 1;

            foreach ( var chunk in chunkToChangeSet )
            {
                numSeen++;
                var hashOfHash = ChunkStore . MakeHashOfHash (chunk);
                hashOfHashList . Add (hashOfHash);

                // numSeen counts the elements seen, so the last partial batch is flushed when
                // numSeen reaches the set's size.
                if ( hashOfHashList . Count >= batchLimit || numSeen == chunkToChangeSet . Count )
                {
                    // Increment count per chunk.
                    var update = Builders<BlobEntry> . Update . Inc ("RefCount", adjust);
                    // Only chunks whose RefCount exists and is above 0 change, so a decrement
                    // takes 1 to 0 but never below, and negative counts are never touched. A chunk
                    // at 0 then qualifies for DeleteRefCountZeroChunks.
                    var filter = Builders<BlobEntry> . Filter .And
                                (
                                    Builders<BlobEntry>.Filter.In(x => x.Key, hashOfHashList),
                                    Builders<BlobEntry> . Filter . And 
                                    (
                                        Builders<BlobEntry> . Filter . Exists (x => x . RefCount, true),
                                        Builders<BlobEntry> . Filter . Gt (x => x . RefCount, 0)
                                    )
                                );
                    // The log reports ModifiedCount, which leaves out chunks that were not found
                    // or did not meet the count condition.
                    var updateResult = await blobCollection_ ! . UpdateManyAsync (filter, update);
                    if ( decrement == true )
                        alog_ ! . LogInformation ($"ChangeRefCount 1 : Decremented RefCount on {updateResult.ModifiedCount} chunks.");
                    else
                        alog_ ! . LogInformation ($"ChangeRefCount 1 : Incremeneted RefCount on {updateResult.ModifiedCount} chunks.");

                    // After an increment, chunks with no count or a count of 0 are set to 1, since
                    // the first update did not touch them. A negative (unknown) count stays.
                    if ( !decrement )
                    {
                        // Attempt to set all RefCounts that was not set to one.
                        update = Builders<BlobEntry> . Update . Set (x => x . RefCount, 1);
                        // For example, a chunk at 0 or with no RefCount is set to 1 by this pass,
                        // while one at 2 was already raised to 3 by the first update.
                        filter = Builders<BlobEntry> . Filter.And
                            (
                                Builders<BlobEntry> . Filter . In (x => x . Key, hashOfHashList),
                                    Builders<BlobEntry> . Filter . Or 
                                    (
                                        Builders<BlobEntry> . Filter . Exists (x => x . RefCount, false),
                                        Builders<BlobEntry> . Filter . Eq (x => x . RefCount, 0)
                                    )
                            );
                        updateResult = await blobCollection_! . UpdateManyAsync (filter, update);
                        if ( updateResult . ModifiedCount > 0 )
                        {
                            alog_ ! . LogInformation ($"ChangeRefCount: Set RefCount = 1 for {updateResult.ModifiedCount} chunks.");
                        }
                    }
                    // Cleared after each batch. Batches hold up to 5000 keys, so 12000 chunks are
                    // sent as 5000, 5000 and 2000.
                    hashOfHashList . Clear ();
                }
            }
        }

        // ******************************************************
        public override async Task UnBindExternalKey (byte [] externalKey)
        {
            // A one-element In filter on the key, which deletes at most one top key; this call
            // leaves chunk counts unchanged.
            var extKeySet = new HashSet <byte []> (new ByteArrayComparer ());
            extKeySet . Add (externalKey);
            var filter = Builders<TopKey> . Filter . In (x => x . ExternalKey, extKeySet);
            await topKeyCollection_! . DeleteOneAsync (filter);
        }

        // ******************************************************
        // This one is called by grpc server Store on complete and used for legacy upload.
        // Because of this we do not know the refCounts, other than they where not around
        // semultantly with other puts, which means they should be ~1. And this is not really
        // a big problem, since if they where to be incremented due to semaltantly PutChunks,
        // then the refCount would be correct. The refCount has a decriment problem anyway
        // if for example we have three PutChunk calls for the same chunk. If the DB things
        // the refCount is 1, we will end up with refCount zero and may remove the chunk
        // prematurely.
        public override async Task<List<string>?> PutChunk_Update_From_Grpc_Version (List<byte []> chunks)
        {
            // Reset first, so GetLastError reports only failures from this call.
            lastErrorMsg_ = "";
            if ( chunks == null )
                return null;

            List<string> retVal = new (chunks.Count);

            foreach ( var blob in chunks )
            {
                string blobHash = ComputeHashStr (blob);
                // With -1 for both counts, a new chunk is inserted with RefCount -1, and an
                // existing chunk is incremented only when its count is not negative, falling back
                // to -1 if the increment throws.
                var ( OK, AlreadyExists ) = await DoStoreBlobAsync (blob, blobHash, -1, -1);
                // Each input gets one entry, in order: its content hash, or an empty string when
                // storing failed, so the result lines up with the input list.
                if ( OK == false )
                    retVal . Add ("");
                else
                    retVal . Add (blobHash);
            }

            return retVal;
        }

        // ******************************************************
        public override async Task<Dictionary<string, byte []>?> ListChunks (int maxNumChunks, int skip)
        {
            // An empty filter document matches every chunk.
            var allChunks  = new BsonDocument();

            // Note: This will not scale very well for higher number of chunks.
            var cursorTask = blobCollection_ ! . Find (allChunks);
            // A negative maxNumChunks means no limit. A limit of 0 means no limit to MongoDB, but
            // the check in the loop then returns an empty map.
            if ( maxNumChunks >= 0 )
                cursorTask . Limit (maxNumChunks);
            if ( skip > 0 )
                cursorTask . Skip (skip);

            var blobs = await cursorTask . ToListAsync ();

            // This only sets capacity; a negative maxNumChunks becomes 0.
            var retVal = new Dictionary<string, byte []> (maxNumChunks >= 0 ? maxNumChunks : 0);
            foreach ( var blob in blobs )
            {
                if ( maxNumChunks >= 0 && retVal . Count >= maxNumChunks )
                    return retVal;

                // Keys are the stored hash-of-hash and values are the encoded bytes, not the
                // decoded chunk content.
                retVal [blob.Key] = blob.Value;
            }
            return retVal;
        }

        // ******************************************************
        public override string GetLastError ()
        {
            return lastErrorMsg_;
        }

        // ******************************************************
        public static string CompactTime (DateTimeOffset? dt)
        {
            // A missing time gives an empty string.
            if ( !dt.HasValue )
                return "";
            // Formats year to millisecond with no separators, 17 digits in all, using the clock
            // time of the value's own offset.
            return dt . Value . ToString ("yyyyMMddHHmmssfff") ;
        }

        // ******************************************************
        public override ValueTask DisposeAsync ()
        {
            // Only drops the references; afterwards Ready() returns false.
            blobCollection_ = null;
            topKeyCollection_ = null;
            mongoClient_ = null;
            return new ValueTask ();
        }

        // ******************************************************
        // https://medium.com/mongodb/how-to-use-the-new-net-driver-with-asp-net-core-1cdcba17e3a0
        // https://www.mongodb.com/docs/drivers/csharp/current/fundamentals/crud/upsert-methods/
        // ************************************************************
        // Data base entity for blob cache.
        [BsonIgnoreExtraElements]
        private class BlobEntry
        {
            /// <summary>
            /// Holds the MakeHashOfHash value set in DoStoreBlobAsync and serves as the document
            /// id, so there is one document per chunk.
            /// </summary>
            [BsonId]    // Base 64 encoded sha256 hash.
            public string Key { get; internal set; }
            /// <summary>
            /// Raw, decoded length of the chunk.
            /// </summary>
            public long Size { get; internal set; }
            /// <summary>
            /// Encoded bytes from EncodeBlob, which DecodeBlob reverses.
            /// </summary>
            public byte [] Value { get; internal set; }
            /// <summary>
            /// Set only when the chunk is first inserted and stored as a string.
            /// </summary>
            [BsonRepresentation(MongoDB.Bson.BsonType.String)]
            public DateTimeOffset? CreatedAt { get; internal set; }
            // A kind of reference count.
            public int RefCount { get; internal set; }
        }

        // ******************************************************
        // Data base entity for top keys.
        [BsonIgnoreExtraElements]
        public class TopKey
        {
            /// <summary>
            /// The document id, so each external key has at most one top key; GetTopKeys leaves out
            /// entries whose key is not 16 bytes.
            /// </summary>
            [BsonId] // Id is a guid (16 bytes) in raw byte form.
            public byte [] ExternalKey { get; internal set; }

            /// <summary>
            /// Content hash of the top chunk, stored as it was passed to BindExternalKey, without
            /// MakeHashOfHash.
            /// </summary>
            public string? BlobKey { get; internal set; }

            /// <summary>
            /// Level passed to BindExternalKey, narrowed to short.
            /// </summary>
            public short BlobLevel { get; internal set; }
            /// <summary>
            /// Stored as a string, like the other two time fields.
            /// </summary>
            [BsonRepresentation(MongoDB.Bson.BsonType.String)]
            public DateTimeOffset? CreateTime { get; internal set; }
            [BsonRepresentation(MongoDB.Bson.BsonType.String)]
            public DateTimeOffset? LastAccessTime { get; internal set; }
            /// <summary>
            /// Null while the key is valid; a set value marks the key deleted from that time on.
            /// </summary>
            [BsonRepresentation(MongoDB.Bson.BsonType.String)]
            public DateTimeOffset? DeleteTime { get; internal set; }
            public string? UserProperty { get; internal set; }

            /// <summary>
            /// -1 unless BindExternalKey sets it from its length argument.
            /// </summary>
            public long AssumedLength { get; internal set; } = -1;
        }
    }
}
