/*
 * Base for server skeletons that hold an interface's name, number and version, the server context
 * and an implementation factory, and route each incoming call through the abstract DispatchAsync
 * of a subclass. Both idle handling and teardown depend on subclass state: IdleNotification
 * forwards only after baseImplementation_ has been assigned, and CallDeconstructorAsync goes
 * through the same dispatch path as any other call.
 */
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Logging;
using System;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Drapi
{
    public abstract class SkeletonBase
    {
        /// <summary>
        /// Method ids 0 and 1 are the attach and detach methods; CallDeconstructorAsync sends id 1,
        /// the detach id.
        /// </summary>
        public enum BuildInMethods { AttachInterface_Id = 0, DetachInterface_Id = 1 }

        /// <summary>
        /// Kept for subclasses; nothing in this class calls the factory.
        /// </summary>
        protected Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory_;
        protected ServerImplContext serverImplContext_;
        protected Interface baseImplementation_;
        public ALog? parentLogger_;

        public SkeletonBase(string interfaceName, short interfaceNo, short version, ServerImplContext serverImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory)
        {
            serverImplContext_ = serverImplContext;
            implFactory_ = implFactory;

            interfaceName_ = interfaceName;
            interfaceNo_ = interfaceNo;
            version_ = version;
        }

        /// <summary>
        /// Sends a call to method 1 through the normal dispatch path; no reply is read or returned.
        /// </summary>
        public async Task CallDeconstructorAsync()
        {
            ToServerMessage call = new ToServerMessage(MessageType.Call)
            {
                endPoint = new EndPoint
                {
                    method = 1
                }
            };

            await DispatchAsync(call);
        }

        public async Task IdleNotification()
        {
            // Before an implementation exists, idle notifications are ignored.
            if(baseImplementation_ != null)
            {
                await baseImplementation_.OnIdle();
            }
        }

        public bool HaveImplementation()
        {
            return baseImplementation_ != null;
        }

        /// <summary>
        /// The -1 and empty defaults never survive, since the constructor always overwrites all
        /// three.
        /// </summary>
        internal short interfaceNo_ = -1;
        internal string interfaceName_ = "";
        internal short version_  = -1;

        /// <summary>
        /// Returns null when a call produces no reply.
        /// </summary>
        public abstract Task<ToClientMessage?> DispatchAsync(ToServerMessage call); // auto generated & implemented

        /// <summary>
        /// The reply carries the endpoint object passed in, without copying it.
        /// </summary>
        protected ToClientMessage MakeReply(EndPoint endPoint)
        {
            return new ToClientMessage(MessageType.Reply)
            {
                endPoint = endPoint
            };
        }
    }
}
