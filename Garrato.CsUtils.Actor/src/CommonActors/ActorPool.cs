/*
 * Keeps a set of child actors and changes it only inside its own message loop. Each public method
 * starts the pool if it is not running and then posts a request. Run applies these requests one at
 * a time, so only the loop touches the set. Added actors are started with the pool's address, and
 * an ActorDeadMessage naming a member removes it from the set. On StopAll, or when the loop ends,
 * every member is soft-stopped first, then each is awaited in turn, and then the set is cleared.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Actor.CommonActors
{
    public class ActorPool : ActorBase
    {
        // Standard constructor-ish
        public                  
        ActorPool() : base(20)
        {
        }

        /// <summary>
        /// The pool is started lazily so that the request has a running loop to land in. The child
        /// is started later inside Run, so completing this task only means the request was posted.
        /// An actor whose StartAsync returns false is never added.
        /// </summary>
        public 
        async Task 
        AddAsync(
            ActorBase           actor
        )
        {
            if (!IsRunning())
            {
                await StartAsync();
            }

            GetAddress().Send(new AddActorMessage() { actor = actor });
        }

        public 
        async Task         
        StopAndRemove( 
               ActorBase        actorToRemove
        )
        {
            if (!IsRunning())
            {
                await StartAsync();
            }

            GetAddress().Send(new StopAndRemoveActorMessage() { actorToRemove = actorToRemove });
        }
        /// <summary>
        /// Only the members are stopped and the set emptied; the pool itself keeps running and can
        /// take new actors afterwards.
        /// </summary>
        public
        async Task 
        StopAll()
        {
            if (!IsRunning())
            {
                await StartAsync();
            }

            GetAddress().Send(new StopAllMessage());
        }

        public 
        async Task
        SendToAll(
            Message             message
        )
        {
            if (!IsRunning())
            {
                await StartAsync();
            }

            GetAddress().Send(new SendToAllMessage() { message = message });
        }

        //
        //
        //
        protected override 
        async Task Run()
        {
            // Actor based on messages.
            while (KeepOn())
            {
                var msg = await WaitAsync();

                if (msg.IsStop())
                    break;

                // The same message object is sent to each member. Members whose address is null
                // are skipped, and a failed Send is not retried.
                if (msg is SendToAllMessage saam)
                {
                    foreach (var a in thePool_)
                    {
                        var addr = a.GetAddress();
                        if (addr != null)
                        {
                            addr.Send(saam.message);
                        }
                    }

                    continue;
                }

                if (msg is AddActorMessage tam)
                {
                    if (tam.actor != null)
                    {
                        // The pool's address is passed to the child's StartAsync. The actor joins
                        // the set only if this returns true, and a null actor is ignored.
                        var rc = await tam.actor.StartAsync(GetAddress());
                        if (rc)
                        {
                            thePool_.Add(tam.actor);
                        }
                    }

                    continue;
                }

                if (msg is ActorDeadMessage adm)
                {
                    if (adm.deadActor != null)
                    {
                        thePool_.Remove(adm.deadActor);
                    }

                    continue;
                }

                if (msg is StopAndRemoveActorMessage sarm)
                {
                    if (sarm.actorToRemove != null)
                    {
                        // The actor is removed before the await, so the set no longer lists it
                        // while it stops.
                        thePool_.Remove(sarm.actorToRemove);
                        await sarm.actorToRemove.StopAsync();
                    }
                    continue;
                }

                if (msg is StopAllMessage sam)
                {
                    // There are two passes: SoftStop is called on every member before any
                    // StopAsync is awaited, so all members begin shutting down together rather
                    // than one after another.
                    foreach (var b in thePool_)
                    {
                        b.SoftStop();
                    }
                    foreach (var b in thePool_)
                    {
                        await b.StopAsync();
                    }
                    thePool_.Clear();
                    continue;
                }
            }

            // Shutdown on loop exit uses the same two-pass order as StopAllMessage.
            foreach (var b in thePool_)
            {
                b.SoftStop();
            }

            foreach (var b in thePool_)
            {
                await b.StopAsync();
            }

            thePool_.Clear();
        }

        //
        // Data.
        //
        public class AddActorMessage : Message
        {
            public ActorBase actor;
        }
        public class StopAndRemoveActorMessage : Message
        {
            public ActorBase actorToRemove;
        }
        public class StopAllMessage : Message
        {
        }
        public class SendToAllMessage : Message
        {
            public Message message;
        }
        // State.
        HashSet<ActorBase> thePool_ = new HashSet<ActorBase>();
    }
}
