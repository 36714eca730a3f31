// Stand-in for the async call forms of SMBLibrary that the SMB file helper (LanvoTec.IO.FileSystem.Samba) uses: SMBLibrary 1.5.8.1,
// the only version served, has the synchronous forms only. Each runs the synchronous call on the
// thread pool.
using System.Net;
using SMBLibrary.Client;

namespace SMBLibrary;

public static class SMBLibraryAsyncExtensions
{
    extension(AccessMask)
    {
        // Access rights that SMBLibrary names on FileAccessMask only.
        public static AccessMask FILE_READ_DATA => (AccessMask)FileAccessMask.FILE_READ_DATA;
        public static AccessMask FILE_READ_ATTRIBUTES => (AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES;
        public static AccessMask FILE_APPEND_DATA => (AccessMask)FileAccessMask.FILE_APPEND_DATA;
    }

    public static Task<(bool success, string response)> ConnectAsync(this SMB2Client client, IPAddress serverAddress, SMBTransportType transport, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            bool connected = client.Connect(serverAddress, transport);
            return (connected, connected ? "connected" : $"no SMB2 answer from {serverAddress}");
        }, cancellationToken);
    }

    public static Task<NTStatus> LoginAsync(this SMB2Client client, string domainName, string userName, string password, CancellationToken cancellationToken)
    {
        return Task.Run(() => client.Login(domainName, userName, password), cancellationToken);
    }

    public static Task<(NTStatus status, ISMBFileStore fileStore)> TreeConnectAsync(this SMB2Client client, string shareName, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var fileStore = client.TreeConnect(shareName, out var status);
            return (status, fileStore);
        }, cancellationToken);
    }

    public static Task<NTStatus> DisconnectAsync(this ISMBFileStore fileStore)
    {
        return Task.Run(fileStore.Disconnect);
    }

    public static Task<(NTStatus status, object handle, FileStatus fileStatus)> CreateFile(this ISMBFileStore fileStore, string path, AccessMask desiredAccess, FileAttributes fileAttributes,
        ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, SecurityContext? securityContext, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var status = fileStore.CreateFile(out var handle, out var fileStatus, path, desiredAccess, fileAttributes, shareAccess, createDisposition, createOptions, securityContext);
            return (status, handle, fileStatus);
        }, cancellationToken);
    }

    public static Task<NTStatus> CloseFileAsync(this ISMBFileStore fileStore, object handle, CancellationToken cancellationToken)
    {
        return Task.Run(() => fileStore.CloseFile(handle), cancellationToken);
    }

    public static Task<(NTStatus status, FileInformation result)> GetFileInformationAsync(this ISMBFileStore fileStore, object handle, FileInformationClass informationClass, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var status = fileStore.GetFileInformation(out var result, handle, informationClass);
            return (status, result);
        }, cancellationToken);
    }

    public static Task<NTStatus> SetFileInformationAsync(this ISMBFileStore fileStore, object handle, FileInformation information, CancellationToken cancellationToken)
    {
        return Task.Run(() => fileStore.SetFileInformation(handle, information), cancellationToken);
    }

    public static Task<(NTStatus status, List<QueryDirectoryFileInformation> results)> QueryDirectory(this ISMBFileStore fileStore, object handle, string fileName, FileInformationClass informationClass, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var status = fileStore.QueryDirectory(out var results, handle, fileName, informationClass);
            return (status, results);
        }, cancellationToken);
    }
}
