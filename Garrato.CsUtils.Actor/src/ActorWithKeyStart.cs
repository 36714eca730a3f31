namespace Garrato.CsUtils.Actor
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Task-based actor that is started under a key, as CommonActors.UniqueActorStore does.
    /// Subclasses override StartAsync(key, ct) to keep the key and the token before the start.
    /// </summary>
    public abstract class ActorWithKeyStart : ActorBase
    {
        public ActorWithKeyStart(int maxMailBoxSize) : base(maxMailBoxSize)
        {
        }

        /// <summary>
        /// A token that cannot be cancelled leaves the one an override has already set.
        /// </summary>
        public virtual async Task<bool> StartAsync(string key, CancellationToken ct = default)
        {
            if (ct.CanBeCanceled)
                cancellationToken_ = ct;
            return await StartAsync((Address?)null);
        }

        public async Task<bool> StartAsync(CancellationToken ct, Address? reportDeadTo)
        {
            cancellationToken_ = ct;
            return await StartAsync(reportDeadTo);
        }
    }
}
