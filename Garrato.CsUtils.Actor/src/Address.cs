namespace Garrato.CsUtils.Actor
{

    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Threading.Channels;

    /// <summary>
    /// Mailbox of one actor: a channel with any number of readers and writers, bounded when the
    /// size is above zero.
    /// </summary>
    public sealed class Address : IAsyncDisposable, IDisposable
    {
        #region Fields (3) 

        private Channel<Message> _inBox = default!;
        private bool _disposedValue = false;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private int maxSize_ = -1;

        #endregion Fields 

        #region Constructors (1) 

        public Address(int maxSize = 20)
        {
            // Sizes of zero or less give an unbounded mailbox, where Send never fails for lack of
            // room.
            if (maxSize > 0)
                _inBox = Channel.CreateBounded<Message>(new BoundedChannelOptions(maxSize)
                {
                    FullMode = BoundedChannelFullMode.Wait,
                    Capacity = maxSize,
                    AllowSynchronousContinuations = false,    // Continuation where excuted? 
                    SingleReader = false,  // Multi reader is OK. if no writer is listenning will default be blocking. who fix message sequens?
                    SingleWriter = false   // Multiple wirter is OK. but no reader is listenning will cause block.
                });
            else
                _inBox = Channel.CreateUnbounded<Message>(new UnboundedChannelOptions
                {
                    AllowSynchronousContinuations = false,
                    SingleReader = false,
                    SingleWriter = false
                });

            maxSize_ = maxSize;
        }

        #endregion Constructors 

        #region Destructors (2) 

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only explicit disposal completes the writer and cancels; repeated calls do nothing
            // more.
            if (!_disposedValue & disposing == true)
            {
                // TryComplete: a poisoned mailbox is already complete.
                _inBox.Writer.TryComplete();
                _cts.Cancel();
            }
            GC.SuppressFinalize(this);
            _disposedValue = true;
        }

        public ValueTask DisposeAsync()
        {
            if (!_disposedValue)
            {
                _inBox.Writer.TryComplete();
                _cts.Cancel();
                _disposedValue = true;
            }
            GC.SuppressFinalize(this);
            return new ValueTask();
        }

        /// <summary>
        /// Completing the writer lets waiting readers drain what is queued and then end, without
        /// cancelling anything.
        /// </summary>
        public void Poison()
        {
            _inBox.Writer.Complete();
        }

        #endregion Destructors 

        #region Methods (10) 

        // Public Methods (8) 


        public bool Send(Message message)
        {
            // Non-blocking: returns false when a bounded mailbox is full or the mailbox is
            // completed.
            return _inBox.Writer.TryWrite(message);
        }
        public async Task<bool> SendAsync(Message message)
        {
            if (_inBox.Writer.TryWrite (message))
                return true;
            await _inBox.Writer.WriteAsync(message);
            return true;
        }

        public async Task<bool> SendAsync(Message message, CancellationToken ct)
        {
            try
            {
                if (_inBox.Writer.TryWrite(message))
                    return true;
                await _inBox.Writer.WriteAsync(message, ct);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public async Task<bool> SendAsync(Message message, int timeoutMillSec)
        {
            using var ctsTimeout = new CancellationTokenSource();
            
            ctsTimeout.CancelAfter (timeoutMillSec);

            var ret = await SendAsync (message, ctsTimeout.Token);

            return ret;
        }
        public async Task<bool> SendAsync(Message message, int timeoutMillSec, CancellationToken ct)
        {
            using var ctsTimeout = new CancellationTokenSource();
            
            ctsTimeout.CancelAfter (timeoutMillSec);
            
            using var ctsLinked = CancellationTokenSource.CreateLinkedTokenSource(ct, ctsTimeout.Token);
            
            var ret = await SendAsync (message, ctsLinked.Token);

            return ret;
        }
        // If we have a timeout, then use this method. Calling it _inBox.Reader.WaitToReadAsync(cancellationTokenSource.Token) && _inBox.Reader.TryRead(out Message message)
        // is dangerous. If timeout occurs the message can be written. nr 2 this method will also throw meaning, we have to have two try catch methods.
        // We try to act normal. Return with message = stop if we stop. Return with message stop if timeout occured.

        public Task<Message> WaitAsync(int milliSec, CancellationToken ct = default)
        {
            try
            {
                if (_inBox.Reader.TryRead(out Message message))
                    return Task.FromResult(message);
                // A positive limit gives a timed wait; zero or negative waits without limit.
                if (milliSec > 0)
                    return WaitToReadAsync(milliSec, ct);
                return WaitToReadAsync(ct);
            }
            // Do not use ChannelClosedException here since it is handled elswhere.
            catch (System.InvalidOperationException ex)
            {
                // Means Complete() is called on the channel
                return Task.FromResult(new Message(Message.MessageOperation.Stop));
            }
            catch (System.TimeoutException ex)
            {
                return Task.FromResult(new Message (Message.MessageOperation.Timeout));
            }
            catch(System.OperationCanceledException ex)
            {
                return Task.FromResult(new Message(Message.MessageOperation.Stop));
            }
            catch (System.Exception ex)
            {
                return Task.FromResult(new Message(Message.MessageOperation.Stop));
            }
        }

        public async Task<RESPONSE_TYPE> Call<REQUEST_TYPE, RESPONSE_TYPE>(REQUEST_TYPE request, int timeout = -1, CancellationToken ct = default)
        where REQUEST_TYPE : Message
        where RESPONSE_TYPE : Message
        {
            // A one-slot mailbox made only for this reply.
            var replyAddress = new Address(1);
            request.ReplyTo = replyAddress;
            var ok = await SendAsync(request, timeout, ct);
            if (ok == false)
                return null;
            // The reply wait has the same time limit; ct can end it early.
            var reply = await replyAddress.WaitAsync(timeout, ct);
            if (reply is RESPONSE_TYPE reponse)
                return reponse;
            // A reply of some other type, such as stop or timeout, gives null.
            return null;
        }
        public async Task Call<REQUEST_TYPE>(REQUEST_TYPE request, int timeout = -1, CancellationToken ct = default)
        where REQUEST_TYPE : Message
        {
            // Fire-and-forget: the receiver sees no reply address and the send result is ignored.
            request.ReplyTo = null;
            await SendAsync(request, timeout, ct);
        }

        // Private Methods (2) 

        private async Task<Message> WaitToReadAsync(CancellationToken ct)
        {
            try
            {
                return await _inBox.Reader.ReadAsync(ct);
            }
            catch (System.OperationCanceledException)
            {
                return new Message(Message.MessageOperation.Stop);
            }
            catch (ChannelClosedException)
            {
                // A poisoned or disposed mailbox that is empty.
                return new Message(Message.MessageOperation.Stop);
            }
        }

        private async Task<Message> WaitToReadAsync(int milliSec, CancellationToken ct)
        {
            var end = Environment.TickCount64 + milliSec;
            var delayTask = Task.Delay(milliSec);
            var readTask = _inBox.Reader.WaitToReadAsync(ct).AsTask();

            // Waiting for readiness rather than reading means a timed-out wait consumes no
            // message.
            await Task.WhenAny(delayTask, readTask);
            if (readTask.IsCompletedSuccessfully == false)
            {
                if (ct.IsCancellationRequested == true)
                    return new Message(Message.MessageOperation.Stop);
                return new Message(Message.MessageOperation.Timeout);
            }
            // False: the mailbox is completed and empty.
            if (readTask.Result == false)
                return new Message(Message.MessageOperation.Stop);

            // Another reader may take the message first; then this waits again for what is left
            // of the time.
            if (_inBox.Reader.TryRead(out Message message))
                return message;
            var left = end - Environment.TickCount64;
            if (left <= 0)
                return new Message(Message.MessageOperation.Timeout);
            return await WaitToReadAsync((int)left, ct);
        }

        #endregion Methods 
    }
}
