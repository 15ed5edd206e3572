/*
 * Turns an HTTPReq into a request on a Crestron HTTP client, sends it, and wraps the client's
 * reply as an HTTPCrestronResponse. The constructor builds the request and also writes settings
 * onto the shared ICrestronClient: credentials, user agent, keep-alive and accept. So any request
 * built later on the same client replaces those settings, and each request should be built just
 * before its send. If dispatch throws an HTTPCrestronException that still holds a response, send
 * returns that response in the usual way.
 */
using System;
using System.Collections.Generic;

namespace Janus.Comms
{
    /// <summary>
    /// An exception to attach the HTTPCrestronResponse to.
    /// </summary>
    class HTTPCrestronException : Exception
    {

        /// <summary>
        /// The Response property
        /// </summary>
        public ICrestronClientResponse Response { get; private set; }

        /// <summary>
        /// Create a new exception with the given response 
        /// </summary>
        /// <param name="response"></param>
        /// <param name="innerException"></param>
        public HTTPCrestronException(ICrestronClientResponse response, Exception innerException) : base (innerException.Message, innerException) 
        {
            // Keeping the response lets send return a failed exchange's status and body instead of
            // only an error.
            Response = response;
        }
    }

    public abstract class HTTPCommsRequest
    {
        public readonly HTTPReq Request;

        /// <summary>
        /// Send the HTTP request - this blocks whilst doing it.
        /// </summary>
        /// <param name="timeout">The timeout in ms</param>
        /// <returns>the HTTPCommsResponse or null if we couldn't get it</returns>
        public abstract HTTPCommsResponse send(int timeout);

        public HTTPCommsRequest(HTTPReq request)
        {
            this.Request = request;
        }
    }

    class HTTPCrestronRequest : HTTPCommsRequest
    {
        private PrintDebug _debug;
        private ICrestronClient _client;
        private ICrestronClientRequest _request;


        /// <summary>
        /// Create an HTTP Message with all the supplied parameters
        /// </summary>
        public HTTPCrestronRequest(PrintDebug debug, string username, string password, ICrestronClient client, HTTPReq request)
            : base(request)
        {
            _debug = debug;
            _client = client;

            client.TimeoutEnabled = true;

            _request = client.NewRequest();
            _request.Url = new global::Crestron.SimplSharp.Net.Http.UrlParser(request.Url);
            _debug("HTTPCrestronRequest - Parsed URL = " + _request.Url);
            _request.RequestType = request.Method;

            // Bytes win over Body when both are set; when both are null no content is set.
            if (request.Bytes != null)
                _request.ContentBytes = request.Bytes;
            else if (request.Body != null)
                _request.ContentString = request.Body;
            // Client-level credentials are used only when both are supplied and the caller did not
            // set its own Authorization header. Otherwise they are cleared, so credentials from an
            // earlier request on the same client are not reused.
            if (username != null && password != null && !request.Headers.ContainsKey("Authorization"))
            {
                _client.UserName = username;
                _client.Password = password;
            }
            else
            {
                _client.UserName = null;
                _client.Password = null;
            }

            _debug("Request headers:");
            foreach (KeyValuePair<string, string> entry in request.Headers)
            {
                _debug("Adding header: " + entry.Key + ": " + entry.Value);
                // These four headers are also copied onto client or request properties, and every
                // header is still passed to SetHeaderValue below. KeepAlive is enabled only by the
                // exact string "true".
                if (entry.Key == "User-Agent") { 
                    _client.UserAgent = entry.Value; 
                } else if (entry.Key == "Content-Type") {
                    _request.ContentType = entry.Value; 
                } else if (entry.Key == "KeepAlive") {
                    _client.KeepAlive = (entry.Value == "true");
                } else if (entry.Key == "Accept") { 
                    _client.Accept = entry.Value;
                }
                _request.SetHeaderValue(entry.Key, entry.Value);
            }
        }

        public override HTTPCommsResponse send(int timeout)
        {
            ICrestronClientResponse resp;
            try {
                if (timeout > 0) {
                    // Converts ms to whole seconds, rounded to nearest, with a floor of 1: 1499
                    // gives 1999/1000 = 1, 1500 gives 2, and 200 gives 0, raised to 1.
                    _client.Timeout = Math.Max(1, (timeout+500)/1000);
                } else {
                    // don't disable it as this can crash ssl requests
                    _client.Timeout = 60;
                }

                resp = _client.Dispatch(_request);
            }
            catch (HTTPCrestronException e)
            {
                // Only HTTPCrestronException is handled here; any other exception from Dispatch
                // reaches the caller unchanged.
                resp = e.Response;
                // With no response to wrap, the original inner cause is rethrown as
                // HTTPCommsException.
                if (resp == null) throw new HTTPCommsException(null, e.InnerException);
            }
            return new HTTPCrestronResponse(_debug, this, resp);
        }

    }
}
