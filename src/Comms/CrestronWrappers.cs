/*
 * Declares the communication contracts shared across the comms layer. A byte-stream connection
 * offers connect, disconnect and send, with events for status changes and received data. An HTTP
 * variant sends requests with a timeout and reports responses or errors through events. A socket
 * client adds host and port connection targets and asynchronous sending. The delegates define the
 * event signatures these interfaces raise.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    public interface CommsInterface : IDisposable
    {
        void Connect();
        void Disconnect();
        bool IsConnected { get; }

        void SendData(byte[] data);

        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
    }

    public delegate void ConnectionStatusChangedEventHandler(bool isConnected);
    public delegate void ReceivedFromNetworkEventHandler(byte[] data);
    public delegate void ReceivedFromHTTPEventHandler(HTTPResp response);
    /// <summary>
    /// Passes the originating request along with the status code and body, so a handler can tell
    /// which request failed.
    /// </summary>
    public delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);

    internal delegate void PrintDebug(string str);
    internal delegate void StringParamDelegate(SimplSharpString str);

    public interface HTTPResp
    {
        /// <summary>
        /// Links a response back to the request that produced it.
        /// </summary>
        HTTPReq Request { get; }

        int StatusCode { get; }
        string StatusMessage { get; }
        Dictionary<string, string> Headers { get; }

        byte[] getBytes();
        string getBody();
    }

    public partial interface HttpCommsInterface
    {
        void Connect();
        void Disconnect();
        bool IsConnected { get; }

        void SendRequest(HTTPReq request, int timeout);

        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromHTTPEventHandler onReceivedFromServer;
        event ErrorFromHTTPEventHandler onReceivedHttpError;
    }

    internal interface SocketClient : CommsInterface, IDisposable 
    {
        void            SendDataASync   (byte[] theData);

        /// <summary>
        /// The two overloads differ only in whether a buffer size is given.
        /// </summary>
        void ConnectTo(string host, int port, int bufferSize);
        void ConnectTo(string host, int port);

        int     Port            { get; }
        string  RemoteAddress   { get; }
        string  LocalAddress    { get; }

        event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;
        event Socket.J_SocketRXEventHandler DataRX;
        event Socket.J_SocketTXEventHandler DataTX;
    }
}
