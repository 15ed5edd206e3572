using System;
using System.Collections.Generic;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Defines whether a message should be sent before or after other messages with the same tag *
    /// </summary>
    public enum BlockTagsType
    {
        /// <summary>
        /// Send this message immediately before any message with the same tag.
        /// </summary>
        FRONT,
        /// <summary>
        /// Add the message to the front of the message queue which is not yet being processed.
        /// </summary>
        QUEUE_FRONT,
        /// <summary>
        /// Send this message after all messages with the same tag.
        /// </summary>
        BACK,
        /// <summary>
        /// Add the message to the back of the message queue which is not yet being processed.
        /// </summary>
        QUEUE_BACK,
        /// <summary>
        /// No tags are applied.  
        /// </summary>
        NONE,
        /// <summary>
        /// Send this message as a whole tag set (meaning that all the normal tag sets are suspended while this one is processed).
        /// </summary>
        SINGLE
    };

    /// <summary>
    /// An item representing a message to send to the device.  
    /// The message may be an object that can be string'ed or a byte array
    /// </summary>
    public class MessageItem : ICloneable
    {
        /// <summary>
        /// Create an empty message
        /// </summary>
        public MessageItem()
        {
        }

        /// <summary>
        /// Create a message item given all the parameters
        /// </summary>
        /// <param name="message"></param>
        /// <param name="tag"></param>
        /// <param name="position"></param>
        /// <param name="timeout"></param>
        /// <param name="responseHandler"></param>
        /// <param name="retries"></param>
        /// <param name="priority"></param>
        public MessageItem(object message, string tag,
                    BlockTagsType position, int timeout,
                    object responseHandler,
                    int retries,
                    int priority)
        {
            // Every other constructor chains to this one. Omitted values default to a null tag,
            // NONE, timeout -1, retries -1, a null handler and priority 0.
            Message = message;
            Tag = tag;
            TagBlock = position;
            ResponseHandler = responseHandler;
            Retries = retries;
            Priority = priority;
            Timeout = timeout;
        }

        /// <summary>
        /// Create a message item by cloning an existing one.
        /// </summary>
        /// <param name="messageItem"></param>
        public MessageItem(MessageItem messageItem)
            : this(messageItem.Message, messageItem.Tag, messageItem.TagBlock, messageItem.Timeout, messageItem.ResponseHandler, messageItem.Retries, messageItem.Priority)
        {
            // InhibitTimer is not a constructor parameter, so it is copied on its own. The queue
            // timestamp is not copied, so a copy reports an age of 0 until markAsQueued is called
            // on it.
            InhibitTimer = messageItem.InhibitTimer;
        }

        /// <summary>
        /// Create a message item given the message
        /// </summary>
        /// <param name="message"></param>
        public MessageItem(object message)
            : this(message, null, BlockTagsType.NONE, -1, null, -1, 0)
        {
        }

        /// <summary>
        /// Create a message item given the message and the timeout
        /// </summary>
        /// <param name="message"></param>
        public MessageItem(object message, int timeout)
            : this(message, null, BlockTagsType.NONE, timeout, null, -1, 0)
        {
        }

        /// <summary>
        /// Create a message item given the message, the timeout and the number of retries allowed.
        /// </summary>
        /// <param name="message"></param>
        public MessageItem(object message, int timeout, int retries)
            : this(message, null, BlockTagsType.NONE, timeout, null, retries, 0)
        {
        }

        /// <summary>
        /// Create a message item given the message and the tag
        /// </summary>
        /// <param name="message"></param>
        public MessageItem(object message, string tag)
            : this(message, tag, BlockTagsType.NONE, -1, null, -1, 0)
        {
        }

        /// <summary>
        /// Create a message item given the message, tag and the timeout
        /// </summary>
        /// <param name="message"></param>
        /// <param name="tag"></param>
        /// <param name="timeout"></param>
        public MessageItem(object message, string tag, int timeout)
            : this(message, tag, BlockTagsType.NONE, timeout, null, -1, 0)
        {
        }

        /// <summary>
        /// Create a message item given the message, tag, timeout and the retries allowed.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="tag"></param>
        /// <param name="timeout"></param>
        /// <param name="retries"></param>
        public MessageItem(object message, string tag, int timeout, int retries)
            : this(message, tag, BlockTagsType.NONE, timeout, null, retries, 0)
        {
        }

        /// <summary>
        /// Create a message item given the message, the tag, the position within the tag and the timeout
        /// </summary>
        /// <param name="message"></param>
        /// <param name="tag"></param>
        /// <param name="position"></param>
        /// <param name="timeout"></param>
        public MessageItem(object message, string tag,
                    BlockTagsType position, int timeout)
            : this(message, tag, position, timeout, null, -1, 0)
        {
        }

        /// <summary>
        /// Create a message item given the message, the tag, the position within the tag, the timeout and the number of retries allowed
        /// </summary>
        /// <param name="message"></param>
        /// <param name="tag"></param>
        /// <param name="position"></param>
        /// <param name="timeout"></param>
        public MessageItem(object message, string tag,
                    BlockTagsType position, int timeout,
                    int retries)
            : this(message, tag, position, timeout, null, retries, 0)
        {
        }

        /// <summary>
        /// Create a message item given the message, the tag, the position within the tag, the timeout, the retries and the priority
        /// </summary>
        /// <param name="message"></param>
        /// <param name="tag"></param>
        /// <param name="position"></param>
        /// <param name="timeout"></param>
        public MessageItem(object message, string tag,
                    BlockTagsType position, int timeout,
                    int retries, int priority)
            : this(message, tag, position, timeout, null, retries, priority)
        {
        }

        /// <summary>
        /// Create a message item given the message, the tag, the position within the tag, the timeout and the response handler
        /// </summary>
        /// <param name="message"></param>
        /// <param name="tag"></param>
        /// <param name="position"></param>
        /// <param name="timeout"></param>
        public MessageItem(object message, string tag,
                    BlockTagsType position, int timeout,
                    object responseHandler)
            : this(message, tag, position, timeout, responseHandler, -1, 0)
        {
        }

        /// <summary>
        /// Create a message item given the message and the response handler
        /// </summary>
        /// <param name="message"></param>
        /// <param name="responseHandler"></param>
        public MessageItem(object message, object responseHandler)
            : this(message, null, BlockTagsType.NONE, -1, responseHandler, -1, 0)
        {
        }

        /// <summary>
        /// The data to send to the device.  This may be any object that can be converted into a string (that is has a decent ToString method)
        /// or a byte array.
        /// </summary>
        public object Message { get; set; }

        /// <summary>
        /// A tag to identify this message.  This is used to group messages together for retries, queuing and sequence.
        /// See TagBlock for how the messages are affected. 
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// The number of retries to allow when sending this message
        /// </summary>
        public int Retries = -1;

        /// <summary>
        /// The time in ms to allow the device to respond before we abort
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Whether and how to block this message with respect to others with the same tag
        /// </summary>
        public BlockTagsType TagBlock { get; set; }

        /// <summary>
        /// The object to handle the responses.  Either a delegate or a dictionary mapping expected responses as regex (using ;;;; as separator
        /// to a handler to be called with the response that matches.
        /// </summary>
        public object ResponseHandler { get; set; }

        /// <summary>
        /// The assumption is that the ResponseHandler is a dictionary of "expected response" -> handler for the response is made.
        /// This property helps process those dictionaries correctly.
        /// </summary>
        public Dictionary<string, Action<string>> ResponseExpectedWithFunction
        {
            // The result is null when ResponseHandler is a delegate, any other type, or unset, so
            // callers must check for null before indexing.
            get { return ResponseHandler as Dictionary<string, Action<string>>; }
            // Assigning here replaces ResponseHandler, discarding any delegate handler stored
            // there.
            set { ResponseHandler = value; }
        }

        /// <summary>
        /// Priority - currently unused.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// If we should disable the timer that checks for responses to this message.
        /// This is specifically used for just putting strings out the serial port as there is no response.
        /// </summary>
        public bool InhibitTimer;

        /// <summary>
        /// Create a copy of this message item.
        /// </summary>
        /// <returns>a new MessageItem with the same settings</returns>
        public virtual object Clone()
        {
            // Message and ResponseHandler are reference copies, so the clone shares those objects
            // with the source rather than duplicating them.
            return new MessageItem(this);
        }

        /// <summary>
        /// -1 means never queued. DateTime ticks are never negative, so this value cannot collide
        /// with a real timestamp.
        /// </summary>
        private long _queueTimestamp = -1;
        /// <summary>
        /// Mark this message item as being queued - i.e. something wants to process it instead of sending it immediately.
        /// Used for "Tag" processing, specifically queueing up items waiting for all the responses to an earlier set to be recieved
        /// before sending out a set of polls.
        /// </summary>
        public void markAsQueued()
        {
            // Calling this again restarts the age from now. The age is measured on the local clock
            // from DateTime.Now.
            _queueTimestamp = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Return number of seconds this message has been in the queue as a result of markAsQueued()
        /// </summary>
        /// <returns>number of seconds this message has been queued, up to whenever is called, 0 if never queued</returns>
        public long getQueueAge()
        {
            // A message that was never queued reports an age of 0.
            if (_queueTimestamp < 0) return 0;
            // Integer division truncates to whole seconds. At 10,000,000 ticks per second,
            // 29,999,999 ticks gives 2, not 3.
            return (DateTime.Now.Ticks - _queueTimestamp) / TimeSpan.TicksPerSecond;
        }

    }
}
