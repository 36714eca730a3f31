/*
 * Wires interface implementations to a server. ImplConfigBase carries connection settings and
 * copies itself through Clone, and CurrentCallInfo describes the caller of the current message.
 * InterfaceConfig keeps, per version of one interface number, a skeleton factory, an
 * implementation factory and a shared config that the skeleton factory receives.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Logging;

namespace Garrato.CsUtils.Drapi
{
    /// <summary>
    /// Configuration handed to an implementation factory; each skeleton gets a clone stamped with
    /// its connection and target path.
    /// </summary>
    public class ImplConfigBase
    {
        public long connectionId;
        public string targetPath = "";
        public ALog parentLogger;

        public ImplConfigBase()
        {
        }

        /// <summary>
        /// The copy is shallow: the clone shares parentLogger with the source.
        /// </summary>
        public ImplConfigBase(ImplConfigBase rhs)
        {
            connectionId = rhs.connectionId;
            targetPath = rhs.targetPath;
            parentLogger = rhs.parentLogger;
        }

        /// <summary>
        /// A subclass that does not override Clone gets back a plain ImplConfigBase and loses its
        /// own fields.
        /// </summary>
        public virtual ImplConfigBase Clone()
        {
            return new ImplConfigBase(this);
        }
    }

    /// <summary>
    /// The caller of the message an implementation is serving now.
    /// </summary>
    public class CurrentCallInfo
    {
        public long connectionId;
        public EndPoint endPoint;
        public string peer = "";
    }

    /// <summary>
    /// The factories of one interface number, by version.
    /// </summary>
    public class InterfaceConfig
    {
        readonly short interfaceNo_;
        readonly string interfaceName_;
        /// <summary>
        /// The key is the version; each entry is the skeleton factory, the implementation factory
        /// it is handed, and the shared config.
        /// </summary>
        readonly Dictionary<short, (Func<ServerImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>>, ImplConfigBase, Task<SkeletonBase>>, Func<ServerImplContext, ImplConfigBase, Task<Interface>>, ImplConfigBase)> perVersion_ = new();

        public InterfaceConfig(short interfaceNo, string interfaceName)
        {
            interfaceNo_ = interfaceNo;
            interfaceName_ = interfaceName;
        }

        public void Add(short version, Func<ServerImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>>, ImplConfigBase, Task<SkeletonBase>> skeletonFactory, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory, ImplConfigBase implConfigCommon)
        {
            // Adding a version again replaces the earlier entry.
            perVersion_[version] = (skeletonFactory, implFactory, implConfigCommon);
        }

        public (Func<ServerImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>>, ImplConfigBase, Task<SkeletonBase>>, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory, ImplConfigBase implConfigCommon) GetSkeletonFactory(short version)
        {
            // An unknown version gives three nulls instead of throwing, so callers must check the
            // skeleton factory before calling it.
            if (!perVersion_.TryGetValue(version, out var factories))
                return (null, null, null);
            return factories;
        }

        public string GetInterfaceName()
        {
            return interfaceName_;
        }
    }
}
