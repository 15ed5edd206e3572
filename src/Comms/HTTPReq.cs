namespace Janus.Comms
{
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// Structure for holding all HTTP request parameters
    /// Supersedes HTTPMsg, which is now obsolete, for use
	/// with MessageHandlerHTTP.
	/// </summary>
	public class HTTPReq
	{
		/// <summary>
		/// Supported HTTP request methods
		/// </summary>
        public const string
        GET    = "GET",
        POST   = "POST",
        PUT    = "PUT",
        DELETE = "DELETE";

		/// <summary>
		/// The full uri for the request
		/// </summary>
        public string Url { get; set; }

		/// <summary>
		/// One of the supported methods from the list above
		/// </summary>
        public string Method { get; set; }

		/// <summary>
		/// A list of key/value pair of headers
		/// </summary>
		public Dictionary<string, string> Headers { get; set; }

		/// <summary>
		/// Binary data to push/pull. null if not required
		/// </summary>
		public byte[] Bytes { get; set; }

        /// <summary>
        /// Text data to push/pull. null if not required
        /// </summary>
        public string Body { get; set; }
		
		/// <summary>
		/// Default constructor.
		/// </summary>
		public HTTPReq() {}

		/// <summary>
		/// Constructor for a request without headers
		/// </summary>
		/// <param name="method">The HTTP method, one of the supported methods from above</param>
		/// <param name="url">The full uri for the request</param>
		public HTTPReq(string method, string url) :
		this(method, url, null)
		{}

		/// <summary>
		/// Constructor to request with headers
		/// </summary>
		/// <param name="method">The HTTP method, one of the supported methods from above</param>
		/// <param name="url">The full uri for the request</param>
		/// <param name="headers">A list of key/value pair of headers</param>
		public HTTPReq(string method, string url, Dictionary<string, string> headers)
		{
			Url = url;
			Method = method;
			// May be null; the two-argument constructor passes null for requests without headers.
			Headers = headers;
		}
		
		/// <summary>
		/// Copy this request to a new instance.
		/// </summary>
		public HTTPReq Copy()
		{
			// Shallow copy: Bytes still refers to the same array as this request, so editing its
			// contents affects both.
			HTTPReq copy = (HTTPReq)MemberwiseClone();

            // The copy never has null Headers; a null here becomes an empty dictionary, so callers
            // can add headers directly.
            if (Headers == null)
            {
                copy.Headers = new Dictionary<string, string>();
            }
            else
            {
                // A separate dictionary, so adding or removing headers on the copy leaves this
                // request's headers unchanged.
                copy.Headers = new Dictionary<string, string>(Headers);
            }

            return copy;
		}
	}
}
