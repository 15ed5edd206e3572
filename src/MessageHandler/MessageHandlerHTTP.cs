using System;
using Crestron.SimplSharp;
using Janus.Comms;
using Janus.Debug;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Sends each queued MessageItem as an HTTPReq through HttpCommsInterface and routes every
    /// reply to a virtual hook chosen by its status class.
    /// </summary>
    public class MessageHandlerHTTP : MessageHandlerBase
    {
        private HttpCommsInterface _comms;

        public MessageHandlerHTTP()
        {
        }
        
        public virtual void Initialize(HttpCommsInterface comms)
        {
            DBG.d("Initialized message handler");
            // Base initialization runs before the comms events are hooked. Each call adds the
            // handlers again, so calling this twice delivers every event twice.
            Initialize();
            _comms = comms;

            _comms.onConnectionStatusChanged += OnConnectionStatusChanged;
            _comms.onReceivedFromServer += OnReceivedFromServer;
            _comms.onReceivedHttpError += OnReceivedHttpError;
        }

        /// <summary>
        /// Called when the device replies with a redirect response.
        /// </summary>
        /// <param name="lastSent"></param>
        /// <param name="response"></param>
        protected virtual void OnHttpRedirect(MessageItem lastSent, HTTPResp response)
        {
            DBG.d("OnHttpRedirect: " + response.StatusCode);
        }

        /// <summary>
        /// Called when the device replies with a client error response.
        /// </summary>
        /// <param name="lastSent"></param>
        /// <param name="response"></param>
        protected virtual void OnHttpClientError(MessageItem lastSent, HTTPResp response)
        {
            DBG.e("OnHttpClientError: " + response.StatusCode);
        }

        /// <summary>
        /// Called when the device replies with an ok response.
        /// </summary>
        /// <param name="lastSent"></param>
        /// <param name="response"></param>
        protected virtual void OnHttpOk(MessageItem lastSent, HTTPResp response)
        {
            DBG.d("OnHttpOk");
        }

        /// <summary>
        /// Called when the device replies with a server error response.
        /// </summary>
        /// <param name="lastSent"></param>
        /// <param name="response"></param>
        protected virtual void OnHttpServerError(MessageItem lastSent, HTTPResp response)
        {
            DBG.e("OnHttpServerError: " + response.StatusCode);
        }
        protected virtual void OnGeneralError(MessageItem lastSent, HTTPReq request, int statusCode, string content)
        {
            DBG.e("OnGeneralError for " + request.Url + ": " + statusCode + ", " + content);
        }

        protected override void SendToNetwork(MessageItem msg)
        {
            // With InhibitTimer set, no queue timer is started, so this message gets no timeout or
            // retry handling.
            if(!msg.InhibitTimer)
            {
                base.StartQueueTimer(msg.Timeout, msg.Retries);
            }
            // Message must be an HTTPReq or this cast throws InvalidCastException.
            _comms.SendRequest((HTTPReq)msg.Message, msg.Timeout);
        }

        protected override void _connect()
        {
            _comms.Connect();
        }
        protected override void _disconnect()
        {
            _comms.Disconnect();
        }

        protected void OnReceivedFromServer(HTTPResp response)
        {
            // This is read before NetworkResponseReceived runs, so the hooks get the item as it
            // stood when the reply arrived.
            MessageItem msg = _currentMessage;
            int statusCode = response.StatusCode;
            
            base.NetworkResponseReceived();

            // category of response
            switch((int)Math.Floor((double)statusCode / 100))
            {
                // Informational 1xx replies are treated the same as 2xx success.
                case 1:
                case 2:
                    OnHttpOk(msg, response);
                break;

                case 3:
                    OnHttpRedirect(msg, response);
                break;
                
                case 4:
                    OnHttpClientError(msg, response);
                break;

                case 5:
                    OnHttpServerError(msg, response);
                break;

                default:
                    DBG.d("Unexpected HTTP response code: " + statusCode);
                    OnGeneralError(msg, response.Request, statusCode, response.StatusMessage);
                break;
            }


            // The queue moves on here only when DelayNextMessage returns false.
            if(!DelayNextMessage())
            {
                base.SendNextMessage();
            }
        }

        /// <summary>
        /// Transport errors go to OnGeneralError with the current message, and the queue is not
        /// advanced here.
        /// </summary>
        protected void OnReceivedHttpError(HTTPReq request, int statusCode, string content)
        {
            OnGeneralError(_currentMessage, request, statusCode, content);
        }
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(MessageHandlerHTTP).FullName);
    }
}
