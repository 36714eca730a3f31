/*
 * Runs an actor's loop as a task: a subclass supplies Run, which takes messages from its Address
 * mailbox through WaitAsync and can check KeepOn to learn when to exit. StartAsync launches Run
 * through WrapRunAsync and keeps that task in runner_; IsRunning, JoinAsync and StopAsync read it
 * together with done_. ActorCommon is shared with the thread-based actor and owns the mailbox,
 * name and stop flags. It answers name requests inside WaitAsync, so Run never sees them. Stopping
 * sets pleaseStop_ and posts a stop message, which reaches Run as a returned Stop message.
 */
namespace Garrato.CsUtils.Actor
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract class ActorBase : ActorCommon, IAsyncDisposable
    {
        #region Methods (6) 


        // Public Methods (3) 

        public virtual Task<bool> StartAsync ( Address? reportDeadTo = null )
        {

            // Stored before the running check, so a call on a running actor still replaces the
            // death-report address.
            reportDeadTo_ = reportDeadTo;
            AssureAddressIsSet ();
            
            // The check and the start are one step, so two callers starting at once get one run.
            lock (startLock_)
            {
                if (IsRunning ())
                    return Task.FromResult(true);

                // InternalStartAsync runs Run up to its first incomplete await on this thread,
                // still inside the lock. Its result tells only whether Run was launched, not when
                // it ends.
                return InternalStartAsync();
            }
        }
        private readonly object startLock_ = new object();

        public virtual async Task<bool> StopAsync ()
        {
            // SoftStop sets pleaseStop_ and posts a stop message. After a 100 ms pause the join
            // waits with no limit, so this returns only once Run has returned.
            SoftStop();
            await Task.Delay(100);
            bool res = await JoinAsync(-1);

            if (res)
                return true;
            
            return false;
        }

        /// <summary>
        /// With timeBeforeGiveUp of zero or more, waits at most that many milliseconds or until the
        /// actor's token cancels, returning false either way; an exception from awaiting runner_
        /// also becomes false. With -1 it waits for runner_ with no limit and lets such an
        /// exception reach the caller. Example: JoinAsync(0) on a running actor returns false at
        /// once, since the zero delay wins the race.
        /// </summary>
        public virtual async Task<bool> JoinAsync (int timeBeforeGiveUp = -1)
        {
            if (IsRunning() == false)
                return true;

            if (timeBeforeGiveUp >= 0)
            {
                try
                {
                    var res = await runner_!.WaitAsync(timeBeforeGiveUp, cancellationToken_);
                    if (res == false)
                        return false;
                    await runner_;              // Catch any exception
                    done_ = true;
                    return true;                // Only valid return here.    
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            else
            {
                await runner_!;  // Catch any exception
                done_ = true;
                return true;    // Only valid return here.    
            }
        }

        // Protected Methods (2) 

        protected async Task<Message> WaitAsync ()
        {
            // Waits with no time limit, so it never yields a Timeout message; it can still yield a
            // Stop message, which callers check with IsStop.
            var msg = await WaitAsync(-1);
            return msg;
        }

        protected bool KeepOn ()
        {
            if (pleaseStop_ || cancellationToken_.IsCancellationRequested)
                return false;
            return true;
        }
        protected void AssureAddressIsSet()
        {
            if (address_ == null)
                address_ = new Address(20);
        }
        #endregion Methods 

        #region Fields (2) 

        private Task? runner_;
        protected bool longRunning_ = false;

        #endregion Fields 

        #region Constructors (1) 

        public ActorBase(int maxMailBoxSize = 20, CancellationToken cancellationToken = default )
        :base(maxMailBoxSize, cancellationToken)
        {
        }
        public ActorBase(int maxMailBoxSize) :base(maxMailBoxSize)
        {
        }
        public ActorBase(CancellationToken cancellationToken) :base(cancellationToken)
        {
        }

        public ActorBase(Address address, CancellationToken cancellationToken = default)
        :base (address, cancellationToken)
        {
    
        }
        #endregion Constructors 
        #region Methods (5) 

        // Public Methods (3) 

        public override bool IsRunning()
        {
            // done_ is set before the death notice is posted, so this turns false while runner_
            // may still be waiting for room in the report mailbox.
            return (runner_ != null && runner_.IsCompleted == false && done_ == false && runner_.IsFaulted == false);
        }

        #endregion Methods 

        #region Methods (5) 

        // Public Methods (3) 

        protected abstract Task Run();

        #endregion Methods 

        #region Methods (7) 


        // Private Methods (3) 

        private Task<bool> InternalStartAsync()
        {
            // Both flags are reset before runner_ is created, so a KeepOn check at the start of
            // Run does not see a stop request left from the previous run.
            done_ = false;
            pleaseStop_ = false;
            if (address_ == null)
                return Task.FromResult(false);

            runner_ = WrapRunAsync();
            return Task.FromResult(true);
        }
        private async Task WrapRunAsync()
        {
            try
            {
                await Run();
                done_ = true;
            }
            catch (System.Exception ex)
            {
                // Run's exception is caught here, so runner_ completes without fault; the text,
                // with stack trace, stays in exitError_ for GetPostMortemErrMsg.
                exitError_ = $"Exception in Actor({name_}).WrapRunAsync: " + ex.Message + "  " + ex.ToString();
            }
            done_ = true;
            if (reportDeadTo_ != null)
            {
                // Waits for room in a full bounded mailbox, so the death notice is not dropped.
                await reportDeadTo_.SendAsync(new ActorDeadMessage
                {
                    deadActor = this,
                    addressToDeadActor = GetAddress()
                }, CancellationToken.None);
            }
        }

        // Destructors (2) 

        public async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore();

            System.GC.SuppressFinalize(this);
        }

        protected virtual async ValueTask DisposeAsyncCore()
        {
            // The run loop is stopped and joined before the mailbox it reads is completed and its
            // token source cancelled.
            await StopAsync();

            if (address_ != null)
            {
                await address_.DisposeAsync();
            }
        }
        #endregion Methods 
    }

    /// <summary>
    /// Shared by the task-based and thread-based actor bases: holds the mailbox, name, stop flags
    /// and error text, and keeps the name readable and settable through the mailbox while the actor
    /// runs.
    /// </summary>
    public abstract class ActorCommon
    {
        #region Fields (7) 

        protected Address? address_;
        protected CancellationToken cancellationToken_;
        protected string exitError_ = "";
        protected volatile bool done_ = true;                          // Will be true/false depending on beeing run or not. If created by someone else and then we get access to it, it is volatile since another thread can change this value.
        protected string name_ = "";
        protected volatile bool pleaseStop_ = false;
        protected Address? reportDeadTo_;

        #endregion Fields 
        #region Methods (5) 

        /// <summary>
        /// While running, name_ is read through the actor's own loop: a GetNameRequest goes to the
        /// mailbox and WaitAsync there answers it. No reply within 5000 ms, or a Run that never
        /// calls WaitAsync, yields an empty string.
        /// </summary>
        public async Task<string> GetName()
        {
            if (IsRunning())
            {
                if (address_ == null)
                    return "";
                var response = await address_.Call<GetNameRequest, GetNameResponse>(new GetNameRequest(), 5000);
                if (response == null)
                    return "";
                return response.name;
            }
            else
            {
                return name_;
            }
        }
        /// <summary>
        /// While running, a name request is sent first and must be answered within 5000 ms. Only
        /// then is a SetNameRequest posted, with no reply and no time limit; it is applied when the
        /// loop next reads its mailbox.
        /// </summary>
        public async Task SetName(string name)
        {
            if (IsRunning() && address_ != null)
            {
                var response = await address_.Call<GetNameRequest, GetNameResponse>(new GetNameRequest(), 5000);
                if (response == null)
                    return;
                await address_.Call<SetNameRequest>(new SetNameRequest { name = name }, -1);
            }
            else
            {
                name_ = name;
            }
        }

        #endregion Methods 


         // Public Methods (3) 

         public ActorCommon(int maxMailBoxSize = 20, CancellationToken cancellationToken = default)
        {
            address_ = new Address(maxMailBoxSize);
            cancellationToken_ = cancellationToken;
            name_ = GetType().ToString();
        }
        public ActorCommon(int maxMailBoxSize)
        {
            address_ = new Address(maxMailBoxSize);
            cancellationToken_ = default;
            name_ = GetType().ToString();
        }
        public ActorCommon(CancellationToken cancellationToken)
        {
            address_ = new Address(20);
            cancellationToken_ = cancellationToken;
            name_ = GetType().ToString();
        }
        public ActorCommon(Address address, CancellationToken cancellationToken = default)
        {
            address_ = address;
            cancellationToken_ = cancellationToken;
            name_ = GetType().ToString();
        }

        public virtual Address? GetAddress()
        {
            return address_;
        }

        public abstract bool IsRunning();

        public virtual void SoftStop()
        {
            pleaseStop_ = true;
            // Before a first start or after the run has ended, done_ is true, so no stop message
            // is posted; pleaseStop_ is still set.
            if (address_ == null || done_)
                return;
            address_.Send(Message.StopMessage());
        }
        /// <summary>
        /// Empty while running; afterwards the last exception text recorded by the run wrapper, or
        /// empty if none was recorded.
        /// </summary>
        public virtual string GetPostMortemErrMsg()
        {
            if (IsRunning())
                return "";
            return exitError_;
        }

        // Protected Methods (1) 

        protected virtual async Task<Message> WaitAsync(int timeBeforeGiveUp)
        {
            // Loops so that name requests are answered inside the wait and never reach Run; each
            // round waits up to timeBeforeGiveUp again. Example: with a GetNameRequest then a user
            // message queued, the first is answered from name_ and the second is returned.
            while (true)
            {
                var msg = await address_!.WaitAsync(timeBeforeGiveUp, cancellationToken_);
                // A stop message or a cancelled token sets pleaseStop_, yet the message itself is
                // still returned below, as are Timeout messages.
                if (msg.IsStop() == true || cancellationToken_.IsCancellationRequested)
                {
                    pleaseStop_ = true;
                }
                switch (msg)
                {
                    case GetNameRequest request:
                        var response = new GetNameResponse { name = name_ };
                        request.ReplyTo!.Send(response);
                        break;
                    case SetNameRequest request:
                        name_ = request.name;
                        break;
                    default:
                        return msg;

                }
            }
        }

        // Private Methods (3) 

        private class GetNameRequest : Message { }
        private class GetNameResponse : Message
        {
            public string name = "";
        }
        private class SetNameRequest : Message
        {
            public string name = "";
        }
    }
}
