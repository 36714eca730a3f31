/*
 * An actor that deletes chunks whose reference count has reached 0. Each pass of its loop waits up
 * to RemoveIntervalMs for a message: Stop ends the loop, a ConfigMessage opens a MongoChunkStore,
 * and a timeout with a ready store runs one deletion pass. Until a ConfigMessage arrives, timeouts
 * do nothing.
 */
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Logging;

namespace BlobTransfer.ChunkStore
{
    // ******************************************************
    // Removes the chunks whose RefCount has reached 0, every RemoveIntervalMs, through a store
    // of its own on the configured database.
    internal class ChunkRemover : ActorWithKeyStart
    {
        public class ConfigMessage : Message
        {
            public string mongoConnectionString = "";
            public string mongoDatabaseName = "";
            public CancellationToken ct;
        }

        private const int RemoveIntervalMs = 10000;
        private readonly ALog alog_ = new ALog ("ChunkRemover");
        private MongoChunkStore? store_;
        private ConfigMessage? config_;

        public ChunkRemover () : base (100)
        {
        }

        protected override async Task Run ()
        {
            while ( KeepOn () )
            {
                // A message that arrives first ends the wait early and a new 10000 ms wait starts,
                // so a steady stream of messages postpones the next deletion pass.
                var msg = await WaitAsync (RemoveIntervalMs);
                if ( msg . IsStop () )
                    break;

                // The store made below configures this remover again; the same settings are kept.
                if ( msg is ConfigMessage cfg )
                {
                    // With an unchanged connection string and database name the open store is
                    // kept, and the token in the new message goes unused.
                    if ( config_ == null || config_ . mongoConnectionString != cfg . mongoConnectionString || config_ . mongoDatabaseName != cfg . mongoDatabaseName )
                    {
                        config_ = cfg;
                        store_  = await MongoChunkStore . Create (cfg . mongoConnectionString, cfg . mongoDatabaseName, cfg . ct);
                    }
                    continue;
                }

                if ( msg . IsTimeout () && store_ != null && store_ . Ready () )
                {
                    try
                    {
                        await store_ . DeleteRefCountZeroChunks ();
                    }
                    catch ( Exception e )
                    {
                        // The failure is only logged; the loop goes on and the next timeout tries
                        // again.
                        alog_ . LogWarning ("DeleteRefCountZeroChunks failed: " + e . Message);
                    }
                }
            }
        }
    }
}
