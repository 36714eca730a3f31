/*
 * Abstract base for the Sync interface; it passes fixed interface and group names plus the version
 * to Interface, as Remote does.
 */
namespace Ralneren.BlobTransfer{
    using Garrato.CsUtils.Drapi;
    using System.Threading;

    public abstract class Sync : Interface
    {
        public Sync(long interfaceInstance, short version, CancellationToken ct) : base("BlobTransfer", "Sync", (short)1, version, interfaceInstance, ct)
        {
        }
        public Sync(short version, ServerImplContext serverImplContext) : base(version, serverImplContext) { }
    }
}
