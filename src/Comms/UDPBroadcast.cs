using System.Linq;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;

namespace Janus.Comms
{
    /// <summary>
    /// UDP endpoint on a UDPServer. Here "connected" means the server is enabled and receiving.
    /// </summary>
    internal sealed class UDPBroadcast : Socket
    {
        private static readonly Debug.Debug DBG = new Debug.Debug(typeof (UDP).FullName);
        private UDPServer _client;

        public UDPBroadcast()
        {
        }

        public void Dispose()
        {
            // Disconnect raises DISCONNECTED even if ConnectTo was never called.
            Disconnect();
            if(_client != null)
            {
                _client.Dispose();
            }
        }

        public bool IsConnected
        {
            get
            {
                return _client != null && _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
            }
        }

        public int Port
        {
            get
            {
                return _client != null ? _client.PortNumber : 0;
            }
        }

        public string RemoteAddress
        {
            get
            {
                return _client != null ? _client.AddressToAcceptConnectionFrom : "0.0.0.0";
            }
        }

        public string LocalAddress
        {
            get
            {
                return _client != null ? _client.IPAddressLastMessageReceivedFrom : "0.0.0.0";
            }
        }

        public override void ConnectTo(string host, int port, int bufferSize)
        {
            DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
            // Every ConnectTo replaces the server, even for the same host and port.
            if (_client != null)
            {
                _client.Dispose();
            }
            _client = new UDPServer(host, port, bufferSize);
            // If enabling fails, _client keeps the new but disabled server, DISCONNECTED is raised
            // and receiving is not armed.
            if (SocketErrorCodes.SOCKET_OK != _client.EnableUDPServer())
            {
                Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
                return;
            }
            // Receiving is armed before CONNECTED is raised, so data that arrives while listeners
            // handle the status event is not missed.
            _client.ReceiveDataAsync(_onCrestronSocketReceive);
            Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
        }

        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect()
        {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
            if(_client != null)
            {
                _client.DisableUDPServer();
            }
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
        }

        #region SocketDataTransfer implementation

        public override void SendData(byte[] theData)
        {
            int sent = 0;
            // Needs a prior ConnectTo; _client is null until then.
            SocketErrorCodes sendResult = _client.SendData(theData, theData.Length);
            if(sendResult == SocketErrorCodes.SOCKET_OK)
            {
                sent = theData.Length;
            }
            else
            {
                DBG.e("UDP Error: " + sendResult);
            }
            DBG.d("Synchronous sent " + sent + " bytes");
            Raise_TX(this, sent);
        }

        public override void SendDataASync(byte[] theData)
        {
            bool result = true;

            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
            SocketErrorCodes sendResult = _client.SendDataAsync(theData,
                theData.Length,
                _onCrestronSocketSend);

            // A pending result counts as accepted. The byte count then arrives through
            // _onCrestronSocketSend.
            if(sendResult != SocketErrorCodes.SOCKET_OK &&
               SocketErrorCodes.SOCKET_OPERATION_PENDING != sendResult)
            {
                result = false;
                DBG.w("Asynchronous send failed " + sendResult);
            }

            if(!result)
            {
                DBG.w("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }

        private void _onCrestronSocketReceive(UDPServer myUDPClient, int numberOfBytesReceived)
        {
            // A zero-byte callback stops the receive loop. An exception from a DataRX handler
            // propagates out and skips the re-arm below.
            if(numberOfBytesReceived > 0)
            {
                byte[] data = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
                Raise_RX(this, data);

                myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        private void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent)
        {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }
        #endregion

        public override string ToString()
        {
            if(IsConnected)
            {
                return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            }
            return "Not Connected";
        }
    }
}
