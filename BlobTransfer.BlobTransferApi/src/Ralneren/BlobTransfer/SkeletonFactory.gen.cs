/*
 * Declares an abstract server skeleton for the "Sync" interface, passing its fixed name and number
 * to the shared skeleton base.
 */
using System;

namespace Ralneren.BlobTransfer
{
    public abstract class SyncSkeleton : Garrato.CsUtils.Drapi.SkeletonBase
    {
        public static Int16 _InterfaceNo = 1;
        public static String _InterfaceName = "Sync";
        /// <summary>
        /// Subclasses supply only the version, context and factory; the name and number are read
        /// from the static fields each time this constructor runs.
        /// </summary>
        public SyncSkeleton(Int16 version, Garrato.CsUtils.Drapi.ServerImplContext serverImplContext, Func<Garrato.CsUtils.Drapi.ServerImplContext, Garrato.CsUtils.Drapi.ImplConfigBase, System.Threading.Tasks.Task<Garrato.CsUtils.Drapi.Interface?>> implFactory) : base(_InterfaceName, _InterfaceNo, version, serverImplContext, implFactory)
        {
        }
    }
}
