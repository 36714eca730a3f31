using System;
using System.Threading.Tasks;

using Ralneren.BlobTransfer;

namespace BlobTransfer
{
    /// <summary>
    /// The sync calls that the local SyncServer and the remote SyncClient both serve.
    /// </summary>
    public interface ISync
    {
        Task<string> SyncAsync(Guid externalKey, Action<Sync_V0.SyncReport> reportCallback);
        Task CancelSync(string asyncContext);
        Task<Sync_V0.SyncReport> Sync(Guid externalKey, int timeBeforeGiveUp = -1);
        Task<bool> DeleteLocalBlob(Guid externalKey, double delayDeleteInDays);
        Task<bool> DeleteRemoteBlob(Guid externalKey, double delayDeleteInDays);
        Task<bool> CheckDeDupConnection();
        Task<bool> CheckRemoteConnection();
        Task SetCorrelationId(Guid correlationId);
    }
}
