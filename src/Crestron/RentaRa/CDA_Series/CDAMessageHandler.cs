using System;
using Janus.Debug;
using Crestron.SimplSharp;                          // For Basic SIMPL# Classes
using Janus.MessageHandler;
using Janus.Comms;
using Janus.Timer;

using Newtonsoft.Json.Linq;

using Newtonsoft.Json;

namespace Janus.Crestron.RentaRa.CDA_Series
{
    /// <summary>
    /// The MessageHandler for the DalneLia_Series device
    /// </summary>
    class CDAMessageHandler : MessageHandler.MessageHandler
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(CDAMessageHandler).FullName);

        /// <summary>
        /// Parent of this class, which we use for processing responses and statuses.
        /// </summary>
        private DalneLia _parent;

        /// <summary>
        /// Timer for when we want to poll the device
        /// </summary>
        private AsyncTimer _pollTimer;

        /// <summary>
        /// The number of ms between polls for the device status
        /// </summary>
        public int PollTime = 10000;

        /// <summary>
        /// This is used to give a unique id to each packet sent.
        /// </summary>
        private int _uuid = 1;

        /// <summary>
        /// Tidy up the children.
        /// </summary>
        /// <param name="disposing">true actually disposing this instance</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_pollTimer != null)
            {
                _pollTimer.Dispose();
                _pollTimer = null;
            }
        }

        /// <summary>
        /// Constructor, set the parameters for the communications with the device.
        /// </summary>
        /// <param name="parent"></param>
        public CDAMessageHandler(DalneLia parent)
        {
            _parent = parent;
            PING_TIME_PERIOD = 0;               // do not send an ping.
            ENCODING = BYTE_ENCODING;
            DEFERRED_CONNECT_TIME = 30000;      // 30 seconds to boot up
        }

        /// <summary>
        /// Create the message item with the command request
        /// </summary>
        /// <param name="cmd">The command requested</param>
        /// <param name="tag">the unique tag for this command</param>
        /// <param name="responseHandler">the handler to process the response</param>
        private void SendMessage(JObject cmd, string tag, Action<JObject, MessageItem> responseHandler)
        {
            // The uuid is stamped before queueing so that OnHandleInput can compare the reply
            // against this exact request. Numbering starts at 1 and increases by one per message.
            cmd["uuid"] = _uuid.ToString();
            _uuid++;
            var msg = new MessageItem();
            msg.Message = cmd;
            msg.TagBlock = BlockTagsType.SINGLE;
            msg.Tag = tag;
            msg.ResponseHandler = responseHandler;
            AddMessage(msg);
        }

        /// <summary>
        /// Send a command to the device.
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="action"></param>
        /// <param name="payloadType"></param>
        /// <param name="payload"></param>
        /// <param name="tag"></param>
        /// <param name="handler">The handler to call on completion of the command.</param>
        internal void SendToDevice(ushort msgType, ushort action, ushort payloadType, JObject payload, string tag, Action<JObject, MessageItem> handler)
        {
            var request = new JObject();
            request["type"] = msgType;
            request["action"] = action;
            request["payloadType"] = payloadType;
            request["payload"] = payload;

            SendMessage(request, tag, handler);
        }

        /// <summary>
        /// Test if an message can be sent, and if so then send it
        /// </summary>
        /// <param name="msg"></param>
        protected override void OnSendMessageNow(MessageItem msg)
        {
            JObject jo = (JObject)msg.Message;
            // Formatting.None keeps the JSON on a single line, so the trailing CRLF marks the end
            // of each message.
            String data_tx = jo.ToString(Newtonsoft.Json.Formatting.None);
            DBG.d("TX: " + data_tx, "Comms");
            SendToNetwork(new MessageItem(data_tx + "\r\n"));
        }

        /// <summary>
        /// Send the next poll.
        /// 
        /// This simply set up a timer to call pollTimeOut when we need to send the poll.
        /// </summary>
        protected override void SendNextPoll()
        {
            if (_pollTimer != null)
                _pollTimer.Stop();
            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = new TimerCallback(PollTimeOut);
            // With PollTime at zero or below, the timer is created but never scheduled, so no
            // further poll happens.
            if (PollTime > 0)
                _pollTimer.CreateTimer(PollTime);
        }

        /// <summary>
        /// Handle the device status poll
        /// </summary>
        /// <param name="firedBy">The timer that has fired for us.</param>
        private void PollTimeOut(AsyncTimer firedBy)
        {
            DBG.d("_pollTimeOut()");
            // The timer is cleared before PollStatus so that Dispose does not act on a timer that
            // has already fired.
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer = null;
            }
            _parent.PollStatus();
        }

        /// <summary>
        /// Handle responses coming from the device.  
        /// - calls the callback for the response that matches the uuid of the last sent request
        /// </summary>
        /// <param name="inputBuffer"></param>
        /// <param name="lastSent"></param>
        /// <param name="more"></param>
        /// <param name="async"></param>
        /// <returns></returns>
        protected override String OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            // Empty or null input returns null, and a parsed object returns an empty string.
            string rval = null;
            more = false;
            // With no outstanding request the input is treated as asynchronous. It is still parsed
            // and acknowledged, but no response handler runs.
            async = (lastSent == null);
            if (!string.IsNullOrEmpty(inputBuffer))
            {
                // JObject.Parse throws on text that is not a JSON object, and nothing in this
                // method catches it.
                JObject jo = JObject.Parse(inputBuffer);
                if (jo != null)
                {
                    // Any parsed object counts as a device response, including unsolicited ones
                    // and replies whose uuid does not match.
                    NetworkResponseReceived();
                    if (lastSent != null && lastSent.ResponseHandler != null)
                    {
                        JObject lastMsg = (JObject)lastSent.Message;
                        Action<JObject, MessageItem> handler = (Action<JObject, MessageItem>)lastSent.ResponseHandler;

                        DBG.d("onHandleInput: response = " + inputBuffer + " lastSent: " + lastMsg["uuid"]);
                        // A reply without a uuid casts to null and never matches, so it is logged
                        // and its handler is skipped.
                        if ((string)jo["uuid"] == (string)lastMsg["uuid"])
                            handler(jo, lastSent);
                        else
                            DBG.e("Response uuid does not match request");
                    }
                    rval = "";
                }
                else
                {
                    rval = inputBuffer;
                    more = true;
                }
            }
            return rval;
        }
    }
}
