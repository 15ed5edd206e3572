using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp.Net.Https;
using Janus.Debug;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/**

HTTP and HTTPS client

Implementation of HTTP and HTTPS clients. Common functionality is in HTTPClientBase.

There are two implementations of the client functionality (which is isolated within
ICrestronClient and related interfaces):
* HttpClient - uses Crestron.SimplSharp.Net.Http.HttpClient
* HttpsClient - uses Crestron.SimplSharp.Net.Https.HttpsClient

Rather than extend the HttpClient and HttpsClient classes, they are used for composition (i.e. 'has a' rather  
than 'is a'). On demand they can be dropped and replaced by a new version with the client certificate and
debug settings predefined.

*/

namespace Janus.Comms
{
    using Crestron = global::Crestron;

    // Interface for an HTTP client suitable for acting as the network layer of a communications stack
    public partial interface HttpCommsInterface : ExtendedCommsInterface
    {
        /**
         * Perform an HTTP GET request.
         * 
         * url: the URL to use - may be relative to the host defined in the initialise() method.
         * headers: optional headers to include or null if none.
         * 
         * Returns: response body or null in case of error.
         * 
         * */
        string GetRequest(string url, Dictionary<string, string> headers);

        /**
         * Perform an HTTP GET request with response header inspection.
         * 
         * url: the URL to use - may be relative to the host defined in the initialise() method.
         * headers: optional headers to include or null if none.
         * respHeaders: headers from response
         * 
         * Returns: response body or null in case of error.
         * 
         * */
        string GetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders);

        /**
        * Perform an HTTP POST request.
        * 
        * url: the URL to use - may be relative to the host defined in the initialise() method.
        * postData: the data to send to the server in the body.
        * 
        * Returns: response body or null in case of error.
        * 
        * */
        string PostRequest(string url, string postData);

        /**
        * Perform an HTTP POST request with headers.
        * 
        * url: the URL to use - may be relative to the host defined in the initialise() method.
        * postData: the data to send to the server in the body.
        * headers: the headers to send
        * 
        * Returns: response body or null in case of error.
        * 
        * */
        string PostRequest(string url, string postData, Dictionary<string, string> headers);

        /**
        * Perform an HTTP PUT request.
        * 
        * url: the URL to use - may be relative to the host defined in the initialise() method.
        * postData: the data to send to the server in the body.
        * 
        * Returns: response body or null in case of error.
        * 
        * */
        string PutRequest(string url, string postData);

        /**
        * Perform an HTTP PUT request with headers.
        * 
        * url: the URL to use - may be relative to the host defined in the initialise() method.
        * postData:the data to send to the server in the body.
        * headers: the headers to send
        * 
        * Returns: response body or null in case of error.
        * 
        * */
        string PutRequest(string url, string postData, Dictionary<string, string> headers);

        /**
        * Perform an HTTP DELETE request.
        * 
        * url: the URL to use - may be relative to the host defined in the initialise() method.
        * headers: the headers to send.
        * 
        * Returns: response body or null in case of error.
        * 
        * */
        string DeleteRequest(string url, Dictionary<string, string> headers);

        /**
        * Perform an HTTP DELETE request with response header inspection.
        * 
        * url: the URL to use - may be relative to the host defined in the initialise() method.
        * headers: the headers to send.
        * respHeaders: headers from response
        * 
        * Returns: response body or null in case of error.
        * 
        * */
        string DeleteRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders);

        /**
        * Perform an HTTP POST or PUT request.
        * 
        * type: the type of request - POST or PUT
        * url: the URL to use - may be relative to the host defined in the initialise() method.
        * postData: the data to send to the server in the body.
        * headers: optional additional headers to send.
        * 
        * Returns: response body or null in case of error.
        * 
        * */
        string PostPutRequest(string type, string url, string postData, Dictionary<string, string> headers);

        /**
        * Called before any request sent in order to initialise the client (e.g. host, credentials...).
        * 
        * username: username to use in HTTP basic authentication.
        * password: password to use in HTTP basic authentication.
        * 
        * */
        void Initialise(string username, string password);

        /**
         * Set the content type for future requests.
         * */
        void Initialise(string contentType);

        /**
         * Set both username and password and content type.
         * 
         * */
        void Initialise(string username, string password, string contentType);
    }

    /// <summary>
    /// This is the shared logic for the HTTP and HTTPS clients, covering credentials, content type,
    /// session cookie and the digest retry. Subclasses supply only CreateRequest.
    /// </summary>
    public abstract class HTTPClientBase : HttpCommsInterface, IDisposable
    {
        protected abstract HTTPCommsRequest CreateRequest(HTTPReq request);

        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(HTTPClientBase).FullName);

        internal void Debug(string str)
        {
            DBG.d(str);
        }

        internal void Verbose(String str)
        {
            DBG.v(str);
        }

        // Event handler to notify details of connection state changes
        private ConnectionStatusChangedEventHandler _statusChangedEventHandler;
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged
        {
            add { _statusChangedEventHandler += value; }
            remove { _statusChangedEventHandler -= value; }
        }

        // Event handler to notify of the arrival of data from the network (solicited or unsolicited) 
        // for an ISOLATED comms implementation. In a stack comms should be sent upwards instead.
        private ReceivedFromNetworkEventHandler _receivedEventHandler;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork
        {
            add { _receivedEventHandler += value; }
            remove { _receivedEventHandler -= value; }
        }

        public delegate void HttpErrorEventHandler(int statusCode, String content);

        // Event handler to notify details of HTTP errors
        private HttpErrorEventHandler _httpErrorEventHandler;
        /// <summary>
        /// Both error events are raised together wherever an error is reported, so existing
        /// subscribers to this event keep receiving errors.
        /// </summary>
        [System.Obsolete("Please use onReceivedHttpError and MessageHandlerHTTP instead")]
        public event HttpErrorEventHandler onHttpError
        {
            add { _httpErrorEventHandler += value; }
            remove { _httpErrorEventHandler -= value; }
        }

        // Event handler to notify details of received data
        private ReceivedFromHTTPEventHandler _receivedFromHttpEventHandler;
        public event ReceivedFromHTTPEventHandler onReceivedFromServer
        {
            add { _receivedFromHttpEventHandler += value; }
            remove { _receivedFromHttpEventHandler -= value; }
        }

        // Event handler to notify details of HTTP errors
        private ErrorFromHTTPEventHandler _errorFromHttpEventHandler;
        public event ErrorFromHTTPEventHandler onReceivedHttpError
        {
            add { _errorFromHttpEventHandler += value; }
            remove { _errorFromHttpEventHandler -= value; }
        }

        // Username and password for Basic authentication
        protected String Username { get; private set; }
        protected String Password { get; private set; }
        protected String ContentType { get; private set; }

        // Whether to automatically process "Digest" authentication requests or not
        public bool AutomaticallyProcessDigest
        { get; set; }

        // Session id used for session-based authentication, or null if not applicable
        protected String SessionId
        { get; set; }

        // Initialise with or without username, password and content type - using defaults
        // if they are not present.
        public void Initialise(String userName, String password)
        {
            // Null here means "not set". A null ContentType adds no Content-Type header, and null
            // credentials are not written to the Crestron clients.
            Initialise(userName, password, null);
        }

        public void Initialise(string contentType)
        {
            Initialise(null, null, contentType);
        }

        public void Initialise(String userName, String password, String contentType)
        {
            this.Username = userName;
            this.Password = password;
            this.ContentType = contentType;
            // Every Initialise overload re-enables digest handling and discards any current
            // session.
            AutomaticallyProcessDigest = true;
            SessionId = null;
        }

        // Disposes any asynchronous resources used when sending requests - none for this implementation
        public void Dispose()
        {
            // No-op
        }

        protected Dictionary<String, String> GenerateDigestHeaders(HTTPReq req,
            String realm, String nonce, String qop)
        {
            // Get the host part of the URL (without http://)
            Uri uri = new Uri(req.Url);
            String rel_path = uri.AbsolutePath;

            // One MD5 instance serves all three hashes. Each ComputeHash call hashes only its own
            // input.
            MD5 md = MD5.Create();

            // Generate the first digest hash by concatenating the username, realm, password and MD5 hashing it.
            byte[] hash1 = md.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(
                    Username + ":"
                    + realm + ":"
                    + Password));

            // Generate the second digest hash by concatenating the HTTP method and destination URI
            // and calculating the MD5 sum of the resulting string.
            byte[] hash2 = md.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(
                    req.Method + ":" + rel_path));

            // Create a client nonce
            String cnonce = GenerateRandomNonce();

            // Generate the final digest hash
            String nonceCount = "00000001"; // nonce count - first request with this nonce
            // The response is MD5(hex(hash1):nonce:nc:cnonce:qop:hex(hash2)). Each hex part is 32
            // lowercase characters, because 16 MD5 bytes give two digits each.
            byte[] digest_hash = md.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(
                    GetHexString(hash1) + ":"
                    + nonce + ":"
                    + nonceCount + ":"
                    + cnonce + ":"
                    + qop + ":"
                    + GetHexString(hash2)));
            String digest_str = GetHexString(digest_hash);

            // Create a copy of the original headers and insert the new authorization line
            Dictionary<String, String> new_hdrs = new Dictionary<String, String>();
            // Every original header is copied. Authorization is then set through the indexer, so
            // an existing one is replaced and not duplicated (Add would throw on a duplicate).
            foreach (KeyValuePair<String, String> kvp in req.Headers)
            {
                new_hdrs.Add(kvp.Key, kvp.Value);
            }
            new_hdrs["Authorization"] = "Digest username=\"" + Username + "\",realm=\"" + realm
                + "\",nonce=\"" + nonce + "\",uri=\"" + rel_path + "\",qop=\"" + qop + "\",nc=" + nonceCount
                + ",cnonce=\"" + cnonce + "\",response=\"" + digest_str + "\"";
            new_hdrs["Xsess"] = "y";

            return new_hdrs;
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff". An empty array
        /// gives an empty string.
        /// </summary>
        protected String GetHexString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        protected String GenerateRandomNonce()
        {
            byte[] bytes = new byte[4];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(bytes);
            // Masking the sign bit keeps the value within 0..2147483647. "X" gives uppercase hex
            // with no padding, 1 to 8 characters long, so 255 becomes "FF".
            int rand = BitConverter.ToInt32(bytes, 0) & 0x7FFFFFFF;
            return rand.ToString("X");
        }

        // Hides credential and session values when logging headers
        private static String LoggableHeaderValue(String key, String value)
        {
            // The comparison ignores case, so these headers are masked in any casing. Other
            // headers are logged in full.
            if (String.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase)
                || String.Equals(key, "Cookie", StringComparison.OrdinalIgnoreCase)
                || String.Equals(key, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
                return "***";
            return value;
        }

        /// <summary>
        /// This one dictionary is handed out as responseHeaders whenever no response headers are
        /// captured. It is the same object for every call and every client instance.
        /// </summary>
        private static Dictionary<string, string> UNUSED_HEADERS = new Dictionary<string, string>();

        // Sends an HTTP request, and handles the response, correctly setting the session id
        public void SendRequest(HTTPReq request, int timeout)
        {
            _sendRequest(request, timeout, true, out UNUSED_HEADERS);
        }

        // Sends an HTTP request, and handles the response, correctly setting the session id
        // If callbacks is set to true then events are triggered for response/timeout.
        // Otherwise, the body of the response or null is returned.
        private string _sendRequest(HTTPReq request, int timeout, bool callbacks, out Dictionary<string, string> responseHeaders)
        {
            string returnedContent = null;
            // This default makes sure the out parameter is assigned on every path, including
            // exceptions and callback mode. Only a successful call without callbacks replaces it
            // with the response's own headers.
            responseHeaders = UNUSED_HEADERS;
            try
            {
                // Build a new request to avoid having to modify the parameter or cope with being
                // reused in retries.
                HTTPReq req = request.Copy();
                // A Content-Type already in the request headers takes precedence over the default
                // set by Initialise.
                if (ContentType != null && !req.Headers.ContainsKey("Content-Type"))
                    req.Headers.Add("Content-Type", ContentType);

                //set session id if we have one - existing content not cleared
                if (SessionId != null)
                {
                    if (!req.Headers.ContainsKey("Cookie"))
                        req.Headers.Add("Cookie", "session_id=" + SessionId);
                    else
                    {
                        string clist = req.Headers["Cookie"]; // cookie list
                        // session_id is appended only when it is neither the first cookie nor
                        // preceded by ';'. For example, "a=1" becomes "a=1;session_id=S", while
                        // "session_id=old" is left as is.
                        if ((clist.IndexOf(";session_id=") < 0) && (clist.IndexOf("session_id=") != 0))
                        {
                            req.Headers["Cookie"] = clist + ";session_id=" + SessionId;
                        }
                    }
                    Debug("Set cookie header for existing session");
                }

                Verbose("To Fetch: " + req.Url);
                if (req.Headers.Count > 0)
                {
                    Verbose("Request headers:");
                    foreach (KeyValuePair<String, String> kvp in req.Headers)
                    {
                        Verbose("Key=" + kvp.Key + ", Value=" + LoggableHeaderValue(kvp.Key, kvp.Value));
                    }
                }

                HTTPCommsRequest comms = CreateRequest(req);

                Verbose("About to send: " + req.Url);
                HTTPCommsResponse response = comms.send(timeout);
                Verbose("Response: " + (response == null ? "null" : response.StatusMessage));

                // A null response raises both error events with code 0 and null content, which
                // keeps it distinct from -1 for exceptions. It returns before any digest or cookie
                // handling.
                if (response == null)
                {
                    if (_httpErrorEventHandler != null)
                        _httpErrorEventHandler(0, null);
                    if (_errorFromHttpEventHandler != null)
                        _errorFromHttpEventHandler(request, 0, null);
                    return null;
                }

                if (response.Headers.Count > 0)
                {
                    Verbose("Response headers:");
                    foreach (KeyValuePair<String, String> kvp in response.Headers)
                    {
                        Verbose("Key=" + kvp.Key + ", Value=" + LoggableHeaderValue(kvp.Key, kvp.Value));
                    }
                }

                // HANDLE Digest authentication REQUESTS...
                if (AutomaticallyProcessDigest)
                {
                    if (response.Headers.ContainsKey("XWWW-Authenticate")
                        || response.Headers.ContainsKey("WWW-Authenticate"))
                    {
                        // Check we haven't just processed one, otherwise we'll reprocess until we run out
                        // of attempts.
                        if (!response.Headers.ContainsKey("Authorization"))
                        {
                            string authHeader = null;
                            if (response.Headers.ContainsKey("XWWW-Authenticate"))
                                authHeader = response.Headers["XWWW-Authenticate"];
                            else
                                authHeader = response.Headers["WWW-Authenticate"];
                            // The "Digest " prefix is removed, then the rest is split on ',' and
                            // each part on its first '=' only, so a value containing '=' stays
                            // whole. Quotes are dropped from values and keys are trimmed. For
                            // example, realm="r", nonce="n", qop="auth" gives {realm:r, nonce:n,
                            // qop:auth}. A part with no '=', or a missing realm, nonce or qop,
                            // throws and is reported as code -1.
                            authHeader = authHeader.Replace("Digest ","");
                            // Let's reduce this to a dictionary using LINQ craziness
                            Dictionary<String, String> challengeHeaders = authHeader.Split(',')
                                .Select(value => value.Split(new[] { '=' }, 2))
                                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Replace("\"", ""));

                            // Automatically build a new request including the X-WWW-Authentication header
                            req = response.CommsRequest.Request;

                            // Remove the session ID temporarily for the authentication request
                            SessionId = null;
                            // The session is dropped before the retry so it carries no old session
                            // cookie. A new session_id is taken from the retried response's
                            // Set-Cookie. If that header has none, SessionId stays null.
                            req.Headers.Remove("Cookie");

                            req.Headers = GenerateDigestHeaders(req,
                                challengeHeaders["realm"], challengeHeaders["nonce"], challengeHeaders["qop"]);

                            Debug("Resending request with authentication");

                            comms = CreateRequest(req);
                            // Only one retry is made. The retried response replaces the first one
                            // and is not checked for another challenge. If it is null, the Headers
                            // access below throws and is reported as code -1.
                            response = comms.send(timeout);
                        }
                    }
                }

                // HTTPS - SET COOKIES if present for future requests to this host...
                if (response.Headers.ContainsKey("Set-Cookie"))
                {
                    string cookie = response.Headers["Set-Cookie"];
                    // Set-Cookie is split on ';' and then on the first '=' only, and spaces are
                    // stripped from values but not keys. For "session_id=abc; Path=/" the keys are
                    // "session_id" and " Path", so session_id is matched only as the first pair.
                    // An attribute with no '=' maps to "". A repeated key throws inside
                    // ToDictionary, and the outer catch reports that as code -1.
                    Dictionary<String, String> cookieHeaders = cookie.Split(';')
                                .Select(value => value.Split(new char[] { '=' }, 2))
                                .ToDictionary(pair => pair[0], pair => pair.Length>1?pair[1].Replace(" ",""):"");
                    // A session_id value present indicates session authentication
                    if (cookieHeaders.ContainsKey("session_id"))
                    {
                        // If a Set-Cookie has no session_id, the current SessionId is kept.
                        SessionId = cookieHeaders["session_id"];
                        Verbose("Session cookie set");
                    }
                }

                // Actually return/trigger a callback to get the results to the upper layers...
                if (callbacks)
                {
                    // Finally raise event with response and content
                    if (_receivedFromHttpEventHandler != null)
                        _receivedFromHttpEventHandler(response);
                }
                else
                {
                    // No callbacks - returning value directly - a hack for supporting 
                    // unprocessed legacy HTTP calls.
                    responseHeaders = response.Headers;
                    // Response headers are exposed only in this mode. In callback mode, they reach
                    // subscribers through the response object.
                    returnedContent = response.getBody();
                }
            }
            catch (HTTPCommsException e)
            {
                // With a response, its status code and body are reported. Without one,
                // reportHttpError reports -1 with the exception text as content.
                if (e.Response == null)
                    reportHttpError(request, -1, null, e);
                else
                    reportHttpError(request, e.Response.StatusCode, e.Response.getBody(), e);
            }
            catch (Exception e)
            {
                reportHttpError(request, -1, null, e);
            }

            // Sometimes, null is the correct response, so record if it's an error only
            return returnedContent;
        }

        public string GetRequest(String url, Dictionary<string, string> headers)
        {
            Dictionary<String, String> respHeaders;
            return GetRequest(url, headers, out respHeaders);
        }

        public string GetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            HTTPReq req = new HTTPReq("GET", url, headers);
            // The synchronous helpers all pass timeout 0 and callbacks false. The body comes back
            // as the return value, and onReceivedFromServer is never raised.
            return _sendRequest(req, 0, false, out respHeaders);
        }

        public String PostRequest(string url, string postData)
        {
            return PostPutRequest("POST", url, postData, null);
        }

        public String PostRequest(string url, String postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("POST", url, postData, headers);
        }

        public String PutRequest(string url, string postData)
        {
            return PostPutRequest("PUT", url, postData, null);
        }

        public String PutRequest(string url, string postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("PUT", url, postData, headers);
        }

        public string DeleteRequest(string url, Dictionary<string, string> headers)
        {
            Dictionary<String, String> respHeaders;
            return DeleteRequest(url, headers, out respHeaders);
        }

        public string DeleteRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            HTTPReq req = new HTTPReq("DELETE", url, headers);
            return _sendRequest(req, 0, false, out respHeaders);
        }

        public String PostPutRequest(string type, String url, String postData,
            Dictionary<string, string> headers)
        {
            // type is passed through as given. The request type mapping turns anything other than
            // exactly "POST", "PUT" or "DELETE" into GET.
            HTTPReq req = new HTTPReq(type, url, headers);
            req.Body = postData;
            Dictionary<string, string> respHeaders;
            return _sendRequest(req, 0, false, out respHeaders);
        }

        /*
         * Implement the CommsInterface stack behaviour so that it can be used as the network layer
         * for a higher protocol.
         */

        // CommsInterface

        public void Connect()
        {
            if (_statusChangedEventHandler != null)
                _statusChangedEventHandler(true);
        }

        public void Disconnect()
        {
            if (_statusChangedEventHandler != null)
                _statusChangedEventHandler(false);
        }

        /// <summary>
        /// There is no persistent connection. Connect and Disconnect only raise the status event,
        /// and each request stands alone.
        /// </summary>
        public bool IsConnected
        {
            get { return true; }
        }

        public void SendData(byte[] data)
        {
            // The bytes are read as an ASCII URL. The body is re-encoded as ASCII, so any
            // non-ASCII character arrives as '?'. A null or empty body raises no event.
            String url = Encoding.ASCII.GetString(data, 0, data.Length);

            string str = GetRequest(url, null);
            if (str != null && str.Length > 0)
                _receivedEventHandler(Encoding.ASCII.GetBytes(str));
        }

        public void SendData(object data)
        {
            HTTPMsg message = data as HTTPMsg;
            // Anything that isn't an HTTPMsg, or has a method outside these four exact strings, is
            // ignored without raising any event.
            if (message != null) switch (message.Method)
                {
                    case "POST":
                        string postResponse = PostRequest(message.Url, message.Data, message.Headers);
                        if (postResponse != null && postResponse.Length > 0)
                            _receivedEventHandler(Encoding.ASCII.GetBytes(postResponse));
                        break;
                    case "PUT":
                        string putResponse = PutRequest(message.Url, message.Data, message.Headers);
                        if (putResponse != null && putResponse.Length > 0)
                            _receivedEventHandler(Encoding.ASCII.GetBytes(putResponse));
                        break;
                    case "GET":
                        string getResponse = GetRequest(message.Url, message.Headers);
                        if (getResponse != null && getResponse.Length > 0)
                            _receivedEventHandler(Encoding.ASCII.GetBytes(getResponse));
                        break;
                    case "DELETE":
                        string deleteResponse = DeleteRequest(message.Url, message.Headers);
                        if (deleteResponse != null && deleteResponse.Length > 0)
                            _receivedEventHandler(Encoding.ASCII.GetBytes(deleteResponse));
                        break;
                }
        }

        private void reportHttpError(HTTPReq req, int code, String content, Exception e)
        {
            // A negative code means no HTTP response was received, so the content is replaced with
            // the exception text before both events are raised.
            if (code < 0)
            {
                content = e.ToString();
                Debug("HTTP Exception: Null response sent: " + content);
            }
            else
            {
                Debug("HTTP " + code + " Exception: " + e.ToString());
            }
            if (_httpErrorEventHandler != null)
                _httpErrorEventHandler(code, content);
            if (_errorFromHttpEventHandler != null)
                _errorFromHttpEventHandler(req, code, content);

            Debug("...in response to: " + req.Method + " " + req.Url);
        }
    }

    // HTTPS-specific client implementation, using the Crestron supplied SSL stack.
    public class HTTPSClient : HTTPClientBase
    {
        private ICrestronClient _client;

        public HTTPSClient()
        {
            this._client = new CrestronClientHTTPS();
        }

        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            // Username and Password are read for each request, so a later Initialise takes effect
            // on the next request.
            return new HTTPCrestronRequest(new PrintDebug(this.Debug), Username, Password, _client, request);
        }

        // --------------------- Implement the HTTPS client implementation with SSL (C) support
        protected class CrestronClientHTTPS : ICrestronClient
        {
            // Have to keep recreating the client due to the horrible contract style API...
            private HttpsClient _client;
            public CrestronClientHTTPS()
            {
                _client = new HttpsClient();
                // Both verifications are turned on at construction and carried into every
                // replacement client made after a failure.
                _client.HostVerification = true;
                _client.PeerVerification = true;
            }

            public String UserName
            {
                set
                {
                    // Null is written only when a value is already set, so null clears an existing
                    // credential and never writes null onto null.
                    if (value != null || _client.UserName != null)
                        _client.UserName = value;
                }
            }
            public String Password
            {
                set
                {
                    // Null is written only when a value is already set, so null clears an existing
                    // credential and never writes null onto null.
                    if (value != null || _client.Password != null)
                        _client.Password = value;
                }
            }

            public String UserAgent
            {
                set
                {
                    _client.UserAgent = value;
                }
            }

            public bool KeepAlive
            {
                set
                {
                    _client.KeepAlive = value;
                }
            }

            public String Accept
            {
                set
                {
                    _client.Accept = value;
                }
            }

            public int Timeout
            {
                set
                {
                    _client.Timeout = value;
                }
            }

            public bool TimeoutEnabled
            {
                set
                {
                    _client.TimeoutEnabled = value;
                }
            }

            public ICrestronClientRequest NewRequest()
            {
                return new CrestronClientRequestHTTPS();
            }

            public ICrestronClientResponse Dispatch(ICrestronClientRequest request)
            {
                try
                {
                    // The cast needs a request made by this class's NewRequest. Any other type
                    // throws here and still goes through the client recreation below.
                    return new CrestronClientResponseHTTPS(_client.Dispatch(((CrestronClientRequestHTTPS)request).Request));
                }
                catch (Exception e)
                {
                    // DOH! Must recreate client from scratch upon failure to clear the exceeded max
                    // retries given a prior failed request.
                    HttpsClient client = new HttpsClient();
                    if (this._client.UserName != null)
                        client.UserName = _client.UserName;
                    if (_client.Password != null)
                        client.Password = _client.Password;
                    client.UserAgent = _client.UserAgent;
                    client.KeepAlive = _client.KeepAlive;
                    client.Accept = _client.Accept;
                    client.Timeout = _client.Timeout;
                    client.TimeoutEnabled = _client.TimeoutEnabled;
                    client.HostVerification = _client.HostVerification;
                    client.PeerVerification = _client.PeerVerification;

                    // The replacement client is installed before rethrowing, so the next Dispatch
                    // uses it. Its settings, including host and peer verification, are copied from
                    // the failed one, and credentials only when they are set.
                    this._client = client;
                    // Only HttpsException is wrapped, so that the error response, when there is
                    // one, travels with the exception. Any other exception is rethrown unchanged.
                    if (e is HttpsException)
                    {
                        HttpsException he = (e as HttpsException);
                        CrestronClientResponseHTTPS cr = he.Response == null ? null : new CrestronClientResponseHTTPS(he.Response);
                        e = new HTTPCrestronException(cr, he);
                    }
                    throw e;
                }
            }

        }
        protected class CrestronClientRequestHTTPS : ICrestronClientRequest
        {
            public readonly HttpsClientRequest Request = new HttpsClientRequest();

            public Crestron.SimplSharp.Net.Http.UrlParser Url
            {
                get { return Request.Url; }
                set { Request.Url = value; }
            }
            public string RequestType
            {
                set
                {
                    // The match is case-sensitive. Any other value, including null or "post",
                    // selects GET.
                    if (value == "POST")
                        Request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Post;
                    else if (value == "PUT")
                        Request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Put;
                    else if (value == "DELETE")
                        Request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Delete;
                    else
                        Request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Get;
                }
            }
            public byte[] ContentBytes
            {
                set { Request.ContentBytes = value; }
            }
            public string ContentString
            {
                set { Request.ContentString = value; }
            }

            public string ContentType
            {
                set
                {
                    Request.Header.ContentType = value;
                }
            }

            public void SetHeaderValue(string key, string value)
            {
                Request.Header.SetHeaderValue(key, value);
            }
        }

        protected class CrestronClientResponseHTTPS : ICrestronClientResponse
        {
            private HttpsClientResponse _response;

            public CrestronClientResponseHTTPS(HttpsClientResponse response)
            {
                _response = response;
            }

            public int Code
            {
                get { return _response.Code; }
            }

            public string FirstHeader
            {
                get { return _response.Header.FirstHeader; }
            }

            public byte[] ContentBytes
            {
                get { return _response.ContentBytes; }
            }

            public string ContentString
            {
                get { return _response.ContentString; }
            }

            public void GetHeaders(Dictionary<string, string> outHeaders)
            {
                foreach (HttpsHeader header in _response.Header)
                    outHeaders[header.Name] = header.Value;
            }
        }

    }

    // HTTP - specific client implementation, using the Crestron supplied HTTP stack.
    // Note that SSL is not supported by this client. There does not seem to be a reason for this
    // to be a compile-time alternative to HTTPS, since it is available on all platforms (including
    // those without C(SSL) support in firmware).
    public class HTTPClient : HTTPClientBase
    {
        private ICrestronClient _client;

        public HTTPClient()
        {
            this._client = new CrestronClientHTTP();
        }

        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            return new HTTPCrestronRequest(new PrintDebug(Debug), Username, Password, _client, request);
        }


        // --------------------- Implement the HTTP client implementation without SSL support
        protected class CrestronClientHTTP : ICrestronClient
        {
            /// <summary>
            /// These can be set from outside and are read only by Dispatch.
            /// </summary>
            public string UserName { private get; set; }
            public string Password { private get; set; }

            public string UserAgent
            { private get; set; }

            public bool KeepAlive
            { private get; set; }

            public string Accept
            { private get; set; }

            public int Timeout
            { private get; set; }

            public bool TimeoutEnabled
            { private get; set; }

            public ICrestronClientRequest NewRequest()
            {
                return new CrestronClientRequestHTTP();
            }
            public ICrestronClientResponse Dispatch(ICrestronClientRequest request)
            {
                // A new HttpClient is built for each dispatch, so no client state carries between
                // requests. The settings stored on this object are applied again every time.
                Crestron.SimplSharp.Net.Http.HttpClient c = new Crestron.SimplSharp.Net.Http.HttpClient();
                if (UserName != null)
                    c.UserName = UserName;
                if (Password != null)
                    c.Password = Password;
                c.UserAgent = UserAgent;
                c.KeepAlive = KeepAlive;
                c.Accept = Accept;
                c.Timeout = Timeout;
                c.TimeoutEnabled = TimeoutEnabled;
                try
                {
                    return new CrestronClientResponseHTTP(c.Dispatch(((CrestronClientRequestHTTP)request).Request));
                }
                catch (Crestron.SimplSharp.Net.Http.HttpException e)
                {
                    CrestronClientResponseHTTP cr = e.Response == null ? null : new CrestronClientResponseHTTP(e.Response);
                    throw new HTTPCrestronException(cr, e);
                }
            }

            public void _debug(string str)
            {
            }
        }

        protected class CrestronClientRequestHTTP : ICrestronClientRequest
        {
            public readonly Crestron.SimplSharp.Net.Http.HttpClientRequest Request = new Crestron.SimplSharp.Net.Http.HttpClientRequest();

            public Crestron.SimplSharp.Net.Http.UrlParser Url
            {
                get { return Request.Url; }
                set { Request.Url = value; }
            }
            public string RequestType
            {
                set
                {
                    // The match is case-sensitive. Any other value, including null or "post",
                    // selects GET.
                    if (value == "POST")
                        Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Post;
                    else if (value == "PUT")
                        Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Put;
                    else if (value == "DELETE")
                        Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Delete;
                    else
                        Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Get;
                }
            }
            public byte[] ContentBytes
            {
                set { Request.ContentBytes = value; }
            }

            public string ContentString
            {
                set { Request.ContentString = value; }
            }

            public string ContentType
            {
                set
                {
                    Request.Header.ContentType = value;
                }
            }

            public void SetHeaderValue(string key, string value)
            {
                Request.Header.SetHeaderValue(key, value);
            }


        }



        protected class CrestronClientResponseHTTP : ICrestronClientResponse
        {
            private Crestron.SimplSharp.Net.Http.HttpClientResponse _response;

            public CrestronClientResponseHTTP(Crestron.SimplSharp.Net.Http.HttpClientResponse response)
            {
                _response = response;
            }

            public int Code
            {
                get { return _response.Code; }
            }

            public string FirstHeader
            {
                get { return _response.Header.FirstHeader; }
            }

            public byte[] ContentBytes
            {
                get { return _response.ContentBytes; }
            }

            public string ContentString
            {
                get { return _response.ContentString; }
            }

            public void GetHeaders(Dictionary<string, string> outHeaders)
            {
                // The indexer overwrites repeated names, so only the last value of a repeated
                // header survives. With two Set-Cookie headers, only the second reaches the
                // session parsing in the base class.
                foreach (Crestron.SimplSharp.Net.Http.HttpHeader header in _response.Header)
                    outHeaders[header.Name] = header.Value;
            }
        }

    }

}
