/*
 * Round-robin dispatcher: each incoming message goes to exactly one address of a fixed array,
 * starting at the slot after the one used last. A first pass tries a non-blocking Send on each
 * target once. If none accepts, it falls back to awaiting SendAsync target by target until one
 * accepts or cancellation is requested.
 */
using System;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Actor.CommonActors
{
    public class LoadBalance : ActorBase
    {
        // Factory. 
        public 
        static
        async Task<LoadBalance>
        Create(
            params Address[]     spreadTo
        )
        {
            // A null array returns null without creating the actor. An empty array is accepted,
            // and every message is then dropped at the Length check.
            if (spreadTo == null) return null;

            var res = new LoadBalance(spreadTo);
            var rc = await res.StartAsync();
            if (!rc) return null;

            return res;
        }

        // 
        // Ctr
        //
        private
        LoadBalance(
            params Address[]     spreadTo
        ) : base(20)
        {
            spreadTo_ = spreadTo;
        }

        protected override 
        async Task Run()
        {
            int next = 0;
            while (true)
            {
                var inMsg = await WaitAsync();
                if (inMsg.IsStop())
                    break;
                if (spreadTo_ == null)
                    continue;
                if (spreadTo_.Length == 0)
                    continue;

                bool ok = false;
                // Example: with 3 targets and next = 1, the pass tries slot 1, then 2, then 0. If
                // slot 2 accepts, the loop breaks with next = 0 for the following message.
                int  initialNext = next;
                Address tgt;
                do
                {
                    tgt = spreadTo_[next];
                    if (tgt != null)
                        ok = tgt.Send(inMsg);

                    next = (next + 1) % spreadTo_.Length;
                    if (ok)
                        break;
                } while (next != initialNext);

                // When every Send fails, the message waits for room at the next non-null target;
                // if all targets are null, this loops until cancelled.
                while (!ok)
                {
                    if (cancellationToken_.IsCancellationRequested)
                        return;
                    tgt = spreadTo_[next];
                    if (tgt != null)
                        ok = await tgt.SendAsync(inMsg, cancellationToken_);

                    next = (next + 1) % spreadTo_.Length;
                }
            }
        }

        private readonly Address[]        spreadTo_;
    }
}
