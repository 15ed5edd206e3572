using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Janus.Comms
{
    public abstract class HTTPCommsResponse : HTTPResp
    {
        public readonly HTTPCommsRequest CommsRequest;

        /// <summary>
        /// Get the body of the response as bytes.
        /// </summary>
        /// <returns></returns>
        public abstract byte[] getBytes();

        /// <summary>
        /// Get the body as a string.
        /// </summary>
        /// <returns></returns>
        public abstract string getBody();

        /// <summary>
        /// The request associated with this response.
        /// </summary>
        public HTTPReq Request
        {
            get { return CommsRequest.Request; }
        }

        /// <summary>
        /// The HTTP response code - 200 for success
        /// </summary>
        public int StatusCode { get; protected set; }

        /// <summary>
        /// The HTTP status message - contains the HTTP status and other stuff
        /// </summary>
        public string StatusMessage { get; protected set; }

        /// <summary>
        /// The response headers - these need to exactly match the ones provided in the stream.
        /// </summary>
        public Dictionary<string, string> Headers { get; protected set; }

        public HTTPCommsResponse(HTTPCommsRequest request)
        {
            CommsRequest = request;
            // Created here so the derived constructors can fill it with the response headers.
            Headers = new Dictionary<string, string>();
        }
    }

    class HTTPCrestronResponse : HTTPCommsResponse
    {
        protected PrintDebug _debug;
        protected ICrestronClientResponse _httpResp;
        protected byte[] _bytes;
        protected string _body;

        /// <summary>
        /// Create a new HTTP response given the request and the client response.
        /// </summary>
        /// <param name="debug"></param>
        /// <param name="req"></param>
        /// <param name="httpResp"></param>
        public HTTPCrestronResponse(PrintDebug debug, HTTPCommsRequest req, ICrestronClientResponse httpResp)
            : base(req)
        {
            _debug = debug;
            _httpResp = httpResp;
            StatusCode = httpResp.Code;
            StatusMessage = httpResp.FirstHeader;
            httpResp.GetHeaders(Headers);
        }

        /// <summary>
        /// Get the body of the response as bytes, fetching it from the client response on first use.
        /// </summary>
        /// <returns></returns>
        public override byte[] getBytes()
        {
            if (_bytes == null)
            {
                _bytes = _httpResp.ContentBytes;
            }
            return _bytes;
        }

        public override string getBody()
        {
            // The decoded text is cached. A null cache means there were no bytes or decoding
            // failed, and both are retried on each call.
            if (_body == null)
            {
                if (_bytes == null)
                {
                    // This fills the same byte cache as getBytes, so the content is read from the
                    // client response only once.
                    _bytes = _httpResp.ContentBytes;
                }
                if (_bytes != null)
                {
                    Encoding encoding = Comms.BYTE_ENCODING;
                    String contentype = null;
                    // Dictionary lookups are case-sensitive here, so each common spelling of the
                    // header name is tried in turn.
                    if (Headers.TryGetValue("Content-Type", out contentype) || Headers.TryGetValue("Content-type", out contentype) || Headers.TryGetValue("content-type", out contentype))
                    {
                        Match match = Regex.Match(contentype, @"charset\s*=\s*([^;]+)");
                        if (match.Success)
                        {
                            string charset = match.Groups[1].Value;
                            // Rewrites names such as "utf8" or "UTF16" to "utf-8" or "utf-16"
                            // before the lookup. For "text/html; charset=utf8" the captured "utf8"
                            // becomes "utf-8".
                            match = Regex.Match(charset, @"^utf([0-9]+)$", RegexOptions.IgnoreCase);
                            if (match.Success)
                            {
                                charset = "utf-"+match.Groups[1].Value;
                            }
                            try
                            {
                                // If the charset is unknown, the error is logged and decoding
                                // falls back to Comms.BYTE_ENCODING.
                                encoding = System.Text.Encoding.GetEncoding(charset);
                            }
                            catch (Exception)
                            {
                                _debug("Unsupported encoding: " + charset);
                            }
                        }
                    }
                    // If decoding fails, _body stays null, so this call returns null and the next
                    // call tries again.
                    try
                    {
                        _body = encoding.GetString(_bytes, 0, _bytes.Length);
                    }
                    catch (Exception e)
                    {
                        _debug("Unable to decode data: " + e);
                    }
                }
            }
            return _body;
        }
    }
}
