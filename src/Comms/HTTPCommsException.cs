/*
 * Exception that carries the HTTPCommsResponse alongside a wrapped inner exception, reusing that
 * exception's message.
 */
namespace Janus.Comms
{
	using System;

	internal class HTTPCommsException : Exception
	{
		public HTTPCommsResponse Response { get; private set; }

		public HTTPCommsException(HTTPCommsResponse response, Exception innerException) : base(innerException.Message, innerException)
		{
			Response = response;
		}
	}
}
