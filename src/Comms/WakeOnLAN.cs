/*
 * Builds a Wake-on-LAN magic packet and broadcasts it over UDP port 9 to the directed broadcast
 * address of the configured subnet. The constructor and UpdateSettings derive that address from
 * the IP and mask and assemble the packet: six 0xFF bytes, the MAC sixteen times, then an optional
 * ASCII password. Wakeup sets a send count of five and connects the UDP socket. Packets go out
 * only while the last status reported by the socket is CONNECTED, so sending happens either right
 * away or from OnConnectionChange when the connection comes up.
 */
using Janus.Debug;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Janus.Comms;


namespace Janus.Comms
{

    class WakeOnLAN : IDisposable
    {
        #region  Members Variables
        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(WakeOnLAN).FullName);
        private const int WOL_UDP_PORT = 9;       //  UDP PORT
        /// <summary>
        /// Used only as an 8-bit mask in GetBroadcastIP; the six header bytes of the packet are
        /// written literally in AssembleMagicPacket.
        /// </summary>
        private const int BYTE = 0xFF;           //  Wake On LAN Byte Protocol,   always 6 FF's followed by 16 MAC Addresses
        private bool _disposed;
        /// <summary>
        /// Last status reported by the UDP socket's status event, and the gate SendWOL checks; it
        /// holds the enum's default until the first event.
        /// </summary>
        private  Socket.J_SocketStatus _connectionStatus;

        public string BroadcastIP {get; private set;}
        private UDP _udpBroadcaster;
        /// <summary>
        /// Setting the mask recomputes BroadcastIP from the current _ip, so _ip must already be
        /// assigned.
        /// </summary>
        public string SubnetMask {
            get {return _subnet;} 
            set
            {
                DBG.d("Setting new Subnet Mask " + value);
                _subnet = value; 
                BroadcastIP = GetBroadcastIP(_ip, value);
            }
        }
        private string _ip;
        private string _subnet;
  
        public byte[]   MagicPacket { get; private set; }
        public int      SocketID {get; private set;}
        public int      WolCount { get; private set; }

        #endregion

        #region  Methods
        /// <summary>
        /// _ip is assigned before SubnetMask because the setter reads it, and the status handler is
        /// attached before any connect so no CONNECTED event is missed; nothing is sent until
        /// Wakeup.
        /// </summary>
        public WakeOnLAN(string macAddress, string ipAddress, string subnet, string password)
        {
            _ip             = ipAddress;
            _udpBroadcaster = new UDP();

            _udpBroadcaster.SocketStatusChange += new Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);

            SubnetMask      = subnet;
            MagicPacket     = AssembleMagicPacket(macAddress, password);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Exceptions from disposing the UDP socket are swallowed so Dispose can complete; the flag
        /// makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                try
                {
                    _udpBroadcaster.Dispose();
                }
                catch
                {
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// _subnet is set directly rather than through SubnetMask so the old BroadcastIP is still
        /// there to compare; the socket is reconnected only when the address changes, and nothing
        /// is sent here.
        /// </summary>
        public void UpdateSettings(string macAddress, string ipAddress, string subnet, string password)
        {
            _ip = ipAddress;
            _subnet = subnet;
            MagicPacket = AssembleMagicPacket(macAddress, password);
            string broadcastIP = GetBroadcastIP(ipAddress, subnet);
            if (broadcastIP != BroadcastIP)
            {
                BroadcastIP = broadcastIP;
                _udpBroadcaster.ConnectTo(BroadcastIP, WOL_UDP_PORT, MagicPacket.Length);
            }
        }

        ///  GetBroadcastIP
        ///        Parameters:
        ///           string ipaddress   : Devices {INSTANCE} ip address
        ///            string subnet: Devices {INSTANCE} subnet mask
        ///    Returns: string value of broadcast ip address  eg 255.255.255.255 
        private string GetBroadcastIP(string ipaddress, string subnet)
        {
            string[] ipOctets = ipaddress.Split('.');			    // Calculate the broadcast string (eg 1.1.1.255),   we will send to this ip
            string[] subOctets = subnet.Split('.');

            byte[] ipAddressAsBytes = new byte[4];
            byte[] broadcastAsBytes = new byte[4];

            byte[] ipComponents         = new byte[4];
            byte[] maskComponents       = new byte[4];

            int i;
            // Each address must have at least four dot-separated decimal parts from 0 to 255;
            // Convert.ToByte throws on text or values over 255, and fewer parts throw
            // IndexOutOfRangeException.
            for (i = 0; i < 4; i++)
            {
                ipComponents[i]     = Convert.ToByte(ipOctets[i]);
                maskComponents[i]   = Convert.ToByte(subOctets[i]);
            }

            for (i = 0; i < 4; i++)
            {
                ipAddressAsBytes[i] = (byte)(ipComponents[i] & maskComponents[i] & BYTE);
            }

            for (i = 0; i < 4; i++)
            {
                // ~ on a byte yields a negative int, and masking with 0xFF keeps its low eight
                // bits; for mask octet 0, ~0 & 255 = 255, so the example above becomes
                // 192.168.1.255.
                broadcastAsBytes[i] = (byte)(ipAddressAsBytes[i] | ((~maskComponents[i]) & BYTE)); // combine network and subnet Values to make broadcast
            }

            string broadCastHost                    = string.Format("{0}.{1}.{2}.{3}", broadcastAsBytes[0], broadcastAsBytes[1], 
                broadcastAsBytes[2], broadcastAsBytes[3]);

            DBG.i(string.Format("WakeOnLAN:_getBroadcastIP()  {0} === {1} === {2}", ipaddress, subnet, broadCastHost));
            return broadCastHost;
        }

        /// AssembleMagicPacket  -- Creates the Wake OnLan Packet
        private byte[] AssembleMagicPacket(string macAddress, string password)
        {
            // First six components of the magic packet are FF
            byte[] first = new byte [] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

            // Format the byte array properly
            macAddress.Replace(":","");
            // Parsing depends on colon-separated hex pairs such as 00:11:22:33:44:55; more than
            // six parts throws IndexOutOfRangeException, and fewer leave the trailing bytes zero.
            string[] mac = macAddress.Split(':');

            byte[] macaddr = new byte[6];
            for(int i = 0;i < mac.Length;i++)
            {
                macaddr[i] = byte.Parse(mac[i], System.Globalization.NumberStyles.HexNumber);
            }

            // Convert to almost usable byte array
            List<byte> bytes = new List<byte>();

            for(int i = 0; i < first.Length; i++)
            {
                bytes.Add(first[i]);
            }

            // Have to upload the MAC Address per wake on lan protocol
            for(int i = 0; i < 16; i++)
            {
                // After this loop the list holds 6 + 16 × 6 = 102 bytes.
                for(int j = 0; j < macaddr.Length; j++)
                {
                    bytes.Add(macaddr[j]);
                }
            }

            // Add password
            if (!String.IsNullOrEmpty(password))
            {
                // The password bytes come after the MAC copies; Encoding.ASCII turns any non-ASCII
                // character into '?'.
                byte[] pass = Encoding.ASCII.GetBytes(password);
                foreach (byte component in pass)
                {
                    bytes.Add(component);
                }
            }

            var byteList = bytes.ToArray();
            DBG.d(BitConverter.ToString(byteList));

            return byteList;
        }

        ///  public Wakeup     
        ///          Parameters: None
        ///  Will send the magic packet 5 times   
        public void Wakeup()
        {
            // The count is reset before connecting so that whichever path sends first, here or the
            // status handler, sends five packets.
            WolCount = 5;  
            _udpBroadcaster.ConnectTo(BroadcastIP, WOL_UDP_PORT, MagicPacket.Length);
            SendWOL();     
            DBG.i("Magic Packet Sent -- " + BitConverter.ToString(MagicPacket));
        }
        private void SendWOL()
        {
            if (Socket.J_SocketStatus.CONNECTED == _connectionStatus) 
            {
        
                // Each call sends once and recurses until the count reaches zero, so all five
                // packets go out back to back on the calling thread.
                _udpBroadcaster.SendData(MagicPacket);
                WolCount = WolCount - 1;

                if(WolCount > 0)
                {
                    SendWOL();
                }

                DBG.d("SendWoL() == Socket is Connected");
                DBG.d("Sent Power On ");

            }
        }

        private void OnConnectionChange(Socket j_Socket, Socket.J_SocketStatus status)
        {
            // The status is stored before SendWOL runs, because SendWOL reads it to decide whether
            // to send.
            _connectionStatus = status;

            if (Socket.J_SocketStatus.CONNECTED == status) 
            {
                DBG.d("OnConnectionChange(): Socket is Connected");
                SendWOL();
            }
        }
        #endregion
    }
}
