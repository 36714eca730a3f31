/*
 * Holds the dedup service settings: a cancellation token and which chunk store backend to use,
 * picked by the StoreBase subclass placed in store.
 */
using System.Threading;

namespace BlobTransfer.DeDupStore;

public class Config
{
	public abstract class StoreBase { }

	public class LiteChunkStore : StoreBase
	{
		public string location = "";
	}

	public class MongoChunkStore : StoreBase
	{
		public string connectionString = "";
		public string db = "";
	}
	
	public class MemoryStore : StoreBase 
	{
		
	}
	
	public class MemoryChunkStore : StoreBase
	{
		
	}

	public StoreBase? store;

	public CancellationToken cancellationToken;

	//copy ctor
	public Config() { }
	public Config(Config? rhs)
	{
		if (rhs == null)
			return;
		// Only the store reference is copied, so a clone shares the same store object.
		store = rhs.store;
	}

	public virtual Config Clone()
	{
		return new Config(this);
	}
}
