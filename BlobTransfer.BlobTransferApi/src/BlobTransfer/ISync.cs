namespace BlobTransfer
{
    /// <summary>
    /// The sync service that the local SyncServer and the remote SyncClient both stand for. No
    /// caller goes through this type, so it declares no members.
    /// </summary>
    public interface ISync
    {
    }
}
