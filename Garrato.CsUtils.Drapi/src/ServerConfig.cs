/*
 * Keeps a registry of server-side factories: each target path maps to a ModuleConfig, which maps
 * interface numbers to InterfaceConfig entries holding factories per version. The Add overloads
 * fill this registry. GetSkeleton resolves a request by exact target path, then interface number
 * and version. It clones the registered common impl config, stamps it with the connection id and
 * target path, and awaits the skeleton factory with the impl factory and that per-connection
 * config. Copies made through the copy constructor or Clone get their own path dictionary but
 * share the ModuleConfig objects.
 */
using Garrato.CsUtils.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Drapi
{
    /// <summary>
    /// Groups the interfaces registered under one target path, keyed by interface number, together
    /// with the module name given on first registration.
    /// </summary>
    class ModuleConfig
    {
        readonly string moduleName_ = "";
        readonly Dictionary<short, InterfaceConfig> perInterface_ = new Dictionary<short, InterfaceConfig>();

        public ModuleConfig(string moduleName)
        {
            moduleName_ = moduleName;
        }
        internal string GetModuleName()
        {
            return moduleName_;
        }
        internal void Add(short interfaceNo, string interfaceName, short version, Func<ServerImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>>, ImplConfigBase, Task<SkeletonBase>> skeletonFactory, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory, ImplConfigBase implConfigCommon)
        {
            // Re-adding an interface number keeps the versions registered earlier for it; the same
            // version again replaces that version only.
            perInterface_.Remove(interfaceNo, out InterfaceConfig interfaceConfig);
            // A new InterfaceConfig takes interfaceName; when one already exists for this number,
            // its earlier name is kept and the name passed now is ignored.
            interfaceConfig ??= new InterfaceConfig(interfaceNo, interfaceName);
            interfaceConfig.Add(version, skeletonFactory, implFactory, implConfigCommon);

            // The entry was removed above, so Dictionary.Add cannot throw on a duplicate key here.
            perInterface_.Add(interfaceNo, interfaceConfig);
        }

        /// <summary>
        /// Returns three nulls when the interface number has never been registered; the version
        /// lookup itself is left to InterfaceConfig.GetSkeletonFactory.
        /// </summary>
        internal (Func<ServerImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>>, ImplConfigBase, Task<SkeletonBase>>, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory, ImplConfigBase implConfigCommon) GetSkeletonFactory(short interfaceNo, short version)
        {
            if (!perInterface_.ContainsKey(interfaceNo))
            {
                return (null, null, null);
            }

            if (!perInterface_.TryGetValue(interfaceNo, out InterfaceConfig interfaceConfig))
            {
                return (null, null, null);
            }

            return interfaceConfig.GetSkeletonFactory(version);
        }
        /// <summary>
        /// Returns null for an unregistered interface number.
        /// </summary>
        internal InterfaceConfig? GetInterfaceConfig(short interfaceNo)
        {
            if (!perInterface_.ContainsKey(interfaceNo))
            {
                return null;
            }

            if (!perInterface_.TryGetValue(interfaceNo, out InterfaceConfig interfaceConfig))
            {
                return null;
            }

            return interfaceConfig;
        }
    }
    /// <summary>
    /// Public registration and lookup surface used to build skeletons for incoming connections by
    /// target path, interface number and version.
    /// </summary>
    public class ServerConfig
    {
        public CancellationToken cancellationToken;
        public ALog? parentLogger;
        Dictionary<string, ModuleConfig> moduleConfigs_ = new Dictionary<string, ModuleConfig>();
        public int idleNotificationPeriod = 30 * 1000; // milliseconds; Default 30 seconds

        public ServerConfig()
        {
        }

        /// <summary>
        /// The dictionary is new, but its ModuleConfig values are the same instances. A later Add
        /// on the copy for a path that already exists therefore also changes what the source config
        /// sees, while a brand-new path stays local to the copy.
        /// </summary>
        public ServerConfig(ServerConfig rhs)
        {
            idleNotificationPeriod = rhs.idleNotificationPeriod;
            cancellationToken = rhs.cancellationToken;

            moduleConfigs_ = new Dictionary<string, ModuleConfig>();
            foreach (var rhsnvp in rhs.moduleConfigs_)
            {
                moduleConfigs_[rhsnvp.Key] = rhsnvp.Value;
            }

            parentLogger = rhs.parentLogger;
        }

        /// <summary>
        /// Virtual so derived configs can return a copy of their own type.
        /// </summary>
        public virtual ServerConfig Clone()
        {
            return new ServerConfig(this);
        }

        /// <summary>
        /// The first registration for a target path fixes its module name. Later calls for that
        /// path reuse the existing ModuleConfig, so their moduleName is ignored.
        /// </summary>
        public void Add(string moduleName, short interfaceNo, string interfaceName, short version, Func<ServerImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>>, ImplConfigBase, Task<SkeletonBase>> skeletonFactory, Func<ServerImplContext /* couldn't be configured with impl context */, ImplConfigBase /* use configured config */, Task<Interface>> implFactory, string targetPath, ImplConfigBase implConfigCommon)
        {
            ModuleConfig? moduleConfig;

            if (!moduleConfigs_.TryGetValue(targetPath, out moduleConfig))
            {
                moduleConfig = new ModuleConfig(moduleName);
            }

            if (moduleConfig == null)
            {
                return;
            }

            moduleConfig.Add(interfaceNo, interfaceName, version, skeletonFactory, implFactory, implConfigCommon);

            // Stores a newly created ModuleConfig; for an existing one this reassigns the same
            // instance.
            moduleConfigs_[targetPath] = moduleConfig;
        }

        public void Add(SkeletonStaticInfo skeletonStaticInfo, Func<ServerImplContext /* couldn't be configured with impl context */, ImplConfigBase /* use configured config */, Task<Interface>> implFactory, ImplConfigBase implConfigCommon = null)
        {
            // Registers under the empty target path "".
            Add(skeletonStaticInfo.moduleName, skeletonStaticInfo.interfaceNo, skeletonStaticInfo.interfaceName, skeletonStaticInfo.version, skeletonStaticInfo.skeletonFactory, implFactory, "", implConfigCommon);
        }

        public void Add(SkeletonStaticInfo skeletonStaticInfo, Func<ServerImplContext /* couldn't be configured with impl context */, ImplConfigBase /* use configured config */, Task<Interface>> implFactory, string targetPath, ImplConfigBase implConfigCommon = null)
        {
            Add(skeletonStaticInfo.moduleName, skeletonStaticInfo.interfaceNo, skeletonStaticInfo.interfaceName, skeletonStaticInfo.version, skeletonStaticInfo.skeletonFactory, implFactory, targetPath, implConfigCommon);
        }

        /// <summary>
        /// Exact key match on the path string.
        /// </summary>
        public bool IsConfiguredPath(string targetPath)
        {
            return moduleConfigs_.ContainsKey(targetPath);
        }

        /// <summary>
        /// An unknown path yields "", the same result as a path registered with an empty module
        /// name.
        /// </summary>
        public string GetModuleName(string targetPath)
        {
            if (!moduleConfigs_.TryGetValue(targetPath, out ModuleConfig? moduleConfig))
            {
                return "";
            }

            return moduleConfig.GetModuleName();
        }

        /// <summary>
        /// Create a skeleton based on skeleton and impl factory.
        /// </summary>
        /// <param name="interfaceNo">interface number</param>
        /// <param name="version">version number</param>
        /// <param name="serverImplContext">context joining server and impl</param>
        /// <param name="connectionId">connection id</param>
        /// <param name="targetPath">target, e.g. /drapi/session/fd8a3020-bac0-4598-b056-8c9bee5b9838:3F</param>
        public async Task<SkeletonBase?> GetSkeleton(short interfaceNo, short version, ServerImplContext serverImplContext, long connectionId, string targetPath)
        {
            // The path must match a registered key exactly; there is no prefix or pattern
            // matching.
            if (!moduleConfigs_.TryGetValue(targetPath, out ModuleConfig? moduleConfig))
            {
                return null;
            }

            var factories = moduleConfig.GetSkeletonFactory(interfaceNo, version);
            var skeletonFactory = factories.Item1;
            var implFactory = factories.Item2;
            var implConfigCommon = factories.Item3;

            // A null factory from the lookup means the interface or version is not configured, so
            // no skeleton is created.
            if (skeletonFactory == null)
            {
                return null;
            }
            if (implFactory == null)
            {
                return null;
            }

            // When no common config was registered, the skeleton factory receives null.
            ImplConfigBase? implConfig = null;
            if (implConfigCommon != null)
            {
                // Each call clones the shared template so per-connection fields never touch it.
                // For example, connections 1 and 2 on the same path get two separate configs with
                // connectionId 1 and 2.
                implConfig = implConfigCommon.Clone();
                implConfig.connectionId = connectionId;
                implConfig.targetPath = targetPath;
            }

            return await skeletonFactory(serverImplContext, implFactory, implConfig);
        }

        /// <summary>
        /// Returns null when either the path or the interface number is not registered.
        /// </summary>
        internal InterfaceConfig? GetInterfaceConfig(string targetPath, short interfaceNo)
        {
            if (!moduleConfigs_.TryGetValue(targetPath, out ModuleConfig? moduleConfig))
            {
                return null;
            }

            return moduleConfig.GetInterfaceConfig(interfaceNo);
        }
    }

    /// <summary>
    /// Static description of a skeleton, passed to the Add overloads to register it. Numbers
    /// default to -1 and strings to empty until filled in.
    /// </summary>
    public class SkeletonStaticInfo
    {
        public short interfaceNo = -1;
        public string interfaceName = "";
        public short version = -1;
        public string moduleName = "";
        public Func<ServerImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>>, ImplConfigBase, Task<SkeletonBase>>? skeletonFactory;

      
        public SkeletonStaticInfo()
        {

        }
    }
}
