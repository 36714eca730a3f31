/*
 * Base type for all mailbox traffic: Operation separates user messages from the Stop and Timeout
 * markers that mailbox waits return, and ReplyTo holds the reply address a Call sets.
 */
namespace Garrato.CsUtils.Actor
{
    using System;
    public class Message : IDisposable
    {
        public enum MessageOperation { Stop, UserMessage, Timeout };

        public Address? ReplyTo { get; set; } = null;
        public MessageOperation Operation { get; set; } = MessageOperation.UserMessage;

        private bool _disposedValue;

        public Message() { }
        public Message(MessageOperation operation)
        {
            Operation = operation;
        }
        /// <summary>
        /// Copies only Operation and ReplyTo, so Clone on a subclass that does not override it
        /// returns a plain Message without the subclass fields.
        /// </summary>
        public Message(Message rhs)
        {
            Operation = rhs.Operation;
            ReplyTo = rhs.ReplyTo;
        }
        public bool IsStop()
        {
            return Operation == MessageOperation.Stop;
        }
        public bool IsTimeout()
        {
            return Operation == MessageOperation.Timeout;
        }
        public bool IsUserMessage()
        {
            return Operation == MessageOperation.UserMessage;
        }
        public virtual Message Clone()
        {
            return new Message(this);
        }
        public static Message StopMessage(string from = "")
        {
            var msg = new Message();
            msg.Operation = MessageOperation.Stop;
            return msg;
        }

        /// <summary>
        /// Only sets the disposed flag.
        /// </summary>
        protected virtual void Dispose (bool disposing)
        {
            if (_disposedValue == false)
            {
                _disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
