using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Actor.CommonActors
{
    /// <summary>
    /// Holds one actor of type T per key for the whole process; the actor is started with its key.
    /// </summary>
    public class UniqueActorStore<T> where T : ActorWithKeyStart, new()
    {
        public static UniqueActorStore<T> Instance { get; } = new UniqueActorStore<T>();

        private readonly Dictionary<string, T> actors_ = new Dictionary<string, T>();
        private readonly SemaphoreSlim startLock_ = new SemaphoreSlim(1, 1);

        public bool IsRunning(string key)
        {
            lock (actors_)
            {
                return actors_.TryGetValue(key ?? "", out var actor) && actor.IsRunning();
            }
        }

        /// <summary>
        /// Gives the actor of the key, created when missing but not started.
        /// </summary>
        public Task<T> GetActorAsync(string key = "")
        {
            lock (actors_)
            {
                if (!actors_.TryGetValue(key ?? "", out var actor))
                {
                    actor = new T();
                    actors_[key ?? ""] = actor;
                }
                return Task.FromResult(actor);
            }
        }

        /// <summary>
        /// Starts the actor of the key unless it runs already; true when it runs.
        /// </summary>
        public async Task<bool> StartAsync(string key = "")
        {
            await startLock_.WaitAsync();
            try
            {
                var actor = await GetActorAsync(key);
                if (actor.IsRunning())
                    return true;
                return await actor.StartAsync(key, default);
            }
            finally
            {
                startLock_.Release();
            }
        }

        /// <summary>
        /// Starts the actor of the key when needed and gives its address; null if it fails to start.
        /// </summary>
        public async Task<Address?> GetAddressAsync(string key = "")
        {
            if (!await StartAsync(key))
                return null;
            return (await GetActorAsync(key)).GetAddress();
        }

        /// <summary>
        /// Asks every actor to stop and forgets them, so a later call creates new ones.
        /// </summary>
        public void Stop()
        {
            List<T> actors;
            lock (actors_)
            {
                actors = actors_.Values.ToList();
                actors_.Clear();
            }
            foreach (var actor in actors)
                actor.SoftStop();
        }
    }
}
