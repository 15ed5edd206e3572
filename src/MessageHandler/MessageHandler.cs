using System;
using System.Linq;
using System.Text;
using Janus.Debug;
using Crestron.SimplSharp;
using Janus.Comms;
using Janus.Timer;

namespace Janus.MessageHandler
{
    /// <summary>
    /// An implementation of MessageHandlerBase supporting MessageItems
    /// </summary>
    public class MessageHandler : MessageHandlerBase
    {
        /// <summary>
        /// An instance of Debug for this class, initialized with a tag with the full name of the class
        /// </summary>
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(MessageHandler).FullName);

        /// <summary>
        /// The number of milli-seconds to wait before sending each character if character spacing is used
        /// </summary>
        protected int ECHO_CHAR_CONNECTION_TIMEOUT;

        /// <summary>
        /// The number of retries before failing
        /// </summary>
        protected int SPACING_CHAR_CONNECTION_RETRY = 1;

        private string _inputBuffer;

        private bool _hasSerialEcho;

        private bool _characterSpacing;

        private string _spacedData;

        private AsyncTimer _echoTimer;

        private int _spacedTimeout;

        private int _spacedRetry;

        private char _spacedChar;

        private CommsInterface _comms;

        /// <summary>
        /// MessageHandler constructor.
        /// </summary>
        public MessageHandler()
            : base()
        {
        }

        /// <summary>
        /// Initialize with the supplied CommsInterface object
        /// </summary>
        /// <param name="comms">CommsInterface object</param>
        public virtual void Initialize(CommsInterface comms)
        {
            DBG.d("Initialized message handler");
            Initialize(); // initialize base-class
            // Re-initialising releases the previous transport. Its listeners are removed first so
            // its disconnect does not reach this handler, then it is disconnected and disposed.
            if (_comms != null)
            {
                _comms.onConnectionStatusChanged -= OnConnectionStatusChanged;
                _comms.onReceivedFromNetwork -= OnReceivedFromNetwork;
                _comms.Disconnect();
                _comms.Dispose();
            }
            _comms = comms;
            _comms.onConnectionStatusChanged += OnConnectionStatusChanged;
            _comms.onReceivedFromNetwork += OnReceivedFromNetwork;
        }

        /// <summary>
        /// Initialize with the supplied CommsInterface object  
        /// This method can be used for deviceds with serial echo and/or character by character messages
        /// </summary>
        /// <param name="comms">CommsInterface object</param>
        /// <param name="serialecho">true if the device has serial echo</param>
        /// <param name="characterSpacing">true if we need to send every character of the message independantly</param>
        public void Initialize(CommsInterface comms, bool serialecho, bool characterSpacing)
        {
            // Spaced characters advance on received data only when serialecho is also true.
            Initialize(comms);
            _hasSerialEcho = serialecho;
            _characterSpacing = characterSpacing;
        }

        /// <summary>
        /// Dispose of this MessageHandler and the comms it uses, removing listeners
        /// </summary>
        /// <param name="disposing">true if we are actually requested to dispose</param>
        protected override void Dispose(bool disposing)
        {
            DBG.d(this.ToString()+"#"+this.GetHashCode().ToString("X8")+".Dispose, _comms: "+_comms);
            // Echo resends stop before the transport they write to is disposed.
            StopEchoTimer();
            if (_comms != null)
            {
                _comms.onConnectionStatusChanged -= OnConnectionStatusChanged;
                _comms.onReceivedFromNetwork -= OnReceivedFromNetwork;
                _comms.Disconnect();
                _comms.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called when we get a response from the device
        /// the message handler should override message handler 
        /// and return true if the response is handled
        /// </summary>
        /// <param name="inputBuffer">The inputBuffer to examine</param>
        /// <param name="lastSent">The MessageItem that we last sent</param>
        /// <returns>a new inputBuffer to examine if we handled a special case</returns>
        protected virtual string OnHandleSpecialCaseInput(string inputBuffer, MessageItem lastSent)
        {
            return null;
        }

        /// <summary>
        /// Check if we have enough data in the buffer to determine a complete response.
        /// </summary>
        /// <param name="inputBuffer">the input buffer to examine</param>
        /// <param name="lastSent">The MessageItem that we last sent</param>
        /// <param name="more">whether more responses are potentially on their way.</param>
        /// <param name="async">whether we have an async response</param>
        /// <returns>If not complete an empty string or a new subsequence from which to restart parsing, otherwise null</returns>
        protected virtual string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;
            return "";
        }

        /// <summary>
        /// Called when comms disconnect so that the handler
        /// can process wht it has
        /// </summary>
        /// <param name="inputBuffer">The buffer to examine</param>
        /// <param name="lastSent">The message that was last sent</param>
        /// <param name="retryLastSent">true if the last sent message should be retried</param>
        /// <returns></returns>
        protected virtual string OnHandleInputOnClose(string inputBuffer, MessageItem lastSent, out bool retryLastSent)
        {
            retryLastSent = false;
            return null; // use normal processing
        }

        /// <summary>
        /// Send the supplied message this sets up a receipt timer and then calls base.send(msg).
        /// </summary>
        /// <param name="msg">the message to send</param>
        protected override void SendToNetwork(MessageItem msg)
        {
            // Before Initialize there is no transport, so the message is logged and dropped
            // without starting a timer.
            if (_comms == null)
            {
                DBG.w("Message sent before comms initialised: "+msg+", "+(msg != null ? msg.Message : ""));
                return;
            }
            // With character spacing the queue timer is started in the spacing branch instead,
            // where InhibitTimer is not consulted.
            if (!msg.InhibitTimer && !_characterSpacing)
                StartQueueTimer(msg.Timeout, msg.Retries);
            // Byte arrays are sent as they are; everything else except HTTPMsg goes through
            // ToString and ENCODING.
            if (msg.Message.GetType() == typeof(byte[]))
            {
                byte[] bytes = (byte[])msg.Message;
                DBG.dbin("COMMS > ", bytes, "COMMS");
                _comms.SendData(bytes);
                return;
            }
            if (msg.Message is HTTPMsg) // this is deprecated
            {
                DBG.d("COMMS > Use of MessageHandler for HTTP[S] is deprecated", "COMMS");
                // Here _comms must implement ExtendedCommsInterface.
                ExtendedCommsInterface ExtComms = _comms as ExtendedCommsInterface;
                ExtComms.SendData(msg.Message);
                return;
            }
            if (!_characterSpacing)
            {
                byte[] bs = ENCODING.GetBytes(msg.Message.ToString().ToCharArray());
                DBG.dbin("COMMS > ", bs, "COMMS");
                _comms.SendData(bs);
            }
            else
            {
                // Character spacing, when using spacing we send one character at a time
                string start = msg.Message.ToString();
                StartQueueTimer(msg.Timeout, msg.Retries);
                StartEchoTimer();
                // For example, "AB\r" sends 'A' now and keeps "B\r". Each echo sends the next
                // character, and the echo timer is restarted only while characters remain after
                // it.
                _spacedChar = start[0];
                byte[] sbs = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
                DBG.dbin("COMMS > ", sbs, "COMMS");
                _comms.SendData(sbs);
                _spacedData = start.Substring(1);
                _spacedTimeout = msg.Timeout;
                _spacedRetry = msg.Retries;
            }
        }

        /// <summary>
        /// Ask comms to connect
        /// </summary>
        protected override void _connect()
        {
            // A new connection starts with an empty buffer so stale partial data does not prefix
            // the first response.
            _inputBuffer = "";
            _comms.Connect();
        }

        /// <summary>
        /// Ask comms to disconnect
        /// </summary>
        protected override void _disconnect()
        {
            if (_echoTimer != null)
                _echoTimer.Stop();
            _comms.Disconnect();
        }

        /// <summary>
        /// Event handler for when the communications is disconnected and uses onHandleInputOnClose to allow
        /// any special processing to occur
        /// </summary>
        /// <param name="connected">true if we are being connected</param>
        protected override void OnConnectionStatusChanged(bool connected)
        {
            if (!connected)
            {
                MessageItem msg = _currentMessage;
                bool retry;
                string buf = OnHandleInputOnClose(_inputBuffer, msg, out retry);
                // A handler returning null forces a retry and leaves the buffer as it was.
                // Otherwise the returned buffer and the handler's retry choice are used.
                if (buf == null)
                    retry = true;
                else
                    _inputBuffer = buf;
                if (_currentMessage != null)
                {
                    _currentMessage = null;
                    if (retry)
                    {
                        // Only when a message was in flight are pending retries moved back onto
                        // the send queue under the lock, each marked as queued again. This happens
                        // before the base class reacts to the disconnect.
                        while (_lstRetry.Count > 0)
                        {
                            MessageItem mItem = _lstRetry.First();
                            _lstRetry.RemoveAt(0);
                            try
                            {
                                _messagesLock.Lock();
                                mItem.markAsQueued();
                                _lstMessages.Add(mItem);
                            }
                            finally
                            {
                                _messagesLock.Unlock();
                            }
                        }
                    }
                }
            }
            base.OnConnectionStatusChanged(connected);
        }

        /// <summary>
        /// Event handler for when the communications is supplying data to us.  This also requires
        /// indications of whether the data can be dealt with and required during what previously
        /// we chopped by carriage returns or other sequences.
        /// </summary>
        /// <param name="rxData"></param>
        protected void OnReceivedFromNetwork(byte[] rxData)
        {
            MessageItem msg = _currentMessage;

            DBG.dbin("COMMS < ", rxData, "COMMS");

            _inputBuffer += ENCODING.GetString(rxData, 0, rxData.Length);
            DBG.v("OnReceivedFromNetwork inputBuffer = " + _inputBuffer, "INPUT_BUFFER");

            if (_hasSerialEcho && _characterSpacing)
            {
                // Any incoming data counts as the echo, so the resend timer stops and the next
                // character goes out.
                StopEchoTimer();
                SendNextSpacedChar();
            }

            // look for the special cases
            string buf = OnHandleSpecialCaseInput(_inputBuffer, msg);
            if (buf != null)
            {
                _inputBuffer = buf;
                DBG.v("_onReceivedFromNetwork special case, inputBuffer = " + _inputBuffer, "INPUT_BUFFER");
            }

            // looks for normal responses
            if (_inputBuffer.Length > 0)
            {
                // clear the current message if it doesn't change
                MessageItem lastSent = _currentMessage;
                bool handled = false;
                bool success = true;
                buf = _inputBuffer;
                // OnHandleInput is called repeatedly on the remaining buffer. Null means nothing
                // more to parse, and any other string is the buffer left after one complete
                // response. An empty string ends the loop.
                while (!String.IsNullOrEmpty(buf))
                {
                    bool more = false;
                    bool thisHandled = false;
                    bool async = false;
                    try
                    {
                        buf = OnHandleInput(_inputBuffer, msg, out more, out async);
                        thisHandled = more;
                        if (buf == null)
                        {
                            DBG.d("_onReceivedFromNetwork nothing more to process (handled = " + handled + ", moreComing = " + more + ")");
                        }
                        else
                        {
                            // Only the first synchronous response not flagged with more counts as
                            // the reply to the current message. Async and partial responses do not
                            // release the queue.
                            if (!async && !handled)
                                handled = !thisHandled;
                            _inputBuffer = buf;
                            DBG.d("_onReceivedFromNetwork complete message, handled = " + handled + " more = " + thisHandled + " async = " + async + " input len = " + (_inputBuffer == null ? 0 : _inputBuffer.Length) + " inputBuffer = " + _inputBuffer);
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.e("Exception in OnReceivedFromNetwork: " + e);
                        // A throwing parser drops all buffered input rather than retrying it.
                        _inputBuffer = "";
                        buf = null;
                        success = false;
                    }
                }
                // The queue moves on after a parse exception, or when a reply was handled and
                // _currentMessage did not change during processing. A message sent meanwhile is
                // left waiting for its own reply.
                if (!success || (handled && _currentMessage == lastSent))
                {
                    if (!DelayNextMessage())
                        SendNextMessage();
                }
            }
        }

        /// <summary>
        /// Start the timer for sending the next character
        /// </summary>
        private void StartEchoTimer()
        {
            // A timeout of 0 or less disables echo resends, so the next character then depends
            // only on received data.
            if (ECHO_CHAR_CONNECTION_TIMEOUT > 0)
            {
                StopEchoTimer();
                _echoTimer = new AsyncTimer("EchoTimer");
                _echoTimer.Callback = new TimerCallback(EchoTimeOut);
                _echoTimer.CreateTimer(ECHO_CHAR_CONNECTION_TIMEOUT);
            }
        }

        /// <summary>
        /// process the timer for resending a character
        /// </summary>
        private void EchoTimeOut(AsyncTimer firedBy)
        {
            // The same character is resent and the timer rearms itself until data arrives.
            StartEchoTimer();
            byte[] bs = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
            _comms.SendData(bs);
        }

        /// <summary>
        /// Stop the timer for sending the next character
        /// </summary>
        private void StopEchoTimer()
        {
            if (_echoTimer != null)
                _echoTimer.Stop();
        }

        /// <summary>
        /// Process the rest of the message to send
        /// </summary>
        private void SendNextSpacedChar()
        {
            DBG.d("_sendNextSpacedChar ");
            if ((_spacedData != null) && (_spacedData.Length > 0))
            {
                _spacedChar = _spacedData[0];
                _spacedData = _spacedData.Substring(1);
                if (_spacedData != "")
                    StartEchoTimer();
                byte[] bs = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
                _comms.SendData(bs);
            }
        }

    }
}
