/*
 * Tests the static helpers for IPv4 and MAC addresses, the processor's own address and mask
 * lookups, and string, number and parse helpers. Each test asserts results for sample inputs,
 * including null and malformed ones. ProcessorTests reads the network interfaces of the machine
 * running the tests, so it compares against what NetworkInterface reports rather than fixed
 * values.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Janus.Crestron;
using Janus.Utils;
using Xunit;

namespace Janus.Tests
{
    public class IPTests
    {
        [Fact]
        public void ValidatesIPv4Addresses()
        {
            Assert.True(IP.validateIPv4Address("192.168.1.254"));
            // An octet over 255, too few octets, letters and null all fail.
            Assert.False(IP.validateIPv4Address("256.1.1.1"));
            Assert.False(IP.validateIPv4Address("1.2.3"));
            Assert.False(IP.validateIPv4Address("a.b.c.d"));
            Assert.False(IP.validateIPv4Address(null));
        }

        [Fact]
        public void ValidatesAndNormalisesMacAddresses()
        {
            Assert.True(IP.validateMacAddress("00:01:02:0a:0b:0c"));
            Assert.True(IP.validateMacAddress("0001020A0B0C"));
            // Colon-separated and bare twelve-digit forms both pass without a separator argument.
            // When ":" is given, one-digit groups fail.
            Assert.False(IP.validateMacAddress("0:1:2:a:b:c", ":"));
            Assert.False(IP.validateMacAddress("00:01:02:0a:0b:0g"));
            Assert.False(IP.validateMacAddress(null));
            // Normalising turns dashes into colons and upper-cases the hex digits; a three-group
            // input is kept as given.
            Assert.Equal("00:11:22:AA:BB:CC", IP.normaliseMacAddress("00-11-22-aa-bb-cc"));
            Assert.Equal("00:11:22", IP.normaliseMacAddress("00:11:22"));
            Assert.Null(IP.normaliseMacAddress(null));
        }

        [Fact]
        public void ValidatesNetMasks()
        {
            Assert.True(IP.validateNetMask("255.255.252.0"));
            Assert.True(IP.validateNetMask("0.0.0.0"));
            Assert.False(IP.validateNetMask("255.0.255.0"));
            Assert.False(IP.validateNetMask("255.255.255.1"));
            Assert.False(IP.validateNetMask("255.255"));
            Assert.False(IP.validateNetMask(null));
        }

        [Fact]
        public void GivesTheClassDefaultSubnet()
        {
            // The default mask follows the classful rule by first octet: 10 is class A, 172 is
            // class B and 192 is class C.
            Assert.Equal("255.0.0.0", IP.defaultSubnet("10.1.2.3"));
            Assert.Equal("255.255.0.0", IP.defaultSubnet("172.16.0.1"));
            Assert.Equal("255.255.255.0", IP.defaultSubnet("192.168.1.1"));
            Assert.Null(IP.defaultSubnet("not an address"));
            Assert.Null(IP.defaultSubnet(null));
        }
    }

    public class ProcessorTests
    {
        [Fact]
        public void ReadsThisMachinesAddressAndMac()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(a => a.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString()).ToList();
            // The reported address must be one of this machine's IPv4 addresses, and it may be
            // loopback only when no other address exists.
            Assert.Contains(Processor.IAddress, addresses);
            Assert.False(Processor.IAddress.StartsWith("127.") && addresses.Any(a => !a.StartsWith("127.")));

            Assert.True(IP.validateMacAddress(Processor.MacAddress, ":"));
            // MacAddressRaw is MacAddress with its colons removed.
            Assert.Equal(Processor.MacAddress.Replace(":", ""), Processor.MacAddressRaw);
        }

        [Fact]
        public void WorksOutBroadcastAddressesAndClassSubnets()
        {
            // The broadcast address sets every host bit to one, so .10 under a 24-bit mask gives
            // .255.
            Assert.Equal(IPAddress.Parse("192.168.1.255"),
                Processor.GetBroadcastAddress(IPAddress.Parse("192.168.1.10"), IPAddress.Parse("255.255.255.0")));
            // An IPv6 address with an IPv4 mask throws ArgumentException.
            Assert.Throws<ArgumentException>(() =>
                Processor.GetBroadcastAddress(IPAddress.Parse("::1"), IPAddress.Parse("255.255.255.0")));
            Assert.Equal("255.0.0.0", Processor.ReturnSubnetmask("10.0.0.1"));
            Assert.Equal("255.255.0.0", Processor.ReturnSubnetmask("150.1.1.1"));
            Assert.Equal("255.255.255.0", Processor.ReturnSubnetmask("200.1.1.1"));
            // A first octet of 224 lies outside classes A to C and gives 0.0.0.0.
            Assert.Equal("0.0.0.0", Processor.ReturnSubnetmask("224.0.0.1"));
        }
    }

    public class StringUtilityTests
    {
        [Fact]
        public void RangeToListExpandsRanges()
        {
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 9 }, StringHelpers.RangeToList("1,2,3-5,9"));
            Assert.Equal(new[] { 7 }, StringHelpers.RangeToList("7"));
            Assert.Equal(new[] { 3, 4, 5 }, StringHelpers.RangeToList("3-5"));
            // Duplicates collapse, so 1,2,2,3 gives 1, 2, 3.
            Assert.Equal(new[] { 1, 2, 3 }, StringHelpers.RangeToList("1,2,2,3"));
            // A reversed range such as 5-3 and a bare dash give nothing, leaving only 1.
            Assert.Equal(new[] { 1 }, StringHelpers.RangeToList("5-3,1,-"));
            Assert.Empty(StringHelpers.RangeToList(null));
            // A null input gives an empty list, but a non-number throws FormatException.
            Assert.Throws<FormatException>(() => StringHelpers.RangeToList("1,x"));
        }

        [Fact]
        public void ValidatesEmail()
        {
            // Mixed case passes, while a domain without a dot or text without an at sign fails.
            Assert.True(Email.validateEmail("Someone.Else@example.com"));
            Assert.False(Email.validateEmail("someone@example"));
            Assert.False(Email.validateEmail("no at sign.com"));
        }

        [Fact]
        public void FormatsStrings()
        {
            Assert.Equal("Hello Big World", JStrings.Capitalise("hello big world"));
            Assert.Null(JStrings.Capitalise(null));
            // Minutes are not padded but seconds are, and 59 seconds has no hour part; 3725 is 1
            // hour, 2 minutes and 5 seconds.
            Assert.Equal("0:59", JStrings.FormatSecondsAsHMMSS(59));
            Assert.Equal("1:02:05", JStrings.FormatSecondsAsHMMSS(3725));
            Assert.Equal("&lt;a&amp;b&gt;", JStrings.EscapeForHTML("<a&b>"));
        }

        [Fact]
        public void ScalesValues()
        {
            // Scaling is linear between ranges: 5 is halfway along 0 to 10, so it gives 50 of 0 to
            // 100, and 0 maps to the bottom of -1 to 1.
            Assert.Equal(50f, Maths.Scale(5, 0, 10, 0, 100));
            Assert.Equal(-1f, Maths.Scale(0, 0, 10, -1, 1));
        }

        [Fact]
        public void ParsesOrGivesNull()
        {
            // Boolean parsing ignores case but accepts only true and false. Every parser gives
            // null for null, empty or bad text.
            Assert.True(Janus.Utils.Boolean.ParseOrNull("TRUE"));
            Assert.False(Janus.Utils.Boolean.ParseOrNull("false"));
            Assert.Null(Janus.Utils.Boolean.ParseOrNull("yes"));
            Assert.Null(Janus.Utils.Boolean.ParseOrNull(null));
            Assert.Equal(-12, Int.ParseOrNull("-12"));
            Assert.Null(Int.ParseOrNull("1.5"));
            Assert.Null(Int.ParseOrNull(null));
            // Long accepts values beyond the int range, and UInt16 accepts its maximum, 65535.
            Assert.Equal(99999999999L, Long.ParseOrNull("99999999999"));
            Assert.Null(Long.ParseOrNull("12a"));
            Assert.Equal((ushort)65535, Janus.Utils.UInt16.ParseOrNull("65535"));
            Assert.Null(Janus.Utils.UInt16.ParseOrNull(""));
        }
    }
}
