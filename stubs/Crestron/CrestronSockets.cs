// Stand-in for the Crestron SIMPL# SDK (Crestron.SimplSharp.CrestronSockets), which only exists on a Crestron processor.
// It does real TCP, TLS and UDP on this machine by handing on to .NET's sockets.
// JANUS_UDP_ADDRESS_MAP ("from=to[,from=to]") sends UDP meant for one address to another, e.g. a multicast group to loopback.
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_WAITING,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_BROKEN_REMOTELY,
        SOCKET_STATUS_BROKEN_LOCALLY
    }

    public enum SocketErrorCodes
    {
        SOCKET_OK = 0,
        SOCKET_NOT_CONNECTED = 1,
        SOCKET_OPERATION_PENDING = 15
    }

    /// <summary>A TCP client as the processor has it: connects in the background and reports its status.</summary>
    public abstract class StreamClient<T> : IDisposable where T : StreamClient<T>
    {
        public delegate void SocketStatusChangeEventHandler(T client, SocketStatus status);

        public event SocketStatusChangeEventHandler SocketStatusChange;

        private readonly object _sync = new object();
        private readonly object _writeSync = new object();
        private Task _sending = Task.CompletedTask;
        private readonly string _host;
        private TcpClient _tcp;
        private System.IO.Stream _stream;
        private bool _disposed;

        protected StreamClient(string host, int port, int bufferSize)
        {
            _host = host;
            PortNumber = port;
            IncomingDataBuffer = new byte[bufferSize];
            ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        }

        public SocketStatus ClientStatus { get; private set; }

        public int PortNumber { get; private set; }

        public string AddressClientConnectedTo { get; private set; }

        public byte[] IncomingDataBuffer { get; private set; }

        /// <summary>The stream to talk over: plain TCP, or TLS over it.</summary>
        protected abstract System.IO.Stream OpenStream(NetworkStream network, string host);

        private void SetStatus(SocketStatus status)
        {
            if (ClientStatus == status)
                return;
            ClientStatus = status;
            if (SocketStatusChange != null)
                SocketStatusChange((T)this, status);
        }

        public SocketErrorCodes ConnectToServerAsync(Action<T> callback)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
            lock (_sync)
            {
                if (ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
                    return SocketErrorCodes.SOCKET_OK;
                if (ClientStatus == SocketStatus.SOCKET_STATUS_WAITING)
                    return SocketErrorCodes.SOCKET_OPERATION_PENDING;
                ClientStatus = SocketStatus.SOCKET_STATUS_WAITING;
            }
            Task.Run(() =>
            {
                var tcp = new TcpClient();
                try
                {
                    tcp.Connect(_host, PortNumber);
                    System.IO.Stream stream = OpenStream(tcp.GetStream(), _host);
                    lock (_sync)
                    {
                        _tcp = tcp;
                        _stream = stream;
                        IPAddress address = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address;
                        AddressClientConnectedTo = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
                    }
                    SetStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
                }
                catch (Exception)
                {
                    tcp.Dispose();
                    SetStatus(SocketStatus.SOCKET_STATUS_CONNECT_FAILED);
                }
                callback((T)this);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        private void Close(SocketStatus status)
        {
            TcpClient tcp;
            lock (_sync)
            {
                tcp = _tcp;
                _tcp = null;
                _stream = null;
            }
            if (tcp != null)
            {
                tcp.Dispose();
                SetStatus(status);
            }
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            Close(SocketStatus.SOCKET_STATUS_NO_CONNECT);
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            System.IO.Stream stream = _stream;
            if (stream == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try
            {
                lock (_writeSync)
                {
                    stream.Write(data, 0, length);
                    stream.Flush();
                }
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                Close(SocketStatus.SOCKET_STATUS_BROKEN_LOCALLY);
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, Action<T, int> callback)
        {
            if (_stream == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            // Writes go out in the order asked for, one at a time, as the processor's socket sends them
            lock (_sync)
                _sending = _sending.ContinueWith(previous =>
                    callback((T)this, SendData(data, length) == SocketErrorCodes.SOCKET_OK ? length : 0), TaskScheduler.Default);
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>Reads once in the background into IncomingDataBuffer; a peer that closes is a connection broken remotely.</summary>
        public SocketErrorCodes ReceiveDataAsync(Action<T, int> callback)
        {
            System.IO.Stream stream = _stream;
            if (stream == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(() =>
            {
                int count = 0;
                try
                {
                    count = stream.Read(IncomingDataBuffer, 0, IncomingDataBuffer.Length);
                }
                catch (Exception)
                {
                }
                callback((T)this, count);
                if (count == 0 && stream == _stream)
                    Close(SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public void Dispose()
        {
            _disposed = true;
            Close(SocketStatus.SOCKET_STATUS_NO_CONNECT);
        }
    }

    public class TCPClient : StreamClient<TCPClient>
    {
        public TCPClient(string host, int port, int bufferSize) : base(host, port, bufferSize)
        {
        }

        protected override System.IO.Stream OpenStream(NetworkStream network, string host)
        {
            return network;
        }
    }

    /// <summary>TLS over TCP; the server's certificate is not checked, as a processor talking to a device does.</summary>
    public class SecureTCPClient : StreamClient<SecureTCPClient>
    {
        public SecureTCPClient(string host, int port, int bufferSize) : base(host, port, bufferSize)
        {
        }

        protected override System.IO.Stream OpenStream(NetworkStream network, string host)
        {
            var ssl = new SslStream(network, false, (sender, certificate, chain, errors) => true);
            ssl.AuthenticateAsClient(host);
            return ssl;
        }
    }

    /// <summary>A UDP socket bound to its port (shared with other listeners) that sends to one address, broadcast allowed.</summary>
    public class UDPServer : IDisposable
    {
        public delegate void UDPServerCallback(UDPServer server, int count);

        private readonly IPEndPoint _remote;
        private UdpClient _udp;

        public UDPServer(string address, int port, int bufferSize)
        {
            AddressToAcceptConnectionFrom = address;
            PortNumber = port;
            IncomingDataBuffer = new byte[bufferSize];
            ServerStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            // Unlike the SDK's UDPServer, which sends to the address it is given, this stub sends
            // to the address that JANUS_UDP_ADDRESS_MAP maps it to. The variable is read once,
            // here, so changing it later does not move an existing server.
            // AddressToAcceptConnectionFrom still reports the address as given.
            _remote = new IPEndPoint(IPAddress.Parse(MapAddress(address)), port);
        }

        /// <summary>The address that JANUS_UDP_ADDRESS_MAP puts in place of the one given, or that one.</summary>
        internal static string MapAddress(string address)
        {
            string map = Environment.GetEnvironmentVariable("JANUS_UDP_ADDRESS_MAP") ?? "";
            foreach (string pair in map.Split(','))
            {
                string[] parts = pair.Split('=');
                if (parts.Length == 2 && parts[0].Trim() == address)
                    return parts[1].Trim();
            }
            return address;
        }

        public string AddressToAcceptConnectionFrom { get; private set; }

        public int PortNumber { get; private set; }

        public string IPAddressLastMessageReceivedFrom { get; private set; }

        public byte[] IncomingDataBuffer { get; private set; }

        public SocketStatus ServerStatus { get; private set; }

        public SocketErrorCodes EnableUDPServer()
        {
            var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.EnableBroadcast = true;
            try
            {
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, PortNumber));
            }
            catch (SocketException)
            {
                udp.Dispose();
                return SocketErrorCodes.SOCKET_NOT_CONNECTED; // the port is held by another socket
            }
            _udp = udp;
            ServerStatus = SocketStatus.SOCKET_STATUS_CONNECTED;
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisableUDPServer()
        {
            UdpClient udp = _udp;
            _udp = null;
            ServerStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            if (udp != null)
                udp.Dispose();
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes ReceiveDataAsync(UDPServerCallback callback)
        {
            UdpClient udp = _udp;
            if (udp == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(() =>
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int count = 0;
                try
                {
                    count = udp.Client.ReceiveFrom(IncomingDataBuffer, ref from);
                    IPAddressLastMessageReceivedFrom = ((IPEndPoint)from).Address.ToString();
                }
                catch (Exception)
                {
                }
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            UdpClient udp = _udp;
            if (udp == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try
            {
                udp.Send(data, length, _remote);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, UDPServerCallback callback)
        {
            if (_udp == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(() => callback(this, SendData(data, length) == SocketErrorCodes.SOCKET_OK ? length : 0));
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public void Dispose()
        {
            DisableUDPServer();
        }
    }
}
