/*
 * Abstract server skeleton that hands SkeletonBase a fixed interface name and number with the
 * caller's version, context and factory.
 */
using System;
using System.Threading.Tasks;
using Garrato.CsUtils.Drapi;

namespace Ralneren.DeDupStore;

public abstract class StoreSkeleton : SkeletonBase
{
    /// <summary>
    /// The base call reads both static fields when each instance is constructed.
    /// </summary>
    public StoreSkeleton(short version, ServerImplContext serverImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory) : base(_InterfaceName, _InterfaceNo, version, serverImplContext, implFactory) { }

    public static short _InterfaceNo = 1;
    public static string _InterfaceName = "Store";
}
