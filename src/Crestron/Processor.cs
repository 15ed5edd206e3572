/*
 * Static helpers for the control processor's network settings. They read the MAC address of
 * adapter 0 from the Ethernet helper and take the first IP address from IPCONFIG console output.
 * They also do IPv4 arithmetic for broadcast addresses and classful subnet masks. The members are
 * independent, and none keeps state between calls.
 */
namespace Janus.Crestron
{
    using System;
    using global::Crestron.SimplSharp;
    using System.Text.RegularExpressions;
    using global::Crestron.SimplSharp.CrestronIO;

        public static class Processor
    {
        public static string MacAddress
        {
            get
            {
                return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
            }
        }

        /// <summary>
        /// Returns the subnet broadcast address of a configured IP address.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="subnetMask"></param>
        /// <returns></returns>
        public static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] bytes        = address.GetAddressBytes();
            byte[] maskBytes    = subnetMask.GetAddressBytes();

            // An IPv4 address gives 4 bytes and an IPv6 one gives 16, so mixing the two families
            // is rejected here.
            if (bytes.Length != maskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] broadcast = new byte[bytes.Length]; 

            for (int i = 0; i < broadcast.Length; i++)
                broadcast[i] = (byte)(bytes[i] | (maskBytes[i] ^ 255));

            return new IPAddress(broadcast);
        }

        public static string ReturnSubnetmask(string ipaddress)
        {
            UInt32 firstOctet = ReturnFirstOctet(ipaddress);

            if (firstOctet >= 0 && firstOctet <= 127) return "255.0.0.0";
            else if (firstOctet >= 128 && firstOctet <= 191) return "255.255.0.0";
            else if (firstOctet >= 192 && firstOctet <= 223) return "255.255.255.0";
            return "0.0.0.0";
        }

        public static UInt32 ReturnFirstOctet(string ipAddress)
        {
            IPAddress address = IPAddress.Parse(ipAddress);
            byte[] addressBytes = address.GetAddressBytes();
            return addressBytes[0];
        }

        public static string IAddress
        {
            get
            {
                var consoleresponse = "";
                var ipstring = "";
                CrestronConsole.SendControlSystemCommand("IPCONFIG", ref consoleresponse);

                // The lazy .+? skips the rest of the label up to " : ", and the group captures the
                // remainder of that line.
                var me = Regex.Matches(consoleresponse, "IP Address.+? : (.+)");

                foreach (Match m in me)
                {
                    var vars = m.Groups;
                    ipstring = vars[1].ToString().Trim();
                    break; // only interested in first answer. later answers would potentially overwrite the ip w a loopback address
                }
                // Empty when no line matches.
                return ipstring;
            }
        }

        public static string MacAddressRaw
        {
            get
            {
                return MacAddress.Replace(":", "");
            }
        }
    }
}
