using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Janus.Debug;

namespace Janus.Comms
{
    /// <summary>
    /// Client WebSocket over either the plain or the SSL socket client. It works in two phases: the
    /// HTTP upgrade is handled by the pre_negotiated_* callbacks, then frames are handled by RX, TX
    /// and ConnectionChange. Only one set of callbacks is registered at a time.
    /// </summary>
    class WebSocket : Socket, CommsInterface, IDisposable
    {
        // Debug object used for logging
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(WebSocket).FullName);

        // ConnectionStatus event handler
        private ConnectionStatusChangedEventHandler _onConnectionStatusChanged;
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged
        {
            // Synchronized accessors lock on the instance, so concurrent subscribers cannot lose
            // each other's handlers.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _onConnectionStatusChanged += (value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _onConnectionStatusChanged -= (value);
            }
        }

        // ReceivedFromNetwork event handler
        private ReceivedFromNetworkEventHandler _onReceivedFromNetwork;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _onReceivedFromNetwork += (value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _onReceivedFromNetwork -= (value);
            }
        }

        // The low level TCP socket
        private TCPSocketClient _tcpClient;
        
        // The low level SSL socket
        private SSLSocketClient _sslClient;

        // List of headers we want to send as part of the upgrade request
        private Dictionary<string, string> _customUpgradeHeaders;

        // The main buffer
        private byte[] _rxBuffer;

        // The secondary buffer used to store fully parsed data
        private byte[] _secondaryBuffer;

        // The packet we are going to send on to the application
        private byte[] _fullyParsedData;

        // Current pos in the main buffer
        private int _posInBuffer;

        // Current pos in the secondary buffer
        private int _posInSecondaryBuffer;

        // String we are going to use to store data we receive during the upgrade negotiation
        private String _preNegotiatedBuffer = "";

        // Host we are connected to
        private string _host;

        // Port we are connected to
        private int _port;

        // The size of the buffer we are using
        private int _bufferSize;

        private string _path = "";

        // Should we be using SSL
        private bool _ssl;

        // Have we registered our prenegotiation callbacks
        private bool _prenegotiatedCallbacksRegistered;

        // Have we registered our websocket callbacks
        private bool _websocketCallbacksRegistered;

        // WebSocketOnPong event handler
        public delegate void J_WebSocketOnPongEventHandler(Socket j_Socket);
        private event J_WebSocketOnPongEventHandler _OnPong;
        public event J_WebSocketOnPongEventHandler OnPong
        {
            add
            {
                try
                {
                    // The same lock is held while OnPong is raised, so handlers cannot be added or
                    // removed during a raise.
                    _webSocketOnPongEventHandler_Lock.Lock();
                    _OnPong += value;
                }
                finally
                {
                    _webSocketOnPongEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    _webSocketOnPongEventHandler_Lock.Lock();
                    _OnPong -= value;
                }
                finally
                {
                    _webSocketOnPongEventHandler_Lock.Unlock();
                }
            }
        }
        private Janus.Utils.Sync _webSocketOnPongEventHandler_Lock = new Janus.Utils.Sync();

        private byte[] headerBytes = new byte[36];

        /// <summary>
        ///     Default constructor
        /// </summary>
        public WebSocket()
        {
            _tcpClient = new TCPSocketClient();
            _sslClient = new SSLSocketClient();
            _customUpgradeHeaders = new Dictionary<string, string>();
        }

        public void Dispose() 
        {
            if (null != _tcpClient)
            {
                _tcpClient.Disconnect();
                _tcpClient.Dispose();
            }
            if (null != _sslClient)
            {
                _sslClient.Disconnect();
                _sslClient.Dispose();
            }
        }

        /// <summary>
        /// Change this only while disconnected. Callbacks are registered on whichever client the
        /// flag selects at that moment, and deregistration targets whichever client it selects
        /// later.
        /// </summary>
        public bool SSL
        {
            set { _ssl = value; }
            get { return _ssl; }
        }

        /// <summary>
        ///     Property returning the connection status of the correct low level socket (ssl or non-ssl)
        /// </summary>
        public bool IsConnected
        {
            get { return (null != TcpClient) && (TcpClient.IsConnected); }
        }

        /// <summary>
        ///     Property returning the connected port of the correct low level socket (ssl or non-ssl)
        /// </summary>
        public int Port
        {
            get {
                if (null != TcpClient)
                {
                    return TcpClient.Port;
                } else {
                    return 0;
                }
            }
        }

        /// <summary>
        ///     Property returning the endpoint address for the correct low level socket (ssl or non-ssl)
        /// </summary>
        public string RemoteAddress
        {
            get {
                if (null != TcpClient) { 
                    return TcpClient.RemoteAddress;
                } else  {
                    return "0.0.0.0";
                }
            }
        }

        /// <summary>
        ///     Property returning the local address of the correct low level socket (ssl or non-ssl)
        /// </summary>
        public string LocalAddress
        {
            get {
                if (null != TcpClient) {
                    return TcpClient.LocalAddress;
                } else {
                    return "0.0.0.0";
                }
            }
        }

        /// <summary>
        ///     Method used to initialise the WebSocket
        /// </summary>
        /// <param name="host">components remote address to connect to</param>
        /// <param name="port">components remote port to connect to</param>
        /// <param name="bufferSize">size of incoming and outgoing buffers</param>
        /// <param name="path">path to upgrade to a WebSocket on</param>
        public void Initialise(string host, int port, int bufferSize, string path)
        {
            DBG.i("Initialise ip = " + host + " port = " + port);

            _host = host;
            _port = port;
            _bufferSize = bufferSize;
            _path = path;
        }

        /// <summary>
        ///     Used to receive notifications of low level socket status changes during the upgrade negotiation (i.e as a listen socket)
        /// </summary>
        /// <param name="j_Socket">reference to low level socket</param>
        /// <param name="clientSocketStatus">socket status code</param>
        private void pre_negotiated_ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
        {
            DBG.d("Pre negotiated ConnectionChange: " + clientSocketStatus);

            if (J_SocketStatus.CONNECTED == clientSocketStatus)
            {
                // The Host header uses the connected socket's remote address and port, not the
                // host string given to Initialise.
                String upgradeRequest = "GET " + _path + " HTTP/1.1\r\n";

                // Build the path/host/port into the upgrade request
                upgradeRequest += ("Host: " + RemoteAddress + ":" + Port + "\r\n");

                // Required upgrade header
                upgradeRequest += ("Upgrade: websocket\r\n");

                // Required upgrade header
                upgradeRequest += ("Connection: Upgrade\r\n");

                // 16 base64 encoded random bytes
                byte[] buf = new byte[16];
                // The key only has to be 16 random bytes, which encode to 24 base64 characters.
                System.Random rnd = new System.Random();
                for (int n = 0; n < 16; n++)
                {
                    buf[n] = (byte)rnd.Next(0, 256);
                }
                upgradeRequest += ("Sec-WebSocket-Key: " + Convert.ToBase64String(buf) + "\r\n");

                // Required upgrade header
                upgradeRequest += ("Origin: " + "null" + "\r\n");

                // The latest RFC6455 version of the websocket protocol
                upgradeRequest += ("Sec-WebSocket-Version: 13\r\n");

                // Add in any other headers
                foreach (KeyValuePair<string, string> header in _customUpgradeHeaders)
                {
                    // Custom headers go after the required ones and before the blank line that
                    // ends the request.
                    upgradeRequest += (header.Key + ": " + header.Value + "\r\n");
                }

                // Cache headers
                upgradeRequest += ("Cache-Control: no cache\r\n");

                // Finalize with a characters return
                upgradeRequest += ("\r\n");

                DBG.v("Upgrade Request: \r\n" + upgradeRequest);

                // Make sure the receive buffer is clean
                System.Array.Clear(_rxBuffer, 0, _rxBuffer.Length);

                // Actually send the request
                TcpClient.SendData(System.Text.Encoding.ASCII.GetBytes(upgradeRequest));
            }
            else {
                // Raise out onSocketStatusChange
                Raise_SocketStatusChange(this, clientSocketStatus);

                // If we have been disconnetced
                if (J_SocketStatus.DISCONNECTED == clientSocketStatus) {
                    DBG.v("Pre negotiated ConnectionChange, unregister on disconnected");

                    // Deregister prenegotiated callbacks
                    _deregisterPrenegotiatedCallbacks();

                    // Raise our onConnectionStatusChanged event
                    if (null != _onConnectionStatusChanged)
                    {
                        _onConnectionStatusChanged(false);
                    }
                }
            }
        }

        /// <summary>
        ///     Used to receive data on the low level socket during the upgrade negotiation
        /// </summary>
        /// <param name="j_Socket">reference to low level socket</param>
        /// <param name="theData">data received</param>
        private void pre_negotiated_RX(Socket j_Socket, byte[] theData)
        {
            // The response can arrive across several chunks, so text is accumulated until the
            // blank line appears. ASCII maps one byte to one char, so string indices equal byte
            // offsets.
            _preNegotiatedBuffer += System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length);

            // Does our buffer container a full response?
            if (true == _preNegotiatedBuffer.Contains("\r\n\r\n"))
            {
                DBG.v("Upgrade Response: \r\n" + _preNegotiatedBuffer);

                // Where this chunk's bytes after the response start: frames may follow it in the same chunk
                int rest = _preNegotiatedBuffer.IndexOf("\r\n\r\n") + 4 - (_preNegotiatedBuffer.Length - theData.Length);

                // Basic check that our upgrade request worked
                DBG.v("Upgrade response, deregister prenegotiated callbacks");
                // The status line must start the response at index 0. Any other reply is treated
                // as a failed upgrade.
                if (0 == _preNegotiatedBuffer.IndexOf("HTTP/1.1 101 Switching Protocols"))
                {
                    DBG.v("Upgrade response, register main callbacks");

                    // Deregister prenegotiated callbacks
                    _deregisterPrenegotiatedCallbacks();

                    // Register websocket callbacks
                    _registerWebSocketCallbacks();

                    // Raise our onSocketStatusChange in a CONNECTED state
                    Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);

                    // Raise our onConnectionStatusChanged event
                    if (null != _onConnectionStatusChanged)
                    {
                        _onConnectionStatusChanged(true);
                    }

                    // Leftover bytes are passed straight to RX after registration, so frames that
                    // came with the response are not lost.
                    if (rest < theData.Length)
                    {
                        byte[] frames = new byte[theData.Length - rest];
                        Array.Copy(theData, rest, frames, 0, frames.Length);
                        RX(j_Socket, frames);
                    }
                }
                else { 
                    // Actually disconnect the socket, which raises our onConnectionStatusChanged event
                    DisconnectSocket();

                    // Raise our onSocketStatusChange in a DISCONNECTED state
                    Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
                }

                // Clear our buffer
                _preNegotiatedBuffer = "";
            }
        }

        /// <summary>
        ///     Used to receive notifications of data sent on the low level socket during the upgrade negotiation
        /// </summary>
        /// <param name="j_Socket">reference to the low level socket</param>
        /// <param name="numberOfBytes">number of bytes sent</param>
        private void pre_negotiated_TX(Socket j_Socket, int numberOfBytes)
        {
            DBG.d("Sent: " + numberOfBytes);
        }

        /// <summary>
        /// Deregistering happens before Disconnect. Then a DISCONNECTED status raised by the client
        /// cannot re-enter ConnectionChange and call this method again.
        /// </summary>
        private void DisconnectSocket()
        {
            DBG.d("DisconnectSocket; deregister all client callbacks and disconnect client " + Janus.Debug.Debug.ObjectID(TcpClient));

            // Deregister all callbacks
            _deregisterPrenegotiatedCallbacks();
            _deregisterWebSocketCallbacks();

            // Actually disconnect the socket
            TcpClient.Disconnect();

            // Reset buffer counters
            _posInSecondaryBuffer = _posInBuffer = 0;

            // Clear pre-negotiation buffer
            _preNegotiatedBuffer = "";

            // Raise our onConnectionStatusChanged event
            if (null != _onConnectionStatusChanged)
            {
                _onConnectionStatusChanged(false);
            }
        }

        /// <summary>
        ///     Used to receive post-upgrade negotiation notifications of low level socket status changes
        /// </summary>
        /// <param name="j_Socket">reference to low level socket</param>
        /// <param name="clientSocketStatus">socket status code</param>
        private void ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
        {
            DBG.d("ConnectionChange: " + clientSocketStatus);

            // Raise out onSocketStatusChange
            Raise_SocketStatusChange(this, clientSocketStatus);

            // If we have been disconnetced
            if (J_SocketStatus.DISCONNECTED == clientSocketStatus)
            {
                DisconnectSocket();
            }
        }

        /// <summary>
        ///     Used to receive post-upgrade negotiation data on the low level socket
        /// </summary>
        /// <param name="j_Socket">reference to low level socket</param>
        /// <param name="theData">data received</param>
        private void RX(Socket j_Socket, byte[] theData)
        {
            if (theData.Length > 0)
            {
                DBG.d("Received: " + theData.Length + " bytes");

                try {
                    // Make sure the incoming data fits into the remaining buffer space
                    if (theData.Length > (_rxBuffer.Length - _posInBuffer))
                    {
                        DBG.e("Received data exceeds buffer space, disconnecting");
                        DisconnectSocket();
                        return;
                    }

                    // Copy our data into the buffer
                    Array.Copy(theData, 0, _rxBuffer, _posInBuffer, theData.Length);

                    // Move pos counter along
                    _posInBuffer += theData.Length;

                    // Attempt to actually add some data to the secondary buffer
                    AddDataToSecondBuffer();

                    DBG.v("Bytes in buffer: " + _posInBuffer);

                } catch (Exception e) {
                    DBG.e("Exception doing copy: " + e.ToString());

                    // Something really bad happened above, our buffer is probably irreparable, 
                    // easiest thing to do is terminate our current low level socket connection
                    // and let the upper levels have control to reconnect the low level socket
                    DisconnectSocket();
                }
            }
        }

        /// <summary>
        ///     Used to receive notifications of data sent on the low level socket post-upgrade
        /// </summary>
        /// <param name="j_Socket">reference to the low level socket</param>
        /// <param name="numberOfBytes">number of bytes sent</param>
        private void TX(Socket j_Socket, int numberOfBytes)
        {
            DBG.d("Sent: " + numberOfBytes + " bytes");

            // Raise our event
            Raise_TX(this, numberOfBytes);
        }

        private byte[] ToWebSocketPacket(byte[] theData)
        {
            byte[] lenBytes;
            // Payloads under 126 bytes put the length in the second byte with the mask bit, e.g. 5
            // gives 0x85. Payloads up to 65535 use 0xFE plus a 16-bit big-endian length, e.g. 300
            // gives FE 01 2C. Larger payloads use 0xFF plus a 64-bit length.
            if (theData.Length < 126) {
                lenBytes = new byte[1];
                lenBytes[0] = (byte)(0x80 | theData.Length);
            } else if (theData.Length <= 65535) {
                lenBytes = new byte[3];
                lenBytes[0] = 0xfe;
                lenBytes[1] = (byte)(theData.Length >> 8);
                lenBytes[2] = (byte)(theData.Length & 0xff);
            } else {
                lenBytes = new byte[9];
                lenBytes[0] = 0xff;
                for (int n = 1; n < 9; n++)
                    lenBytes[n] = (byte)((long)theData.Length >> (8 * (8 - n)));
            }

            // Every frame this class sends is masked with a fresh 4-byte key. The length bytes
            // above always set the mask bit to match.
            System.Random rnd = new System.Random();

            // 32bit cycling xor key
            byte[] xorKey = new byte[4];
            for (int n = 0; n < 4; n++)
            {
                xorKey[n] = (byte)rnd.Next(0, 256);
            }

            // Example: a 5-byte payload gives 1 + 1 + 4 + 5 = 11 bytes.
            byte[] wsConstructedData = new byte[1 + lenBytes.Length + xorKey.Length + theData.Length];

            // final fragment - text frame
            wsConstructedData[0] = 0x81;

            int packetIndex = 1;

            for (int i = 0; i < lenBytes.Length; i++)
            {
                wsConstructedData[packetIndex] = lenBytes[i];
                packetIndex++;
            }

            for (int i = 0; i < xorKey.Length; i++)
            {
                wsConstructedData[packetIndex] = xorKey[i];
                packetIndex++;
            }

            for (int i = 0; i < theData.Length; i++)
            {
                wsConstructedData[packetIndex] = (byte)(theData[i] ^ xorKey[i % 4]);
                packetIndex++;
            }

            return wsConstructedData;
        }

        /// <summary>
        /// Parses every complete frame at the start of _rxBuffer. A data frame with FIN is
        /// delivered together with any earlier fragments held in _secondaryBuffer. A data frame
        /// without FIN is appended to _secondaryBuffer. Each consumed frame is slid off the front
        /// of the buffer.
        /// </summary>
        private void AddDataToSecondBuffer()
        {
            byte[] toRet = new byte[0];

            var needsXor = false;

            var parseAgain = false;

            int payloadLength = -1;

            int headerLength = 0;

            do
            {
                DBG.v("ADTSB in loop");

                parseAgain = false;

                if (0 != _posInBuffer)
                {
                    DBG.v("ADTSB _posInBuffer: " + _posInBuffer);

                    // The high nibble of the first byte must be 0 or 8, meaning only FIN may be
                    // set. 0x81 passes, while 0xC1 gives 12 and shows the stream is not at a frame
                    // boundary.
                    if ((0 != (_rxBuffer[0] >> 4)) && (8 != (_rxBuffer[0] >> 4)))
                    {
                        // the above fails if we are lined up incorrectly, we should FIN fragment!
                        DBG.v("ADTSB misaligned");

                        DisconnectSocket();
                        return;
                    }

                    if (_posInBuffer >= 2)
                    {
                        DBG.v("ADTSB more than 2 bytes");

                        if (0x80 == (_rxBuffer[1] & 0x80))
                        {
                            needsXor = true;
                        }

                        // A 7-bit length of 126 or 127 means a 16-bit or 64-bit length follows.
                        payloadLength = _rxBuffer[1] & 0x7f;

                        if (payloadLength < 126)
                        {
                            headerLength = 2;
                        }
                        else if (126 == payloadLength)
                        {
                            if (_posInBuffer >= 4)
                            {
                                // The length is big-endian, e.g. 0x01 0x2C gives 300.
                                payloadLength = (_rxBuffer[2] << 8);
                                payloadLength += _rxBuffer[3];
                                headerLength = 4;
                            }
                        }
                        else if (127 == payloadLength)
                        {
                            if (_posInBuffer >= 10)
                            {
                                long extendedLength = 0;
                                for (int b = 2; b < 10; b++)
                                {
                                    extendedLength = (extendedLength << 8) | _rxBuffer[b];
                                }

                                // The range check comes before the cast to int, so a value with
                                // the top bit set (negative as long) or one larger than the buffer
                                // cannot be truncated into a usable length.
                                if ((extendedLength < 0) || (extendedLength > _rxBuffer.Length))
                                {
                                    DBG.v("ADTSB payload length exceeds buffer");

                                    DisconnectSocket();
                                    return;
                                }

                                payloadLength = (int)extendedLength;
                                headerLength = 10; 
                            }
                        }
                    }

                    if (true == needsXor)
                    {
                        // The masking key follows the length field. Example: a masked 300-byte
                        // frame has a 4 + 4 = 8-byte header.
                        headerLength += 4;
                    }

                    // A frame longer than the buffer could never be completed, so the connection
                    // is dropped. Example: a 1024-byte buffer with a 2-byte header allows at most
                    // 1022 payload bytes.
                    if ((-1 != payloadLength) && ((payloadLength < 0) || (payloadLength > (_rxBuffer.Length - headerLength))))
                    {
                        DBG.v("ADTSB frame length exceeds buffer");

                        DisconnectSocket();
                        return;
                    }

                    DBG.v("ADTSB header len: " + headerLength + " payload len: " + payloadLength);

                    // Parsing waits until header and payload are both fully buffered. Otherwise
                    // the bytes are left for the next RX call.
                    if ((-1 != payloadLength) && (_posInBuffer >= (payloadLength + headerLength)))
                    {
                        DBG.v("ADTSB full payload");

                        byte[] xorKey = new byte[4];

                        if (true == needsXor)
                        {
                            // The key is always the last four header bytes.
                            xorKey[0] = _rxBuffer[headerLength - 4];
                            xorKey[1] = _rxBuffer[headerLength - 3];
                            xorKey[2] = _rxBuffer[headerLength - 2];
                            xorKey[3] = _rxBuffer[headerLength - 1];
                        }
                        
                        // Decode frame
                        int opCode = _rxBuffer[0] & 0x0F;
                        // Opcodes 0, 1 and 2 are treated alike. Opcodes not listed have no case
                        // here, but their frame is still removed from the buffer below.
                        switch (opCode)
                        {
                            case 0x0:
                            case 0x1:
                            case 0x2:
                                {
                                    DBG.v("ADTSB data frame " + (_rxBuffer[0] & 0x0F));

                                    // Data frame
                                    long i = 0;

                                    // With FIN set, the result is the held fragments followed by
                                    // this payload. Example: 20 held bytes and 10 new bytes give a
                                    // 30-byte message.
                                    if ((_rxBuffer[0] & 0x80) == 0x80)
                                    {
                                        toRet = new byte[_posInSecondaryBuffer + payloadLength];

                                        // FIN fragment
                                        if (0 != _posInSecondaryBuffer)
                                        {
                                            for (i = 0; i < _posInSecondaryBuffer; i++)
                                            {
                                                toRet[i] = _secondaryBuffer[i];
                                            }
                                        }

                                        // k continues after the copied fragments, while l restarts
                                        // at 0 so the key lines up with this frame's own payload.
                                        for (long j = headerLength, k = i, l = 0; j < (payloadLength + headerLength); j++, k++, l++)
                                        {
                                            toRet[k] = _rxBuffer[j];
                                            if (true == needsXor)
                                            {
                                                toRet[k] = (byte)(toRet[k] ^ xorKey[(int)(l % 4)]);
                                            }
                                        }

                                        if (0 != _posInSecondaryBuffer)
                                        {
                                            _posInSecondaryBuffer = 0;
                                        }
                                    }
                                    else
                                    {
                                        // Normal fragment
                                        for (long j = headerLength, k = 0; (j < (payloadLength + headerLength)) && (_posInSecondaryBuffer < _secondaryBuffer.Length); j++, k++)
                                        {
                                            _secondaryBuffer[_posInSecondaryBuffer] = _rxBuffer[j];
                                            if (true == needsXor)
                                            {
                                                _secondaryBuffer[_posInSecondaryBuffer] = (byte)(_secondaryBuffer[_posInSecondaryBuffer] ^ xorKey[k % 4]);
                                            }
                                            _posInSecondaryBuffer++;
                                        }
                                    }
                                    break;
                                }

                            case 0x8:
                                {
                                    DBG.v("ADTSB connection close frame");

                                    DisconnectSocket();
                                    return;
                                }

                            case 0x9:
                                {
                                    DBG.v("ADTSB ping frame");

                                    // Got Ping, respond immediately with Pong carrying the ping's data
                                    byte[] ping = new byte[payloadLength];
                                    for (int j = 0; j < payloadLength; j++)
                                        ping[j] = (byte)(_rxBuffer[headerLength + j] ^ xorKey[j % 4]);
                                    byte[] payload = ToWebSocketPacket(ping);
                                    // The pong echoes the ping payload. 0x8A is FIN plus the pong
                                    // opcode.
                                    payload[0] = 0x8A; // final fragment: pong
                                    TcpClient.SendDataASync(payload);
                                    toRet = new byte[0];
                                    break;
                                }

                            case 0xA:
                                {
                                    DBG.v("ADTSB pong frame");

                                    // Got Pong, raise OnPong
                                    try
                                    {
                                        _webSocketOnPongEventHandler_Lock.Lock();
                                        if (null != _OnPong)
                                        {
                                            _OnPong(this);
                                        }
                                    }
                                    finally 
                                    {
                                        _webSocketOnPongEventHandler_Lock.Unlock();
                                    }
                                    toRet = new byte[0];
                                    break;
                                }
                        }   

                        // Slide buffer back
                        int dataStart = (payloadLength + headerLength);
                        DBG.v("ADTSB remove processed message, _posInBuffer: " + _posInBuffer + " packetLen: " + dataStart);
                        // Example: 50 bytes buffered and a 30-byte frame leave 20 bytes, which
                        // move to index 0, and _posInBuffer becomes 20.
                        Array.Copy(_rxBuffer, dataStart, _rxBuffer, 0, _posInBuffer - dataStart);

                        // Move position back appropriately
                        _posInBuffer -= dataStart;

                        if (_posInBuffer != 0)
                        {
                            // Remaining bytes may already hold another complete frame, so the loop
                            // parses again.
                            parseAgain = true;
                        }
                    }
                }

                DBG.v("ADTSB toRet length: " + toRet.Length);

                // Notify above if we have a complete message to send
                if (toRet.Length != 0)
                {
                    // Notify upper level(s)
                    Raise_RX(this, toRet);

                    if (null != _onReceivedFromNetwork)
                    {
                        _onReceivedFromNetwork(toRet);
                    }

                    // Reset our toRet
                    _fullyParsedData = new byte[0];
                }

                // Clear our toRet (invalidate after we have leveled it up and to mute false positives on diag)
                toRet = new byte[0];

            } while (true == parseAgain);
        }
        
        /// <summary>
        ///     Method used to instigate a connection to the remote client as per the JanusSocket interface
        /// </summary>
        public void Connect()
        {
            // Uses the host, port and buffer size stored by Initialise.
            ConnectTo(_host, _port, _bufferSize, _path);
        }

        /// <summary>
        /// Allocates fresh buffers of bufferSize on every call and resets both positions. The
        /// prenegotiated callbacks are registered before the connect, so the CONNECTED status sends
        /// the upgrade request.
        /// </summary>
        public void ConnectTo(string host, int port, int bufferSize, string path)
        {
            // Store because we might need this candidate host during upgrade
            _path = path;

            DBG.d("WEBSOCKET Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            // Make a new buffer
            _rxBuffer = new byte[bufferSize];

            // Make a secondary buffer
            _secondaryBuffer = new byte[bufferSize];

            // Setup the pack counter incase we used this object before
            _posInSecondaryBuffer = _posInBuffer = 0;

            // Actually make the connection
            DBG.d("Register client pre-negotiated callbacks and connect to client");

            // Just in case
            _deregisterWebSocketCallbacks();

            // Register the callbacks we need on the low level client
            _registerPrenegotiatedCallbacks();

            // Connect to the remote client
            TcpClient.ConnectTo(host, port, bufferSize);
        }
        public void ConnectTo(string host, int port, string path)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE, path);
        }
        public override void ConnectTo(string host, int port)
        {
            // A path is needed to build the upgrade request line, so the overloads without one
            // always throw.
            throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
        }
        public override void ConnectTo(string host, int port, int bufferSize)
        {
            throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
        }

        /// <summary>
        ///     Method used to instigate a disconnection to the remote client as per the JanusSocket interface
        /// </summary>
        public override void Disconnect()
        {
            DBG.i("Disconnecting: " + RemoteAddress + ":" + Port);

            // Clear out the upgrade buffer
            _preNegotiatedBuffer = "";

            // Disconnect low level client
            DisconnectSocket();
        }

        /// <summary>
        ///     Method used to instigate sending data to the remote client as per the JanusSocket interface
        /// </summary>
        public override void SendData(byte[] theData)
        {
            DBG.d("To Send:" + System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length));

            TcpClient.SendDataASync(ToWebSocketPacket(theData));
        }

        /// <summary>
        ///     Method used to instigate sending data to the remote client as per the JanusSocket interface
        /// </summary>
        public override void SendDataASync(byte[] theData)
        {
            TcpClient.SendDataASync(ToWebSocketPacket(theData));
        }

        /// <summary>
        ///     Method used to instigate sending a ping to the remote client
        /// </summary>
        public void SendPing()
        {
            byte[] payload = ToWebSocketPacket(System.Text.Encoding.ASCII.GetBytes("PING"));
            // 0x89 is FIN plus the ping opcode. The payload is the four ASCII bytes of "PING".
            payload[0] = 0x89; // final fragment: ping
            TcpClient.SendDataASync(payload);
        }

        public override string ToString()
        {
            if (IsConnected)
            {
                return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            }
            return "Not Connected";
        }

        /// <summary>
        ///     Add a header key-value to the custom upgrade headers
        /// </summary>
        /// <param name="key">header key</param>
        /// <param name="value">header value</param>
        internal void addCustomUpgradeHeader(string key, string value)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key. Headers are sent with
            // the next upgrade request.
            _customUpgradeHeaders.Add(key, value);
        }

        /// <summary>
        ///     Convenience method that returns the correct low level client depending on whether SSL is being used
        /// </summary>
        private SocketClient TcpClient
        {
            // Re-evaluated on every access from the SSL flag, so all uses follow the current flag
            // value.
            get
            {
                if (_ssl)
                {
                    return _sslClient;
                }
                else
                {
                    return _tcpClient;
                }
            }
        }

        /// <summary>
        ///     Registers the callbacks on the low level socket needed during the upgrade negotiation
        /// </summary>
        private void _registerPrenegotiatedCallbacks()
        {
            // The flag stops handlers from being added twice. Removal with a new delegate works
            // because delegates compare equal by target and method.
            if (false == _prenegotiatedCallbacksRegistered)
            {
                TcpClient.SocketStatusChange += new J_SocketStatusChangeEventHandler(pre_negotiated_ConnectionChange);
                TcpClient.DataRX += new J_SocketRXEventHandler(pre_negotiated_RX);
                TcpClient.DataTX += new J_SocketTXEventHandler(pre_negotiated_TX);
                _prenegotiatedCallbacksRegistered = true;
                DBG.v("Prenegotiated callbacks registered on " + Debug.Debug.ObjectID(TcpClient));
            }
        }

        /// <summary>
        ///     De-registers the callbacks on the low level socket needed during the upgrade negotiation
        /// </summary>
        private void _deregisterPrenegotiatedCallbacks()
        {
            if (true == _prenegotiatedCallbacksRegistered)
            {
                TcpClient.SocketStatusChange -= new J_SocketStatusChangeEventHandler(pre_negotiated_ConnectionChange);
                TcpClient.DataRX -= new J_SocketRXEventHandler(pre_negotiated_RX);
                TcpClient.DataTX -= new J_SocketTXEventHandler(pre_negotiated_TX);
                _prenegotiatedCallbacksRegistered = false;
                DBG.v("Prenegotiated callbacks deregistered on " + Debug.Debug.ObjectID(TcpClient));
            }
        }

        /// <summary>
        ///     Registers the callbacks on the low level socket needed post upgrade negotiation
        /// </summary>
        private void _registerWebSocketCallbacks()
        {
            if (false == _websocketCallbacksRegistered)
            {
                TcpClient.SocketStatusChange += new J_SocketStatusChangeEventHandler(ConnectionChange);
                TcpClient.DataRX += new J_SocketRXEventHandler(RX);
                TcpClient.DataTX += new J_SocketTXEventHandler(TX);
                _websocketCallbacksRegistered = true;
                DBG.v("WebSocket callbacks registered on " + Debug.Debug.ObjectID(TcpClient));
            }
        }

        /// <summary>
        ///     De-registers the callbacks on the low level socket needed post upgrade negotiation
        /// </summary>
        private void _deregisterWebSocketCallbacks()
        {
            if (true == _websocketCallbacksRegistered)
            {
                TcpClient.SocketStatusChange -= new J_SocketStatusChangeEventHandler(ConnectionChange);
                TcpClient.DataRX -= new J_SocketRXEventHandler(RX);
                TcpClient.DataTX -= new J_SocketTXEventHandler(TX);
                _websocketCallbacksRegistered = false;
                DBG.v("WebSocket callbacks deregistered on " + Debug.Debug.ObjectID(TcpClient));
            }
        }
    }
}
