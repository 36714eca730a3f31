/*
 * Base actor for network transports. The actor base starts with a fresh cancellation token, and
 * the caller's token is stored in cancellationToken_ afterwards. The default StartAsync passes
 * only reportTo to the base and ignores connectTo. GetLastError reports _lastErrMsg only once the
 * actor is no longer running.
 */
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;

namespace Garrato.CsUtils.Drapi
{
    /// <summary>
    /// Base actor for transports; subclasses override StartAsync to connect, then start the actor
    /// through this default.
    /// </summary>
    public abstract class NetClient : ActorBase
    {
        protected Address _reportTo = null;
        protected string _connectTo = "";

        protected string _lastErrMsg = "";

        public NetClient(CancellationToken ct = new CancellationToken())
            : base(20, new CancellationToken())
        {
            cancellationToken_ = ct;
        }

        public virtual string GetConnection()
        {
            return _connectTo;
        }
        public virtual Task<bool> StartAsync(Address reportTo = null, string connectTo = "")
        {
            return base.StartAsync(reportTo);
        }
        public string GetLastError()
        {
            if (IsRunning())
                return "";

            return _lastErrMsg;
        }
    }
}
