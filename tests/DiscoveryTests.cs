/*
 * Tests the SDDP and UPnP discoverers against a UdpDevice bound to the discovery port on
 * 127.0.0.2. An environment variable maps the multicast group to that address, so requests never
 * leave the machine. The device receives a search, remembers who sent it and answers to that
 * sender by unicast. The SDDP test checks filtering by type, the need for a Driver header, header
 * parsing with escapes, offline notices and silence after stopping. The UPnP test checks the
 * search request, the fetch of the description from an HttpPeer, and rediscovery after a restart.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Janus.Discovery;
using Xunit;

namespace Janus.Tests
{
    /// <summary>
    /// A device on the discovery port of 127.0.0.2: JANUS_UDP_ADDRESS_MAP sends what the discoverers mean for the
    /// multicast group there, so nothing leaves this machine.
    /// </summary>
    sealed class UdpDevice : IDisposable
    {
        private readonly UdpClient _udp = new UdpClient();
        private IPEndPoint _discoverer;

        public UdpDevice(int port)
        {
            // Each test class declares its UdpDevice field before its discoverer field, and fields
            // initialise in order, so the map is set before any discoverer exists.
            Environment.SetEnvironmentVariable("JANUS_UDP_ADDRESS_MAP", "239.255.255.250=127.0.0.2");
            // Address reuse lets the bind succeed while other sockets share the same port.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
            // With a 5-second timeout, Receive throws a SocketException instead of hanging when no
            // search arrives.
            _udp.Client.ReceiveTimeout = 5000;
        }

        /// <summary>Waits for a request from the discoverer, and remembers where it came from.</summary>
        public string Receive()
        {
            // The sender's endpoint overwrites _discoverer, so Answer only works after a Receive.
            byte[] data = _udp.Receive(ref _discoverer);
            return Encoding.ASCII.GetString(data);
        }

        public void Answer(string message)
        {
            byte[] data = Encoding.ASCII.GetBytes(message);
            _udp.Send(data, data.Length, _discoverer);
        }

        public void Dispose()
        {
            _udp.Dispose();
        }
    }

    public class SDDPDiscovererTests : IDisposable
    {
        /// <summary>
        /// Port 1902 is where the SDDP discoverer searches in these tests.
        /// </summary>
        private readonly UdpDevice _device = new UdpDevice(1902);
        private readonly SDDPDiscoverer _discoverer = new SDDPDiscoverer();
        private readonly List<SDDPDevice> _found = new List<SDDPDevice>();
        private readonly List<SDDPDevice> _offline = new List<SDDPDevice>();

        /// <summary>
        /// HEADERS holds every field except Driver and the closing blank line. Manufacturer uses
        /// backslash escapes, which must become Dal "Ne" \ Lia.
        /// </summary>
        private const string HEADERS =
            "From: \"127.0.0.2:1902\"\r\nHost: \"amp-1\"\r\nType: \"dalnelia:cda:600\"\r\nPrimary-Proxy: \"amp\"\r\n" +
            "Proxies: \"amp\"\r\nManufacturer: \"Dal \\\"Ne\\\" \\\\ Lia\"\r\nModel: \"CDA-600\"\r\nMax-Age: 1800\r\n";

        public SDDPDiscovererTests()
        {
            _discoverer.DeviceDiscovered += (discoverer, device) => { lock (Wait.Sync) _found.Add(device); };
            _discoverer.DeviceOffline += (discoverer, device) => { lock (Wait.Sync) _offline.Add(device); };
        }

        public void Dispose()
        {
            _discoverer.StopDiscovery();
            _device.Dispose();
        }

        [Fact]
        public void SearchesAndRaisesDevicesOfTheWantedType()
        {
            // The wanted type "dalnelia:cda" is sent in the search line and matches the device's
            // "dalnelia:cda:600".
            _discoverer.StartDiscovery("dalnelia:cda");
            Assert.StartsWith("SEARCH dalnelia:cda SDDP/1.0\r\n", _device.Receive());
            Assert.True(_discoverer.DiscoveryOn);

            // Of these three answers only the third may raise DeviceDiscovered: the first has
            // another type and the second has no Driver header.
            _device.Answer("SDDP/1.0 200 OK\r\n" + HEADERS.Replace("dalnelia:cda:600", "other:type") + "Driver: \"x.c4z\"\r\n\r\n");
            _device.Answer("SDDP/1.0 200 OK\r\n" + HEADERS + "\r\n"); // no Driver
            _device.Answer("SDDP/1.0 200 OK\r\n" + HEADERS + "Driver: \"cda.c4z\"\r\n\r\n");
            Assert.True(Wait.Until(() => _found.Count == 1));
            SDDPDevice amp = _found[0];
            // Ip holds only the address, without the port.
            Assert.Equal("127.0.0.2", amp.Ip);
            Assert.Equal("amp-1", amp.HostName);
            Assert.Equal("dalnelia:cda:600", amp.ProductType);
            Assert.Equal("Dal \"Ne\" \\ Lia", amp.Manufacturer);
            Assert.Equal("CDA-600", amp.Model);
            Assert.Equal("cda.c4z", amp.Driver);
            Assert.Equal("amp", amp.PrimaryProxy);
            // The unquoted Max-Age value is read as an unsigned number.
            Assert.Equal(1800u, amp.MaxAge);

            // NOTIFY OFFLINE raises DeviceOffline and leaves the discovered list unchanged.
            _device.Answer("NOTIFY OFFLINE SDDP/1.0\r\n" + HEADERS + "Driver: \"cda.c4z\"\r\n\r\n");
            Assert.True(Wait.Until(() => _offline.Count == 1));
            Assert.Equal("amp-1", _offline[0].HostName);
            Assert.Single(_found);

            _discoverer.StopDiscovery();
            Assert.False(_discoverer.DiscoveryOn);
            // After StopDiscovery, an ALIVE notice must raise nothing, which is checked after 200
            // ms.
            _device.Answer("NOTIFY ALIVE SDDP/1.0\r\n" + HEADERS + "Driver: \"cda.c4z\"\r\n\r\n");
            System.Threading.Thread.Sleep(200);
            Assert.Single(_found);
        }
    }

    public class UpnpDiscovererTests : IDisposable
    {
        /// <summary>
        /// 1900 is the standard SSDP port that UPnP search uses.
        /// </summary>
        private readonly UdpDevice _device = new UdpDevice(1900);
        private readonly HttpPeer _web = new HttpPeer();
        private readonly UpnpDiscoverer _discoverer = new UpnpDiscoverer();

        public void Dispose()
        {
            _discoverer.StopDiscovery();
            _device.Dispose();
            _web.Dispose();
        }

        [Fact]
        public void SearchesFetchesTheDescriptionAndRaisesTheDevice()
        {
            // Only /desc.xml returns the device description. Any other path gets an empty body.
            _web.Answer = (request, response) => request.Url.AbsolutePath != "/desc.xml" ? "" :
                "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
                "<deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><friendlyName>Lounge amp</friendlyName>" +
                "<manufacturer>DalneLia</manufacturer><manufacturerURL>http://example.com/</manufacturerURL>" +
                "<modelDescription>Amplifier</modelDescription><modelName>CDA</modelName><modelNumber>600</modelNumber>" +
                "<serialNumber>SN1</serialNumber><UDN>uuid:1234</UDN></device></root>";
            var found = new List<UpnpDevice>();
            _discoverer.DeviceDiscovered += (discoverer, device) => { lock (Wait.Sync) found.Add(device); };

            _discoverer.StartDiscovery("urn:schemas-upnp-org:device:MediaRenderer:1");
            string search = _device.Receive();
            Assert.StartsWith("M-SEARCH * HTTP/1.1\r\n", search);
            Assert.Contains("\r\nST: urn:schemas-upnp-org:device:MediaRenderer:1\r\n", search);
            Assert.True(_discoverer.DiscoveryOn);

            _device.Answer("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: " + _web.Url("/desc.xml") + "\r\nST: upnp:rootdevice\r\n\r\n");
            Assert.True(Wait.Until(() => found.Count == 1));
            UpnpDevice amp = found[0];
            Assert.Equal("127.0.0.1", amp.Ip);
            Assert.Equal("urn:schemas-upnp-org:device:MediaRenderer:1", amp.DeviceType);
            Assert.Equal("Lounge amp", amp.FriendlyName);
            Assert.Equal("DalneLia", amp.Manufacturer);
            Assert.Equal("http://example.com/", amp.ManufacturerUrl);
            Assert.Equal("Amplifier", amp.ModelDescription);
            Assert.Equal("CDA", amp.ModelName);
            Assert.Equal("600", amp.ModelNumber);
            Assert.Equal("SN1", amp.SerialNumber);
            Assert.Equal("uuid:1234", amp.Udn);

            _discoverer.StopDiscovery();
            Assert.False(_discoverer.DiscoveryOn);

            // After a restart the same device is raised again, even from an answer with no
            // CACHE-CONTROL or ST. The 200 ms pause checks that no third event follows.
            _discoverer.StartDiscovery("urn:schemas-upnp-org:device:MediaRenderer:1");
            Assert.StartsWith("M-SEARCH * HTTP/1.1\r\n", _device.Receive());
            _device.Answer("HTTP/1.1 200 OK\r\nLOCATION: " + _web.Url("/desc.xml") + "\r\n\r\n");
            Assert.True(Wait.Until(() => found.Count == 2));
            System.Threading.Thread.Sleep(200);
            Assert.Equal(2, found.Count);
        }
    }
}
