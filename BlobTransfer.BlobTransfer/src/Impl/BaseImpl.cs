/*
 * Keeps the dedup-store connection string and a cancellation token for derived implementations,
 * and offers a static way to stop the process-wide send and fetch managers.
 */
using System.Collections.Concurrent;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Actor;
using CommonActors = Garrato.CsUtils.Actor.CommonActors;

namespace BlobTransfer.Impl
{
    public class BaseImpl
    {
        protected ALog alog_;
        protected string ddConnection_ = "";
        protected CancellationToken cancellationToken_;

        public BaseImpl(string ddConnection, CancellationToken ct)
        {
            ddConnection_ = ddConnection;
            cancellationToken_ = ct;
        }

        /// <summary>
        /// Stops the single shared SendManager and FetchManager instances, which affects every user
        /// of them in the process.
        /// </summary>
        public static void StopCommuncators()
        {
            CommonActors.UniqueActorStore<SendManager>.Instance.Stop();
            CommonActors.UniqueActorStore<BlobTransfer.Impl.FetchManager>.Instance.Stop();
        }

        public string GetDeDupStore()
        {
            // The field initializer is always overwritten by the constructor, so this returns
            // exactly the string that was passed in, null included.
            return ddConnection_;
        }

    }
}
