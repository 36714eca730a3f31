/*
 * Supplies the Remote interface's fixed name and number to SkeletonBase, along with the version,
 * server context and implementation factory that each subclass passes in.
 */
#nullable disable
using System;
using Garrato.CsUtils.Drapi;

namespace Ralneren.BlobTransfer
{
    public abstract class RemoteSkeleton : SkeletonBase
    {
        /// <summary>
        /// These are public mutable statics, so any reassignment changes what every later
        /// constructor passes to the base.
        /// </summary>
        public static short _InterfaceNo = 2;
        public static string _InterfaceName = "Remote";

        public RemoteSkeleton(
            short version,
            ServerImplContext serverImplContext,
            Func<ServerImplContext, ImplConfigBase, System.Threading.Tasks.Task<Interface>> implFactory)
            : base(_InterfaceName, _InterfaceNo, version, serverImplContext, implFactory) { }

    } // end class RemoteSkeleton : SkeletonBase

} // end namespace Ralneren.BlobTransfer
