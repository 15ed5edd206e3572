/*
 * Wraps a Crestron HttpServer that the constructor creates. Either Initialise overload sets the
 * port, attaches a handler and opens the server, and StopListener closes it. The interface
 * overload passes each request through OnLocalRequestHandler to the stored handler's
 * HandleResponse.
 */
using Janus.Debug;

using Crestron.SimplSharp;				// For Basic SIMPL# Classes
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
	public class HTTPServer
	{
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Janus.Comms.HTTPServer).FullName);
		
		IServerRequestHandler _requestHandler;
		HttpServer _server;
		
		public HTTPServer()
		{
			_server = new HttpServer();    		
		}
		
		public void Initialise( int portNum, OnHttpRequestHandler handler )  
		{
			_server.Port = portNum;
			// Handlers are added, not replaced, so a second Initialise call leaves the earlier
			// handler subscribed as well.
			_server.OnHttpRequest += handler;						
			_server.Open();					
		}
		
		void OnLocalRequestHandler( object sender, OnHttpRequestArgs e )
		{
			_requestHandler.HandleResponse(e);
		}
		
		public void Initialise( int portNum, IServerRequestHandler handler  )  
		{
			_server.Port = portNum;
			_requestHandler = handler;
			_server.OnHttpRequest += new OnHttpRequestHandler(OnLocalRequestHandler);	
			_server.Open();					
		}
		
		public void StopListener() 
		{
			_server.Close();
		}
	}
}
