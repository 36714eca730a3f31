/*
 * Thread-based counterpart of the task-based actor: Run executes on a dedicated thread, while the
 * mailbox, name handling and stop flags come from ActorCommon. Start launches the thread through
 * WrapRun, which records any exception for GetPostMortemErrMsg and sets done_. WrapRun then blocks
 * to post a TrActorDeadMessage if a death-report address was given. Stop and Join block the caller
 * until the thread ends, and KeepOn can pause between loop rounds while staying wakeable by the
 * cancellation token. AssignAddress swaps the mailbox, stopping a running thread and restarting it
 * around the change.
 */
namespace Garrato.CsUtils.Actor 
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract class XTrActorBase : ActorCommon, IAsyncDisposable, IDisposable
    {
        protected abstract void Run();
        #region Methods (7) 
        // Public Methods (7) 

        public XTrActorBase ( CancellationToken cancellationToken = default):base (cancellationToken)
        {
            cancellationToken_ = cancellationToken;
        }
        public XTrActorBase ( Address address, CancellationToken cancellationToken = default)
        :base (address, cancellationToken)
        {
            cancellationToken_ = cancellationToken;
        }
        /// <summary>
        /// done_ is set before the death notice is posted, so this turns false while the thread may
        /// still block on that send.
        /// </summary>
        public override bool IsRunning()
        {
            return (runner_ != null && runner_.IsAlive && done_ == false);
        }
        /// <summary>
        /// Swaps the mailbox: a running actor is stopped first and restarted after, while a stopped
        /// one is started only if startEvenIfNotRunning is true. Example: with the actor not
        /// running and the flag false, this just assigns the address and returns true.
        /// </summary>
        public bool AssignAddress (Address address, bool startEvenIfNotRunning = false)
        {
            if (address == null)
                return false;
            bool isRunning = IsRunning();
            if (isRunning && Stop() == false)
                return false;
            address_ = address;

            if ((startEvenIfNotRunning || isRunning) && InternalStart() == false)
                return false;
            return true;
        }
        public virtual bool Start(Address? reportDeadTo = null)
        {
            reportDeadTo_ = reportDeadTo;
            AssureAddressIsSet ();
            
            if (IsRunning ())
                return true;

            return InternalStart ();
        }

        public virtual bool Stop()
        {
            SoftStop();
            if (Join(-1))
                return true;
            return false;
        }
        /// <summary>
        /// A non-negative limit waits that many milliseconds and returns false on timeout; -1 waits
        /// with no limit; any exception from Thread.Join becomes false.
        /// </summary>
        public virtual bool Join (int timeBeforeGiveUp = -1)
        {
            try
            {
                if (IsRunning() == false)
                    return true;
                if (timeBeforeGiveUp >= 0)
                {
                    bool joined = runner_!.Join(timeBeforeGiveUp);
                    if (joined)
                        done_ = true;
                    return joined;
                }
                else
                {
                    Debug.Assert (runner_ != null);
                    runner_.Join();
                    done_ = true;
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        #endregion Methods 

        // Private Methods (2) 

        private bool InternalStart()
        {
            done_ = false;
            pleaseStop_ = false;

            // A new Thread is a foreground thread by default, so a running actor keeps the process
            // alive until Run returns.
            runner_ = new Thread(new ThreadStart(WrapRun));
            runner_.Start();
            return true;
        }
        protected void AssureAddressIsSet()
        {
            if (address_ == null)
                address_ = new Address(20);
        }
        private void WrapRun()
        {
            try
            {
                Run();
            }
            catch (System.Exception e)
            {
                exitError_ = $"Exception in trActor({name_}).WrapRun: " + e.Message + "  " + e.ToString();
            }
            done_ = true;
            if (reportDeadTo_ != null)
            {
                // Blocks the actor thread until the notice fits into the report mailbox.
                reportDeadTo_.SendAsync(new TrActorDeadMessage
                {
                    deadActor = this,
                    addressToDeadActor = GetAddress ()
                }, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        #region Fields (1) 

        private Thread? runner_ = null;

        #endregion Fields 

        #region Methods (5) 
        // Protected Methods (3) 

        protected bool KeepOn(int pauseInMillisec = 0)
        {
            // With pauseInMillisec above zero, sleeps that long after this check, ending early
            // only if cancellationToken_ cancels; a stop request made during the pause is seen by
            // the second check. Example: KeepOn(500) with SoftStop called 100 ms into the pause
            // still waits the full 500 ms, then returns false.
            if (pleaseStop_ || cancellationToken_.IsCancellationRequested)
                return false;

            if (pauseInMillisec > 0)
            {
                CancellationTokenSource? cs = null;
                if (pauseInMillisec >= 0)
                {
                    cs = new CancellationTokenSource(TimeSpan.FromMilliseconds(pauseInMillisec));
                }
                else
                {
                    cs = new CancellationTokenSource(TimeSpan.MaxValue);
                }
                using var ctx = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken_, cs.Token);
                ctx.Token.WaitHandle.WaitOne();
                cs.Dispose();

                if (pleaseStop_ || cancellationToken_.IsCancellationRequested)
                    return false;
            }
            return true;
        }
        // Destructors (2) 
        public void Dispose()
        {
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// With disposing true, stops and joins the thread before disposing the mailbox; with
        /// false, as DisposeAsync calls it, it does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
                if (address_ != null)
                    address_.Dispose();
            }
        }

        public async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore();

            Dispose(disposing: false);
            System.GC.SuppressFinalize(this);
        }

        protected virtual async ValueTask DisposeAsyncCore()
        {
            // Blocks the calling thread until the actor thread ends, then completes the mailbox
            // asynchronously.
            Stop();

            if (address_ != null)
            {
                await address_.DisposeAsync();
            }
        }

        #endregion Methods 
    }
}
