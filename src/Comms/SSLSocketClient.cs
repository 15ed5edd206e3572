/*
 * Runs a TLS client connection over Crestron's SecureTCPClient and turns its callbacks into this
 * library's socket events. Initialise stores the host, port and buffer size, and Connect uses them
 * to create the client through ConnectTo. On a later call, Connect just asks the existing client
 * to connect again. The status callback maps Crestron states to J_SocketStatus and raises both
 * status events. When the link is up it starts a receive loop that hands each chunk to the RX
 * listeners and re-arms itself. On any state other than connected or waiting it disposes the
 * client and sets it to null, so the next connect builds a new one.
 */
using System;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp;
using System.Linq;
using Janus.Debug;

namespace Janus.Comms
{
	/// <summary>
	/// Encapsulates an SSL Socket capable of sending and receiving TCPIP
	/// data.  This is a client type of TCPIP connection
	/// </summary>
	class SSLSocketClient : Socket, SocketClient, CommsInterface, IDisposable
	{
        private static readonly Debug.Debug DBG = new Debug.Debug(typeof(SSLSocketClient).FullName);

		/// <summary>
		/// Stays null until ConnectTo creates it, and goes back to null when the status handler
		/// sees a disconnect.
		/// </summary>
		private SecureTCPClient _client = null;

		private string _host;

		private int _port;

		private int _bufferSize;

        /// <summary>
        /// Default constructor
        /// </summary>
        public SSLSocketClient()
		{
		}

        /// <summary>
        /// Only records the parameters; nothing connects until Connect is called.
        /// </summary>
        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }

        /// <summary>
        /// Dispose the socket.
        /// </summary>
        public void Dispose()
        {
            if (_client != null)
            {
                _client.DisconnectFromServer();
                // Checked again because the status handler sets _client to null when it sees a
                // disconnect. Dispose itself never clears the field; ConnectTo does that
                // afterwards.
                if (_client != null)
                    _client.Dispose();
            }
        }

        /// <summary>
        /// True if the Crestron Socket is connected to a remote host
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Both conditions are needed: no client at all counts as not connected.
                return _client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
            }
        }

        /// <summary>
        /// The TCP Port Number
        /// </summary>
        public int Port
        {
            get
            {
                if (_client != null)
                    return _client.PortNumber;
                return 0;
            }
        }

        public string RemoteAddress
        {
            get
            {
                if (_client != null)
                    return _client.AddressClientConnectedTo;
                return "0.0.0.0";
            }
        }

        public string LocalAddress
        {
            get { return "1.2.3.4"; }
        }

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        /// <summary>
        /// Connect the socket, using the initialised host, port and buffer size if not already connected.
        /// </summary>
        public void Connect()
        {
            // With no client yet, the stored host, port and buffer size are used to create one.
            if (_client == null)
            {
                ConnectTo(_host, _port, _bufferSize);
                return;
            }

            // Crestron doesn't seem to notice if the socket has been disconnected and it will continue to
            // say that it is connected even though it is not.  Thus just asking it to connect again is the only
            // way to find out.
            _client.ConnectToServerAsync(t => { });
        }

        /// <summary>
        /// Connect the socket to the given parameters.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="bufferSize"></param>
        public override void ConnectTo(string host, int port, int bufferSize)
        {
            DBG.d("SSL Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            // Only a changed host or port replaces the client; a changed buffer size alone keeps
            // the existing client and its original buffer.
            if (_client != null && (host != _host || port != _port))
            {
                Dispose(); // a new address takes a new client
                _client = null;
            }
            _host = host;
            _port = port;
            if (_client == null)
            {
                _client = new SecureTCPClient (host, port, bufferSize);
                // The handler is attached before the first connect so the status changes caused by
                // that connect are seen.
                _client.SocketStatusChange += _onCrestronSocketChange;
                _client.DisconnectFromServer();
                _client.ConnectToServerAsync(t=> { });
            }
            else
            {
                // An existing client at the same address is disconnected and then asked to connect
                // again.
                _client.DisconnectFromServer();
                if (_client != null)
                    _client.ConnectToServerAsync(t => { });
                else
                    ConnectTo(host, port, bufferSize); // the disconnect disposed and released the client
            }
        }


        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect()
        {
            DBG.d("Disconnecting: " + this.RemoteAddress + ":" + this.Port);
            if (_client != null)
                _client.DisconnectFromServer();

            // DISCONNECTED and false are raised even when there was no client. The status handler
            // may raise its own disconnect event as well.
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
            if (onConnectionStatusChanged != null)
                onConnectionStatusChanged(false);
        }
        
        public override void SendData(byte[] theData)
        {
            int bytesSent = 0;

            DBG.d("Attempting synchronous send of " + theData.Length + " bytes");
            // Requires ConnectTo to have created _client first.
            SocketErrorCodes isStatus = (_client.SendData(theData, theData.Length));
            if (isStatus == SocketErrorCodes.SOCKET_OK)
            {
                // The count is all or nothing: the full length on SOCKET_OK, otherwise 0.
                bytesSent = theData.Length;
            }
            else
            {
                DBG.w(string.Format("Synchronous send error {0}", isStatus));
            }

            DBG.d("Synchronous sent " + bytesSent + " bytes");
            Raise_TX(this, bytesSent);
        }

        public override void SendDataASync(byte[] theData)
        {
            bool transmitted = true;
            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");

            // On success, TX is raised later by _onCrestronSocketSend with the sent count. Only an
            // immediate failure raises TX with 0 here.
            SocketErrorCodes isStatus = (_client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend));
            if (isStatus != SocketErrorCodes.SOCKET_OK)
            {
                transmitted = false;
            }

            if (!transmitted)
            {
                DBG.d("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }

        #region ISocket Members

        /// <summary>
        /// Process the change in status for the underlying client socket
        /// </summary>
        /// <param name="myTCPClient"></param>
        /// <param name="clientSocketStatus"></param>
        private void _onCrestronSocketChange(SecureTCPClient myTCPClient, SocketStatus clientSocketStatus)
        {
            bool isOnline = false;
            Socket.J_SocketStatus sockStatus;

            DBG.d("_onCrestronSocketChange() - " + clientSocketStatus);

            if (clientSocketStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                sockStatus = J_SocketStatus.CONNECTED;
                isOnline = true;
            }
            else if (clientSocketStatus == SocketStatus.SOCKET_STATUS_WAITING)
            {
                sockStatus = J_SocketStatus.CONNECTING;
            }
            else
            {
                sockStatus = J_SocketStatus.DISCONNECTED;
                // Any state other than connected or waiting, including errors, releases the
                // client, so IsConnected, Port and RemoteAddress fall back to their defaults.
                _client.Dispose();
                _client = null;
            }

            Raise_SocketStatusChange(this, sockStatus);
            if (onConnectionStatusChanged != null)
                onConnectionStatusChanged(isOnline);

            // The receive loop starts only after listeners have been told the link is up.
            if (J_SocketStatus.CONNECTED == sockStatus)
            {
                _client.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        private void _onCrestronSocketReceive(SecureTCPClient myTCPClient, int numberOfBytesReceived)
        {
            // A count of zero or less ends the receive loop, because it is not re-armed.
            if (numberOfBytesReceived > 0)
            {
                DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);
                // Copies just the received count, so listeners get an array whose length matches
                // the data.
                byte[] bs = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

                // Listener exceptions are caught and logged so that the receive loop below is
                // always re-armed.
                try
                {
                    Raise_RX(this, bs);
                    if (onReceivedFromNetwork != null)
                        onReceivedFromNetwork(bs);
                }
                catch (Exception e)
                {
                    DBG.e("Raise ex: " + e);
                }

                myTCPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        private void _onCrestronSocketSend(SecureTCPClient myTCPClient, int numberOfBytesSent)
        {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }

        #endregion

        public override string ToString()
        {
            String rval;
            if (IsConnected)
                rval = LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            else
                rval = "Not Connected";
            return rval;
        }
    }
}
