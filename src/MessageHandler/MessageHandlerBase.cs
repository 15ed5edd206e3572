using System;
using System.Collections.Generic;
using System.Text;
using Janus.Timer;
using Janus.Utils;

namespace Janus.MessageHandler
{
    /// <summary>
    /// The base of every message handler: a queue of MessageItems sent one at a time, each waiting for its response
    /// (with timeouts and retries), and the connection state of the comms underneath.
    /// </summary>
    public abstract class MessageHandlerBase : IDisposable
    {
        /// <summary>
        /// Raised when the connection state changes: 0 when disconnected, STATE_CONNECTED on connect (initial poll)
        /// and STATE_CONNECT_CONFIRMED once the connection is confirmed.
        /// </summary>
        public delegate void ConnectStateChangedEventHandler(int newState, int oldState);

        /// <summary>
        /// Raised when the connection state changes.
        /// </summary>
        public event ConnectStateChangedEventHandler onConnectStateChanged;

        private const int STATE_DISCONNECTED = 0;
        private const int STATE_CONNECTED = 32767;
        private const int STATE_CONNECT_CONFIRMED = 32768;

        /// <summary>
        /// The time in ms to wait for a response when a message does not give its own
        /// </summary>
        private const int DEFAULT_TIMEOUT = 5000;

        /// <summary>
        /// The number of times a message is sent again when it does not give its own
        /// </summary>
        private const int DEFAULT_RETRIES = 2;

        /// <summary>
        /// The single byte per character encoding
        /// </summary>
        protected static Encoding BYTE_ENCODING = Janus.Comms.Comms.BYTE_ENCODING;

        /// <summary>
        /// The encoding of the messages sent and received
        /// </summary>
        protected Encoding ENCODING = BYTE_ENCODING;

        /// <summary>
        /// The period in ms of a keep-alive ping; 0 sends none
        /// </summary>
        protected int PING_TIME_PERIOD = 0;

        /// <summary>
        /// The time in ms between attempts to connect while the comms are open and not connected
        /// </summary>
        protected long DEFERRED_CONNECT_TIME = 5000;

        /// <summary>
        /// The message sent and waiting for its response
        /// </summary>
        protected MessageItem _currentMessage;

        /// <summary>
        /// The messages sent and not yet answered, put back in the queue if the connection drops
        /// </summary>
        protected List<MessageItem> _lstRetry = new List<MessageItem>();

        /// <summary>
        /// The messages waiting to be sent
        /// </summary>
        protected List<MessageItem> _lstMessages = new List<MessageItem>();

        /// <summary>
        /// Guards the queue
        /// </summary>
        protected Sync _messagesLock = new Sync();

        private int _state = STATE_DISCONNECTED;
        private bool _connected;
        private bool _open;
        private bool _confirmConnection;
        private bool _disposed;
        private int _retriesLeft;
        private MessageItem _retriesFor;
        private AsyncTimer _queueTimer;
        private AsyncTimer _connectTimer;

        /// <summary>
        /// Dispose of this handler and its timers
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stop the timers
        /// </summary>
        /// <param name="disposing">true if we are actually requested to dispose</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _open = false;
                StopTimer(ref _queueTimer);
                StopTimer(ref _connectTimer);
                _disposed = true;
            }
        }

        private static void StopTimer(ref AsyncTimer timer)
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Callback = null;
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Empty the queue and forget the connection
        /// </summary>
        protected void Initialize()
        {
            try
            {
                _messagesLock.Lock();
                _lstMessages.Clear();
                _lstRetry.Clear();
                _currentMessage = null;
                _connected = false;
            }
            finally
            {
                _messagesLock.Unlock();
            }
        }

        /// <summary>
        /// When true, the connection is confirmed by the first response rather than by the connect itself
        /// </summary>
        public void SetConfirmConnectionStatus(bool confirm)
        {
            _confirmConnection = confirm;
        }

        /// <summary>
        /// Connect, and keep trying every DEFERRED_CONNECT_TIME ms while not connected
        /// </summary>
        public void OpenComms()
        {
            _open = true;
            if (_connectTimer == null)
            {
                _connectTimer = new AsyncTimer("DeferredConnect");
                _connectTimer.Callback = DeferredConnect;
                _connectTimer.CreateTimerWithRepeat((int)DEFERRED_CONNECT_TIME, (int)DEFERRED_CONNECT_TIME);
            }
            _connect();
        }

        private void DeferredConnect(AsyncTimer firedBy)
        {
            if (_open && !_connected)
                _connect();
        }

        /// <summary>
        /// Stop the timers and disconnect; nothing tries to connect again
        /// </summary>
        public void CloseComms()
        {
            _open = false;
            StopTimer(ref _connectTimer);
            StopTimer(ref _queueTimer);
            _disconnect();
        }

        /// <summary>
        /// Send the message on the network
        /// </summary>
        protected abstract void SendToNetwork(MessageItem msg);

        /// <summary>
        /// Ask the comms to connect
        /// </summary>
        protected abstract void _connect();

        /// <summary>
        /// Ask the comms to disconnect
        /// </summary>
        protected abstract void _disconnect();

        /// <summary>
        /// Called with the message to send now; by default it is sent as it is.
        /// </summary>
        protected virtual void OnSendMessageNow(MessageItem msg)
        {
            SendToNetwork(msg);
        }

        /// <summary>
        /// Called when the queue runs empty after a response; a handler that polls sends its poll from here.
        /// </summary>
        protected virtual void SendNextPoll()
        {
        }

        /// <summary>
        /// Return true to hold the queue after a response
        /// </summary>
        protected virtual bool DelayNextMessage()
        {
            return false;
        }

        private void SetState(int newState)
        {
            int oldState = _state;
            if (oldState != newState)
            {
                _state = newState;
                if (onConnectStateChanged != null)
                    onConnectStateChanged(newState, oldState);
            }
        }

        /// <summary>
        /// The comms have connected or disconnected
        /// </summary>
        /// <param name="connected">true if connected</param>
        protected virtual void OnConnectionStatusChanged(bool connected)
        {
            if (connected)
            {
                if (_connected)
                    return;
                _connected = true;
                SetState(STATE_CONNECTED);
                if (!_confirmConnection)
                    SetState(STATE_CONNECT_CONFIRMED);
                if (_currentMessage == null)
                    SendNextMessage();
            }
            else
            {
                _connected = false;
                StopTimer(ref _queueTimer);
                SetState(STATE_DISCONNECTED);
            }
        }

        /// <summary>
        /// Queue a message as its TagBlock says, and send it if nothing is waiting for a response
        /// </summary>
        protected void AddMessage(MessageItem msg)
        {
            bool sendNow;
            try
            {
                _messagesLock.Lock();
                msg.markAsQueued();
                int index = _lstMessages.Count;
                switch (msg.TagBlock)
                {
                    case BlockTagsType.QUEUE_FRONT:
                        index = 0;
                        break;
                    case BlockTagsType.FRONT:
                        int first = _lstMessages.FindIndex(m => m.Tag == msg.Tag);
                        if (first >= 0)
                            index = first;
                        break;
                    case BlockTagsType.BACK:
                        int last = _lstMessages.FindLastIndex(m => m.Tag == msg.Tag);
                        if (last >= 0)
                            index = last + 1;
                        break;
                    case BlockTagsType.SINGLE:
                        int same = _lstMessages.FindIndex(m => m.Tag == msg.Tag);
                        if (same >= 0)
                        {
                            _lstMessages.RemoveAll(m => m.Tag == msg.Tag);
                            index = same;
                        }
                        break;
                }
                _lstMessages.Insert(index, msg);
                sendNow = _connected && _currentMessage == null;
            }
            finally
            {
                _messagesLock.Unlock();
            }
            if (sendNow)
                SendNextMessage();
        }

        /// <summary>
        /// Send the next queued message, or call SendNextPoll when there is none
        /// </summary>
        protected void SendNextMessage()
        {
            MessageItem next = null;
            try
            {
                _messagesLock.Lock();
                StopTimer(ref _queueTimer);
                _lstRetry.Clear();
                _currentMessage = null;
                _retriesFor = null; // the next send starts a fresh count, even for a message put back after a disconnect
                if (_connected && _lstMessages.Count > 0)
                {
                    next = _lstMessages[0];
                    _lstMessages.RemoveAt(0);
                    _currentMessage = next;
                    _lstRetry.Add(next);
                }
            }
            finally
            {
                _messagesLock.Unlock();
            }
            if (next == null)
            {
                SendNextPoll();
                return;
            }
            OnSendMessageNow(next);
            if (next.InhibitTimer && _currentMessage == next)
                SendNextMessage(); // no response is expected
        }

        /// <summary>
        /// A response has arrived: stop waiting for it, and confirm the connection if that was asked for
        /// </summary>
        protected void NetworkResponseReceived()
        {
            StopTimer(ref _queueTimer);
            if (_connected)
                SetState(STATE_CONNECT_CONFIRMED);
        }

        /// <summary>
        /// Wait timeout ms for the response to the current message; then send it again, up to retries times,
        /// then drop it and move on. -1 uses the default.
        /// </summary>
        protected void StartQueueTimer(int timeout, int retries)
        {
            try
            {
                _messagesLock.Lock();
                if (_retriesFor != _currentMessage)
                {
                    _retriesFor = _currentMessage;
                    _retriesLeft = retries < 0 ? DEFAULT_RETRIES : retries;
                }
                StopTimer(ref _queueTimer);
                _queueTimer = new AsyncTimer("QueueTimer");
                _queueTimer.Callback = QueueTimeOut;
                _queueTimer.CreateTimer(timeout < 0 ? DEFAULT_TIMEOUT : timeout);
            }
            finally
            {
                _messagesLock.Unlock();
            }
        }

        private void QueueTimeOut(AsyncTimer firedBy)
        {
            MessageItem msg;
            try
            {
                _messagesLock.Lock();
                if (firedBy != _queueTimer)
                    return; // stopped since
                msg = _currentMessage;
                if (msg == null || !_connected)
                    return;
                if (_retriesLeft <= 0)
                    msg = null;
                else
                    _retriesLeft--;
            }
            finally
            {
                _messagesLock.Unlock();
            }
            if (msg != null)
                OnSendMessageNow(msg);
            else
                SendNextMessage(); // no response: drop it
        }
    }
}
