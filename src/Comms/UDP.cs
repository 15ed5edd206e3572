using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

using Janus.Debug;

namespace Janus.Comms
{
    /// <summary>
    /// Class that provides a standard interface to the Crestron UDP sockets
    /// </summary>
    sealed class UDP : Socket
    {
        // Debug object used for logging
        private static readonly Debug.Debug DBG = new Debug.Debug(typeof (UDP).FullName);

        private UDPServer _client;

        /// <summary>
        /// Default constructor
        /// </summary>
        public UDP() { }

        /// <summary>
        /// Disconnect runs first so listeners always get DISCONNECTED, even if the server was never
        /// enabled.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            if (null != _client)
            {
                _client.Dispose();
            }
        }

        /// <summary>
        /// Determines whether this instance is connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return (null != _client) && (SocketStatus.SOCKET_STATUS_CONNECTED == _client.ServerStatus);
            }
        }

        /// <summary>
        /// Property returning the connected port
        /// </summary>
        public int Port
        {
            get { return (null != _client) ? _client.PortNumber : 0; }
        }

        /// <summary>
        /// Property returning the endpoint address
        /// </summary>
        public string RemoteAddress
        {
            get { return (null != _client) ? _client.AddressToAcceptConnectionFrom : "0.0.0.0"; }
        }

        /// <summary>
        /// Property returning the local address
        /// </summary>
        public string LocalAddress
        {
            get { return (null != _client) ? _client.IPAddressLastMessageReceivedFrom : "0.0.0.0"; }
        }

        private void SetLocalEndPoint()
        {
        }

        public override void ConnectTo(string host, int port, int bufferSize)
        {
            DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            // Any previous server is disposed before being replaced, so repeated ConnectTo calls
            // never keep two instances alive.
            if (null != _client)
            {
                _client.Dispose();
            }
            _client = new UDPServer(host, port, bufferSize);

            // On failure no receive is armed and listeners see DISCONNECTED; the failed server
            // stays in _client, so IsConnected reads its status.
            if (SocketErrorCodes.SOCKET_OK != _client.EnableUDPServer())
            {
                Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
                return;
            }

            // Receiving is armed only after the server is enabled; each receive callback re-arms
            // it for the next packet.
            _client.ReceiveDataAsync(_onCrestronSocketReceive);

            Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
        }
        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        /// <summary>
        /// Raises DISCONNECTED unconditionally, even when never connected; _client is kept so a
        /// later Dispose or ConnectTo can release it.
        /// </summary>
        public override void Disconnect()
        {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);

            if (null != _client)
            {
                _client.DisableUDPServer();
            }

            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
        }

        /// <summary>
        /// Method used to send data to the remote device over TCP/UDP
        /// </summary>
        /// <param name="theData"></param>
        public override void SendData(byte[] theData)
        {
            // Attempt to send synchronously
            int bytesSent = 0;
            // Success reports the full array length as sent; any error code reports 0.
            SocketErrorCodes responseCode = _client.SendData(theData, theData.Length);
            if (responseCode == SocketErrorCodes.SOCKET_OK)
            {
                bytesSent = theData.Length;
            }
            else
            {
                DBG.e("UDP Error: " + responseCode);
            }

            DBG.d("Synchronous sent " + bytesSent + " bytes");

            // Raise an event even if nothing was sent to facilitate error detection higher up the stack
            Raise_TX(this, bytesSent);
        }

        /// <summary>
        /// Method used to send data to the remote device over TCP/UDP
        /// </summary>
        /// <param name="theData"></param>
        public override void SendDataASync(byte[] theData)
        {
            bool result = true;

            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");

            SocketErrorCodes responseCode = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            // Code 15 is accepted alongside SOCKET_OK. On acceptance the TX event comes later from
            // _onCrestronSocketSend; otherwise a zero-byte TX is raised here.
            if (SocketErrorCodes.SOCKET_OK != responseCode  && 
                (SocketErrorCodes)15 != responseCode)
            {
                result = false;
                DBG.w("Asynchronous send failed " + responseCode);
            }

            if (false == result)
            {
                DBG.w("Asynchronous send failed");

                // Raise an event even if there is no data to facilitate error detection higher up the stack
                Raise_TX(this, 0);
            }
        }

        /// <summary>
        /// Registered CrestronSocket callback to notify the socket has received data
        /// </summary>
        /// <param name="myUDPClient">Instance of Crestron UDP socket</param>
        /// <param name="numberOfBytesReceived">Amount of data received in bytes</param>
        private void _onCrestronSocketReceive(global::Crestron.SimplSharp.CrestronSockets.UDPServer myUDPClient, int numberOfBytesReceived)
        {
            // Only the first numberOfBytesReceived bytes of the shared buffer belong to this
            // packet. A count of zero or less does not re-arm receiving, so reception stops until
            // the next ConnectTo.
            if (numberOfBytesReceived > 0)
            {
                // Turn the CrestronBuffer into a byte array. Buffer.Take() returns an IEnumerable<byte>.
                byte[] receivedData = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

                // Processing continues
                Raise_RX(this, receivedData);

                // Start receiveing for new packet arriving
                myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        /// <summary>
        /// Registered CrestronSocket callback to indicate the amount of data sent(0 = nothing, 'X' = x bytes)
        /// </summary>
        /// <param name="myUDPClient">Instance of Crestron UDP socket</param>
        /// <param name="numberOfBytesSent">Amount of data actually sent in bytes</param>
        private void _onCrestronSocketSend(global::Crestron.SimplSharp.CrestronSockets.UDPServer myUDPClient, int numberOfBytesSent)
        {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");

            Raise_TX(this, numberOfBytesSent);
        }

        public override string ToString()
        {
            if (IsConnected)
            {
                return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            }
            return "Not Connected";
        }
    }
}
