using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using System.Text.Json;
using System.Linq;

using BlobTransfer.ChunkStore;
using Garrato.CsUtils.Common;

namespace LiteBlobStore.Impl
{
/// <summary>
/// The class manages interqction with the blobstore actor
/// </summary>
public  class BlobStoreAccess
{
    private Garrato.CsUtils.Logging.ALog   alog_           = new Garrato.CsUtils.Logging.ALog("BlobStoreAccess");

    private Messages.ConfigRequest   config_;            // Configuration and shared objects
    private bool                     configSentOk_ = false;
    private string                   lastErrMsg_   = "";

    public BlobStoreAccess (Messages.ConfigRequest config)
    {
        this.config_ = config;
    }

    /// <summary>
    /// Normal call to the IslandBlobStoreActor Actor
    /// </summary>
    /// <param name="request"></param>
    /// <param name="timeout"></param>
    /// <typeparam name="REQUEST_TYPE"></typeparam>
    /// <typeparam name="RESPONSE_TYPE"></typeparam>
    /// <returns></returns>
    public async Task<RESPONSE_TYPE> Call<REQUEST_TYPE, RESPONSE_TYPE>(REQUEST_TYPE request, int timeout = -1)
        where REQUEST_TYPE: Messages.Request
        where RESPONSE_TYPE: Messages.Response, new()
    {
        this.lastErrMsg_ = "";

        // Every request gets a reply address before sending, even in the no-response overload.
        var replyAddress =                                  // create address to recieve response
            new Address(1);
        request.ReplyTo = replyAddress;

        // get address to actor
        var address = await this.GetAddress();
        if (address == null)
        {
            this.lastErrMsg_ = "Failed to obtain Actor Address to Self!";

            var noAddressResponse = new RESPONSE_TYPE();
            noAddressResponse.errMsg = lastErrMsg_;
            noAddressResponse.ok = false;
            return noAddressResponse;
        }

        // Send request to ourselves
        var response = await address.Call<REQUEST_TYPE, RESPONSE_TYPE>(request, timeout, this.config_.cancelSingleton);
        // A null reply becomes a failed response of the expected type, so callers can read ok
        // without a null check.
        if (response == null)
        {
            this.lastErrMsg_ = "Call to Database Actor Failed.";

            var errResponse = new RESPONSE_TYPE();                          // create error response
            errResponse.errMsg = lastErrMsg_;
            errResponse.ok = false;
            return errResponse;
        }

        // The error text is copied even on success, so GetLastError reflects the latest call.
        this.lastErrMsg_ = response.errMsg;

        return response;
    }

    /// <summary>
    /// No Response Call to the IslandBlobStoreActor Actor
    /// </summary>
    /// <param name="request"></param>
    /// <param name="timeout"></param>
    /// <typeparam name="REQUEST_TYPE"></typeparam>
    /// <returns></returns>
    public async Task Call<REQUEST_TYPE>(REQUEST_TYPE request, int timeout = -1)
        where REQUEST_TYPE: Messages.Request
    {
        this.lastErrMsg_ = "";

        var replyAddress =                                  // create address to receive response
            new Address(1);
        request.ReplyTo = replyAddress;

        // get address to actor
        var address = await this.GetAddress();
        if (address == null)
        {
            // With no address the request is dropped and only the error text records it.
            this.lastErrMsg_ = "Failed to obtain Actor Address to Self!";
            return;
        }

        // Send request
        await address.Call(request, timeout, this.config_.cancelSingleton);
    }


    public void SetLogContext(Dictionary<string, Object> logContext)
    {
    }

/* ************************************ PUBLIC INTERFACE METHODS *****************************************/
    /// <summary>
    /// Send the last batch of database updates to storage
    /// </summary>
    public async Task<bool>  FlushAsync()
    {
        var response = await this.Call<Messages.FlushRequest, Messages.Response>(new Messages.FlushRequest());

        if (!response.ok) this.lastErrMsg_ = response.errMsg;
        return response.ok;
    }

    /// <summary>
    /// Store a collection of blobs and if successful what blobs were actually stored or already in cache
    /// </summary>
    public async Task<Dictionary<string, bool>> StoreMultiBlob(Dictionary<string, byte[]> blobsWithHash,
                      int refCountForNewEntries = 1, int refCountForExistingUnset  = 1000001)
    {
        // A null input returns null without contacting the actor; on a failed call the stored
        // hashes may be null too.
        if (blobsWithHash == null) return null;

        var request = new Messages.StoreMultiBlobRequest()
            {
                blobsWithHash = blobsWithHash,
                refCountForNewEntries = refCountForNewEntries,
                refCountForExistingUnset = refCountForExistingUnset
            };

        var response = await this.Call<Messages.StoreMultiBlobRequest, Messages.StoreMultiBlobResponse>(request);
        return response.storedHashes;
    }

    /// <summary>
    /// Fetch a set of blobs using their hash keys
    ///
    /// returns only the blobs that were found in a dictionary indexed by the hash
    /// </summary>
    public async Task<Dictionary<string, byte[]>> FetchBlobsAsync(List<string> blobHashes)
    {
        var numFetched = 0;
        // Hashes are sent in slices of at most 500 per request, so 1200 hashes take three calls of
        // 500, 500 and 200.
        const int maxRead = 500;
        var errBadIndexes  = new List<string>(maxRead);
        var retVal = new Dictionary<string, byte[]>(blobHashes.Count);

        // An empty list sends no request and returns an empty dictionary; a null list throws.
        while (numFetched < blobHashes.Count)
        {
            var numToFetch = blobHashes.Count - numFetched;
            if (numToFetch > maxRead) numToFetch = maxRead;

            var blobHashToFetch = blobHashes.GetRange(numFetched, numToFetch);

            var request       = new Messages.FetchBlobRequest();
            request.blobHashes = blobHashToFetch;                      // transfer sub range
            request.ct         = this.config_.cancelSingleton;

            var response = await this.Call<Messages.FetchBlobRequest, Messages.FetchBlobResponse>(request);
            // A failure in any slice discards the blobs already gathered from earlier slices and
            // returns null.
            if (!response.ok)
            {
                return null;
            }

            numFetched += numToFetch;

            // add to existing set of responses
            foreach (var blobResp in response.blobs)
            {
                // Later slices overwrite earlier entries, so a hash listed twice yields one entry.
                retVal[blobResp.Key] = blobResp.Value;
            }
        }

        return retVal;
    }

    /// <summary>
    /// List all the chunks stored in the chunkstore
    /// </summary>
    public async Task<Dictionary<string, byte[]>>  ListChunksAsync(int maxNumChunks, int skip)
    {
        var request = new Messages.FetchBlobRequest();
        // A null hash list asks the actor for a listing bounded by maxNumChunks and skip, not a
        // lookup.
        request.blobHashes  = null;
        request.maxNumChunks = maxNumChunks;
        request.skip = skip;
        request.ct   = this.config_.cancelSingleton;

        var response = await this.Call<Messages.FetchBlobRequest, Messages.FetchBlobResponse>(request);
        if (!response.ok) return null;

        return response.blobs;
    }

    /// <summary>
    /// Fetch the storedsize of a number of blobs by their hash key
    ///
    /// Return -1 if "some" error is detected - sizes may be missing
    /// </summary>
    public async Task<long>  FetchBlobSize(string[] blobHashes)
    {

        var request = new Messages.BlobSizeRequest();
        request.blobHashes = new List<string>(blobHashes);

        var response = await this.Call<Messages.BlobSizeRequest, Messages.BlobSizeResponse>(request);
        // A failed call reports -1, so a size of -1 cannot be told apart from an error.
        return response.ok ? response.size : -1;
    }


    /// <summary>
    /// Fetch the storedsize of a number of blobs by their hash key
    ///
    /// Return null if "some" error is detected
    /// </summary>
    public async Task<Dictionary<string, long>>  FetchBlobSizes(string[] blobHashes)
    {

        var request = new Messages.SizeMapRequest();
        request.blobHashes = new List<string>(blobHashes);

        var response = await this.Call<Messages.SizeMapRequest, Messages.SizeMapResponse>(request);
        // Null, rather than an empty map, marks a failed call.
        return response.ok ? response.blobSizes : null;
    }



/* ************************************ PUBLIC GENERAL INTERFACE METHODS *****************************************/

    /// <summary>
    /// Bind an externaleky to one chunk with a given length and a dictionary of user proporties - which is serialized
    /// and stored externally
    ///
    /// The chunkhash must already exist
    ///
    /// It does not fail if binding already exist but returns false if it fails
    /// </summary>
    public async Task<bool> BindExternalKey(byte[] externalKey, string hash, int level, long length, string userProperty)
    {
        var request = new Messages.BindExternalKeyRequest()
          {
              externalKey = externalKey,
              hash        = hash,
              level       = level,
              length      = length,
              userProperty = userProperty
          };


        var response = await this.Call<Messages.BindExternalKeyRequest, Messages.Response>(request);
        return response.ok;
    }

    public async Task<bool> UnBindExternalKey(byte[] externalKey)
    {
        // Unbinding reuses the bind request with an empty hash and -1 level and length.
        var request = new Messages.BindExternalKeyRequest()
          {
              externalKey = externalKey,
              hash        = "",
              level       = -1,
              length      = -1,
              userProperty = ""
          };


        var response = await this.Call<Messages.BindExternalKeyRequest, Messages.Response>(request);
        return response.ok;
    }

    public async Task UpdateLastAccessTime(byte[] externalKey)
    {
        var request = new Messages.UpdateLastAccessTimeRequest()
          {
              externalKey    = externalKey,
              ReplyTo        = null
          };

        // No result is returned, so failures show only through GetLastError.
        await this.Call(request, 30 * 1000);                           // for this operation use 30s
    }



    public async Task<bool>  MarkExternalKeyDeleted(byte[] externalKey, double delayDays)
    {
        var request = new Messages.MarkExternalKeyDeletedRequest()
          {
              externalKey    = externalKey,
              delayDays      = delayDays
          };

        var response =  await this.Call<Messages.MarkExternalKeyDeletedRequest, Messages.Response> (request);
        return response.ok;
    }

    public async  Task<ChunkStore.TopKeyInfo> GetTopKeyInfo(byte[] externalKey)
    {
        var request = new Messages.GetTopKeyInfoRequest()
            {
                externalKey    = externalKey,
                categoryToList = ChunkStore.TopKeyCategory.NotAssigned
            };

        var response =  await this.Call<Messages.GetTopKeyInfoRequest, Messages.GetTopKeyInfoResponse> (request);
        var topKeys = response.topKeys;
        // Any count other than exactly one, including zero, yields a default TopKeyInfo.
        if (topKeys.Count != 1)
        {
            this.lastErrMsg_ = response.errMsg;
            return new ChunkStore.TopKeyInfo();
        }

        // The lookup uses the dictionary's own comparer; a default comparer would compare arrays
        // by reference and miss equal keys.
        if (!topKeys.TryGetValue(externalKey, out var retVal))
        {
            this.lastErrMsg_ = "ExternalKey " + Convert.ToBase64String(externalKey)  + " not found.";
            return new ChunkStore.TopKeyInfo();
        }

        return retVal;
    }

    public async Task<Dictionary<byte[], ChunkStore.TopKeyInfo>>
            GetTopKeys(ChunkStore.TopKeyCategory categoryToList,
                        int maxNum = -1, int skip = -1)
    {
        var request = new Messages.GetTopKeyInfoRequest()
            {
                externalKey    = null,
                categoryToList = categoryToList,
                maxNum         = maxNum,
                skip           = skip
            };

        var response =  await this.Call<Messages.GetTopKeyInfoRequest, Messages.GetTopKeyInfoResponse> (request);
        if (!response.ok)
        {
            // The empty result uses a byte-array comparer so callers can look up keys by content.
            return new Dictionary<byte[], ChunkStore.TopKeyInfo> (new Garrato.CsUtils.Common.ByteArrayComparer());
        }

        // Zero keys is still a success, but the actor's message is kept for GetLastError.
        if (response.topKeys.Count == 0)
        {
            this.lastErrMsg_ = response.errMsg;
        }

        return response.topKeys;
    }



    public async Task ChangeRefCount(HashSet<string> chunks, bool decrement)
    {
        var request = new Messages.ChunkRefCountRequest()
          {
              chunkHashes   = chunks,
              decrement     = decrement
          };
        // The 30 second timeout applies to the whole batch of hashes.
        await this.Call(request, 30 * 1000);                           // for this operation use 30s

    }

    public string GetLastError()
    {
        return this.lastErrMsg_;
    }

/* ************************************ PRIVATE METHODS *****************************************/

    /// <summary>
    /// Get the address of this LiteChunkstoreImpl's Dataactor
    /// </summary>
    /// <returns></returns>
    private async Task<Address> GetAddress()
    {
        // get the Address of our blobstore-actor
        var actor = await  UniqueActorStore<DbInterfaceActor>.Instance.GetActorAsync(config_.blobStorageLocation);

        // if for any reason we can not get the Blobstore actor we need to reload it
        if (!actor.IsRunning()) await actor.StartAsync(null);             // always restart

        var address = await UniqueActorStore<DbInterfaceActor>.Instance.GetAddressAsync(config_.blobStorageLocation);
        if (address == null) return null;

        // if we havent already sent our settings to the actor, do so.
        if (!this.configSentOk_)
        {
            var configSent = await this.SendConfig(address);
            // A failed config send is treated like a missing address, so no request reaches an
            // unconfigured actor.
            if (!configSent) return null;
        }

        return address;
    }


    /// <summary>
    /// Send configuration to new "Database Actor"
    /// </summary>
    private async Task<bool> SendConfig(Address address)
    {
        if (address == null || this.config_ == null) return false;

        // Config delivery gets its own 30 second limit instead of the default.
        var generalTimeout = 30 * 1000;                                  // For this call use 30s
        var response = await address.Call<Messages.ConfigRequest, Messages.Response>
            (this.config_, generalTimeout, this.config_.cancelSingleton);

        // A failed send leaves the flag false, so the next call retries it.
        // No reply within the time limit counts as a failed send.
        this.configSentOk_ = response?.ok ?? false;
        return this.configSentOk_;
    }


}
}
