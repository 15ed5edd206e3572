namespace Janus.Comms
{
	using System;
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// Structures to support HTTP message construction
	/// Replicates basic features of System.Net.HttpWebResponse
	/// but with much simple structure.
	/// </summary>
	internal class HTTPMsg
	{
		/// <summary>
		/// Supported HTTP request methods
		/// </summary>
		public const string
		GET = "GET",
		POST = "POST",
		PUT = "PUT",
		DELETE = "DELETE";

		/// <summary>
		/// The full uri for the request
		/// </summary>
		public string Url { get; set; }

		/// <summary>
		/// One of the supported methods from above
		/// </summary>
		public string Method { get; set; }

		/// <summary>
		/// A list of key/value pair of headers
		/// </summary>
		public Dictionary<string, string> Headers { get; set; }

		/// <summary>
		/// The data to push. null if not required
		/// </summary>
		public string Data { get; set; }

		/// <summary>
		/// Default constructor.
		/// </summary>
		[Obsolete("Please use HTTPReq and MessageHandlerHTTP instead")]
		public HTTPMsg() {}
	}
}
