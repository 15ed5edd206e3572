/*
 * Adapts a Crestron TCPClient to the Socket base class and the SocketClient interface. ConnectTo
 * creates or reuses the client, subscribes _onCrestronSocketChange and starts an async connect.
 * Crestron statuses are mapped to J_SocketStatus, and _setStatus drops repeats before reporting
 * through both the base-class event and onConnectionStatusChanged. Once connected, a receive chain
 * runs in which each callback copies the bytes, raises them to both receive listeners and re-arms
 * ReceiveDataAsync. Sends report their byte count through Raise_TX, either at once or from
 * _onCrestronSocketSend.
 */
using System;
using System.Linq;
using System.Diagnostics;

using Janus.Debug;
using Crestron.SimplSharp;				// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms
{	
	sealed class TCPSocketClient : Socket, SocketClient
	{
		static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Janus.Comms.TCPSocketClient).FullName);
		
		TCPClient               _client;
		string _host;

		int _port;

		int _bufferSize;

		/// <summary>
		/// Starts at DISCONNECTED, the enum's default value, so a first DISCONNECTED report is
		/// treated as a repeat and not raised.
		/// </summary>
		J_SocketStatus          _lastStatus;
		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
		
		public TCPSocketClient()
		{
		}

        /// <summary>
        /// Only stores settings; no client exists until Connect or ConnectTo runs.
        /// </summary>
        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }
		
		public void Dispose()
		{
			DBG.v(ToString() + ".Dispose, _client: " + _client + "#" + (_client == null ? "null" : _client.GetHashCode().ToString("X8")));
			// Disconnect runs while the handler is still subscribed, so a resulting DISCONNECTED
			// status can still be reported before unsubscribing.
			Disconnect();
			if (_client != null)
			{
				_client.SocketStatusChange -= _onCrestronSocketChange;
				_client.Dispose();
			}
		}
		
		// Query connection to remote host    
		public bool IsConnected
		{
			get
			{
				
				// Only SOCKET_STATUS_CONNECTED counts; WAITING or any other status reads as false.
				return (_client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED);
			}
		}
		
		// Get the port that TCP datagrams are coming in on
		public int Port
		{
			get
			{
				if (_client != null)
				{
					return _client.PortNumber;
				}
				return 0;
			}
		}
		
		// Get the remote IP address of the last transmit
		public string RemoteAddress
		{
			get
			{
				if (_client != null)
				{
					return _client.AddressClientConnectedTo;
				}
				return "0.0.0.0";
			}
		}
		
		// Get the local IP address of the last receive packet
		public string LocalAddress
		{
			get
			{
				// Returns a fixed string and does not read the client.
				return "1.2.3.4";
			}
		}

		public void Connect()
        {
        	// With no client this falls through to ConnectTo using the values from Initialise;
        	// otherwise it retries on the existing client. The empty async callback means
        	// completion is only seen through the status-change handler.
        	if (_client == null) 
			{
        		this.ConnectTo(_host, _port, _bufferSize);
			}
        	else
			{
        		this._client.ConnectToServerAsync(delegate(TCPClient t) {});
			}
        }
		
		public override void ConnectTo(string host, int port, int bufferSize)
		{
			DBG.d("TCP Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			
			// A different host or port disposes the old client, so its events stop arriving here.
			// A changed bufferSize alone does not recreate it. Example: with a client on A:23,
			// ConnectTo(A, 23, 1024) reuses it, while ConnectTo(A, 24) builds a new one.
			if (_client != null && (host != _host || port != _port))
			{
				Dispose(); // a new address takes a new client
				_client = null;
			}
			_host = host;
			_port = port;
			if (_client == null)
			{
				_client = new TCPClient(host, port, bufferSize);
				DBG.v(Janus.Debug.Debug.ObjectID(this) + " TCP Connect to: " + host +":" + port + " created new client " + Janus.Debug.Debug.ObjectID(_client));
				
				// Create the Event Handler for the connect callback
				_client.SocketStatusChange += _onCrestronSocketChange;
				_client.DisconnectFromServer();
				_client.ConnectToServerAsync(delegate(TCPClient t) {});					
			}
			else
			{
				DBG.v(Janus.Debug.Debug.ObjectID(this) + " TCP Connect to: " + host + ":" + port + " using existing client " + Janus.Debug.Debug.ObjectID(_client));
				// Any current connection is dropped before reconnecting, so repeated calls restart
				// the link.
				_client.DisconnectFromServer();
				_client.ConnectToServerAsync(delegate(TCPClient t) {});

			}
		}
		
		public override void ConnectTo(string host, int port)
		{
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}
		
		public override void Disconnect()
		{
			DBG.d("Disconnecting: " + this.RemoteAddress + ":" + this.Port);
			
			bool stateChanged = false;
			// A client already in NO_CONNECT is left alone, and no DISCONNECTED status is raised
			// for it here.
			if (_client != null && _client.ClientStatus != SocketStatus.SOCKET_STATUS_NO_CONNECT)
			{
				DBG.v("Disconnecting from client for " + this.RemoteAddress + ":" + this.Port);
				_client.DisconnectFromServer();
				stateChanged = true;
			}
			
			if (stateChanged)
			{
				_setStatus(J_SocketStatus.DISCONNECTED);
			}
		}
		
		public override void SendData(byte[] theData)
		{
            int bytesSent = 0;

			DBG.d("Attempting synchronous send of " + theData.Length + " bytes");

			// The count is all or nothing: the full length on SOCKET_OK, otherwise 0. Listeners
			// get Raise_TX in both cases. A client must already exist.
			if ( _client.SendData(theData, theData.Length) == SocketErrorCodes.SOCKET_OK)
			{
                bytesSent = theData.Length;
			}

			DBG.d("Synchronous sent " + bytesSent + " bytes");
			Raise_TX(this, bytesSent);
		}
		
		public override void SendDataASync(byte[] theData)
		{
			bool done = true;
			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");

			// When queuing succeeds, the byte count arrives later through _onCrestronSocketSend.
			// Only an immediate failure raises TX with 0 here.
			if ( _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend ) != SocketErrorCodes.SOCKET_OK)
			{
				done = false;
			}

			if ( !done ) 
			{
				DBG.d("Asynchronous send failed");
				Raise_TX(this, 0);				
			}
		}
#region Callbacks
		// This function handles the socket change event on our CLIENT
		void _onCrestronSocketChange(TCPClient myTCPClient, SocketStatus clientSocketStatus)
		{
			DBG.d(Janus.Debug.Debug.ObjectID(this) + " _onCrestronSocketChange() - " + clientSocketStatus + " client: " + Janus.Debug.Debug.ObjectID(_client) );
			
			// Let the outside world know!
			J_SocketStatus status;
			
			// WAITING becomes CONNECTING, and every status other than CONNECTED or WAITING becomes
			// DISCONNECTED.
			switch (clientSocketStatus)
			{
				case SocketStatus.SOCKET_STATUS_CONNECTED:
					status = J_SocketStatus.CONNECTED;
					break;
				case SocketStatus.SOCKET_STATUS_WAITING:
					status = J_SocketStatus.CONNECTING;
					break;
				default:
					status = J_SocketStatus.DISCONNECTED;
					break;
			}
			
			_setStatus(status);
			
			if (J_SocketStatus.CONNECTED == status)
			{
				// Starts the receive chain on every CONNECTED report, even when _setStatus treated
				// it as a repeat.
				_client.ReceiveDataAsync(    _onCrestronSocketReceive     );				
			}
		}
		
		// Handle data received from the SERVER
		void _onCrestronSocketReceive(TCPClient myTCPClient, int numberOfBytesReceived)
		{
			// A zero count ends the chain because no new receive is issued, so reception resumes
			// only after another CONNECTED status.
			if (numberOfBytesReceived > 0)
			{
				DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);

				// Copies only this read's bytes, so listeners get an array sized to the data and
				// not the whole buffer.
				byte[] incomingData = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
				try 
				{	
					Raise_RX(this, incomingData );
					if (onReceivedFromNetwork != null)
					{
						onReceivedFromNetwork(incomingData);
					}
				}
				catch (Exception e) 
				{
					// Listener exceptions are logged so the re-arm below still runs.
					DBG.e("Raise ex: " + e.ToString());
				}				
				// MUST do a receive after each callback - this is by design...
				myTCPClient.ReceiveDataAsync(_onCrestronSocketReceive);				
			}
		}
		
		// Handle the result after a far end has data with us
		void _onCrestronSocketSend(TCPClient myTCPClient, int numberOfBytesSent)
		{
			DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
			Raise_TX(this, numberOfBytesSent);
		}
#endregion

		private void _setStatus(J_SocketStatus status) 
		{ 
			if (_lastStatus == status) 
			{ 
				DBG.v("Ignoring already reported connection status: " + status);
			}
			else {
				DBG.d("Socket connection status changed from " + _lastStatus + " to " + status);
				_lastStatus = status;

				// Let our client know	
				Raise_SocketStatusChange(this, status);
				
				// The bool form skips CONNECTING and maps CONNECTED to true and DISCONNECTED to
				// false.
				if ( onConnectionStatusChanged != null && status != J_SocketStatus.CONNECTING ) 
				{
					onConnectionStatusChanged( status == J_SocketStatus.CONNECTED);
				}
			}
			
		}
		
		public override string ToString()
		{
			string h =  base.ToString() + "#" + GetHashCode().ToString("X8");
			if (IsConnected)
			{
				return h + ": " + this.LocalAddress + " is connected to " + this.RemoteAddress + ":" + this.Port;
			}
			return h + ": Not Connected";
		}
	}
}
