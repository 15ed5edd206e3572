/*
 * Drives the DalneLia amplifier driver against a separate CdaAmplifier process listening on a free
 * loopback port. The Amplifier helper starts and kills that process and reads its state through
 * one-line JSON requests over TCP, so the tests can check what really reached the device. The
 * driver's delegates turn each callback into a text event in a list guarded by Wait.Sync, and the
 * tests poll that list with Wait.Until or read the newest matching event. Each test gets a new
 * stub process and a new driver. The tests cover connecting, polling and reconnecting, the volume
 * range, muting, standby with Wake-on-LAN, and UDP sockets that cannot bind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Janus.Crestron.RentaRa.CDA_Series;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Janus.Tests
{
    /// <summary>Runs the amplifier stand-in (stubs/CdaAmplifier) on a loopback port, and asks it for its state.</summary>
    sealed class Amplifier : IDisposable
    {
        public readonly int Port;
        private Process _process;

        public Amplifier()
        {
            // Binding a listener to port 0 lets the OS choose a free port. The listener is stopped
            // at once so the stub process can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Start();
        }

        public void Start()
        {
            // The stub runs under dotnet from the test output folder, where its dll must sit
            // beside the tests.
            var info = new ProcessStartInfo("dotnet", "CdaAmplifier.dll " + Port + " 2");
            info.WorkingDirectory = AppContext.BaseDirectory;
            info.RedirectStandardOutput = true;
            _process = Process.Start(info);
            // Standard output is redirected and read asynchronously by an empty handler, so the
            // stub's output is drained rather than left to fill the pipe.
            _process.OutputDataReceived += (sender, e) => { };
            _process.BeginOutputReadLine();
            // Start returns only after the stub answers the same payloadType 130 request that
            // Power sends. Ask returns null until then, and the assertion fails after 10 seconds.
            Assert.True(Wait.Until(() => Ask("{\"type\":2,\"action\":1,\"payloadType\":130,\"payload\":{},\"uuid\":\"t\"}") != null, 10000));
        }

        public void Stop()
        {
            // WaitForExit makes sure the process is gone before the test goes on, for example
            // before Start reuses the same port.
            _process.Kill();
            _process.WaitForExit();
        }

        private JObject Ask(string request)
        {
            try
            {
                // Each request opens its own connection, writes one CRLF-terminated ASCII line,
                // reads one line back and returns only its "payload" object. Any failure, such as
                // a refused connection, no reply or unparsable JSON, becomes null.
                using (var client = new TcpClient("127.0.0.1", Port))
                using (var reader = new StreamReader(client.GetStream()))
                {
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(request + "\r\n");
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    return (JObject)JObject.Parse(reader.ReadLine())["payload"];
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public JObject Volume(int zone)
        {
            // Sends payloadType 202 for one zone. The tests read "output" and "mute" from the
            // returned "volume" object.
            return (JObject)Ask("{\"type\":2,\"action\":1,\"payloadType\":202,\"payload\":{\"zone\":" + zone + "},\"uuid\":\"t\"}")["volume"];
        }

        public JObject Power()
        {
            return Ask("{\"type\":2,\"action\":1,\"payloadType\":130,\"payload\":{},\"uuid\":\"t\"}");
        }

        public void Dispose()
        {
            // A process that has already exited is not killed again.
            if (!_process.HasExited)
                Stop();
        }
    }

    public class DalneLiaTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run first, so the stub is already running before the constructor
        /// wires the delegates.
        /// </summary>
        private readonly Amplifier _amp = new Amplifier();
        private readonly DalneLia _driver = new DalneLia();
        private readonly List<string> _events = new List<string>();

        public DalneLiaTests()
        {
            // Each callback becomes a string such as "Volume 1 40", which lets assertions compare
            // plain text.
            _driver.ConnectionStatusTextDelegate = text => Add("Text " + text);
            _driver.ConnectionStatusValueDelegate = value => Add("Value " + value);
            _driver.DevicePowerDelegate = value => Add("DevicePower " + value);
            _driver.VolumeDelegate = (zone, value) => Add("Volume " + zone + " " + value);
            _driver.MuteDelegate = (zone, value) => Add("Mute " + zone + " " + value);
            _driver.PowerDelegate = (zone, value) => Add("Power " + zone + " " + value);
        }

        private void Add(string e)
        {
            // Callbacks arrive on the driver's threads, so additions take the Wait.Sync lock,
            // which Last also takes.
            lock (Wait.Sync)
                _events.Add(e);
        }

        private bool Seen(string e)
        {
            // Seen matches an exact string anywhere in the history, not just the latest event, and
            // waits up to 8 seconds.
            return Wait.Until(() => _events.Contains(e), 8000);
        }

        private string Last(string prefix)
        {
            // Last returns the newest event that starts with the prefix, and throws if there is
            // none.
            lock (Wait.Sync)
                return _events.Last(e => e.StartsWith(prefix));
        }

        private void Connect()
        {
            _driver.CreateTCPConnection("127.0.0.1", (ushort)_amp.Port, 2);
            Assert.True(Seen("Text CONNECTED"));
            // Seeing zone 2's mute state is taken as the sign that the driver's polls got answers.
            Assert.True(Seen("Mute 2 0")); // the polls are answered
        }

        public void Dispose()
        {
            _driver.ConnectionStatusValueDelegate = null;
            _driver.Dispose();
            _amp.Dispose();
        }

        [Fact]
        public void ConnectsPollsAndReconnectsAfterADrop()
        {
            // 300 is not a valid IPv4 octet. This attempt raises no event at all, and the real
            // Connect that follows still works.
            _driver.CreateTCPConnection("300.1.1.1", (ushort)_amp.Port, 2);
            Assert.Empty(_events);

            Connect();
            // After a real connect, the first two events are DISCONNECTED and value 0, and they
            // come before CONNECTED.
            Assert.Equal(new[] { "Text DISCONNECTED", "Value 0" }, _events.Take(2));
            Assert.True(Seen("Volume 1 0") && Seen("Mute 1 0") && Seen("Volume 2 0"));
            Assert.True(_driver.Connected);

            // Killing the stub must drop the driver to DISCONNECTED within 5 seconds. Restarting
            // it on the same port must bring CONNECTED back within 40 seconds with no call from
            // the test, so the driver retries by itself.
            _amp.Stop();
            Assert.True(Wait.Until(() => Last("Text") == "Text DISCONNECTED", 5000));
            Assert.Equal("Value 0", Last("Value"));
            Assert.False(_driver.Connected);

            _amp.Start();
            Assert.True(Wait.Until(() => Last("Text") == "Text CONNECTED", 40000));
            Assert.Equal("Value 1", Last("Value"));
        }

        [Fact]
        public void SetsAndStepsVolumeWithinItsRange()
        {
            Connect();
            _driver.SetVolume(1, 40);
            Assert.True(Seen("Volume 1 40"));
            Assert.True(Wait.Until(() => (int)_amp.Volume(1)["output"] == 40));

            // One press moves the stub's level from 40 to 41. Stepping zone 2 down at 0 leaves its
            // latest feedback at 0.
            _driver.PressVolumeUp(1);
            Assert.True(Wait.Until(() => (int)_amp.Volume(1)["output"] == 41));
            _driver.PressVolumeDown(2);
            Assert.Equal("Volume 2 0", Last("Volume 2"));

            // A request for 150 reaches the stub as 100. After the 2.5-second wait the feedback
            // still reads 100, not 150.
            _driver.SetVolume(1, 150);
            Assert.True(Wait.Until(() => (int)_amp.Volume(1)["output"] == 100));
            System.Threading.Thread.Sleep(2500); // the throttle ends: feedback stays at the level sent
            Assert.Equal("Volume 1 100", Last("Volume 1"));
        }

        [Fact]
        public void TogglesMuteExceptJustAfterPowerOn()
        {
            Connect();
            // Last is read with no wait, so toggling mute must report its new state before Mute
            // returns.
            _driver.Mute(1);
            Assert.Equal("Mute 1 1", Last("Mute 1"));
            Assert.True(Wait.Until(() => (bool)_amp.Volume(1)["mute"]));
            _driver.Mute(1);
            Assert.Equal("Mute 1 0", Last("Mute 1"));
            Assert.True(Wait.Until(() => !(bool)_amp.Volume(1)["mute"]));

            _driver.MuteOn(2);
            Assert.True(Wait.Until(() => (bool)_amp.Volume(2)["mute"]));
            _driver.MuteOff(2);
            Assert.True(Wait.Until(() => !(bool)_amp.Volume(2)["mute"]));

            // A mute toggle right after PowerOn is ignored: the feedback stays 0 and, 300 ms
            // later, the stub still reports the zone unmuted.
            _driver.PowerOn(1);
            _driver.Mute(1);
            Assert.Equal("Mute 1 0", Last("Mute 1"));
            System.Threading.Thread.Sleep(300);
            Assert.False((bool)_amp.Volume(1)["mute"]);
        }

        [Fact]
        public void EntersStandbyWhenAllZonesAreOffAndWakesWithWakeOnLan()
        {
            // The Wake-on-LAN listener binds UDP port 9 with address reuse and starts receiving
            // before the driver acts, so the packet cannot arrive unheard.
            using (var wol = new UdpClient())
            {
                wol.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                wol.Client.Bind(new IPEndPoint(IPAddress.Any, 9));
                Task<UdpReceiveResult> packet = wol.ReceiveAsync();

                // The MAC set here is what the magic packet must carry.
                _driver.MACAddress = "00:11:22:33:44:55";
                Connect();
                Assert.Equal("DevicePower 1", Last("DevicePower"));

                // Turning zone 1 off also mutes it on the stub. Power toggles zone 2 off as well,
                // and with no zone on, DevicePower drops to 0 and the stub then reports autoOn 99.
                // Entering standby sends no wake packet.
                _driver.PowerOff(1);
                Assert.Equal("Power 1 0", Last("Power 1"));
                Assert.True(Wait.Until(() => (bool)_amp.Volume(1)["mute"]));
                _driver.Power(2);
                Assert.Equal("Power 2 0", Last("Power 2"));
                Assert.Equal("DevicePower 0", Last("DevicePower"));
                Assert.True(Wait.Until(() => _amp.Power()["autoOn"] != null));
                Assert.Equal(99, (int)_amp.Power()["autoOn"]);
                Assert.False(packet.IsCompleted);

                // Powering a zone on from standby sends the magic packet: six 0xFF bytes, then the
                // MAC sixteen times, which is 6 + 16 × 6 = 102 bytes.
                _driver.PowerOn(1);
                Assert.Equal("Power 1 1", Last("Power 1"));
                Assert.True(packet.Wait(5000));
                byte[] magic = packet.Result.Buffer;
                Assert.Equal(102, magic.Length);
                Assert.All(magic.Take(6), b => Assert.Equal(0xFF, b));
                for (int i = 0; i < 16; i++)
                    Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 }, magic.Skip(6 + 6 * i).Take(6));

                // DeviceOn and DeviceOff act on every zone, which is checked through zone 2.
                _driver.DeviceToggle(); // a zone is on: all off
                Assert.Equal("Power 1 0", Last("Power 1"));
                _driver.DeviceOn();
                Assert.Equal("Power 2 1", Last("Power 2"));
                _driver.DeviceOff();
                Assert.Equal("Power 2 0", Last("Power 2"));
            }
            using (var holder = new UdpClient(0)) // holds its port: a UDP socket there cannot be enabled
            {
                foreach (Janus.Comms.Socket udp in new Janus.Comms.Socket[] { new Janus.Comms.UDP(), new Janus.Comms.UDPBroadcast() })
                {
                    var states = new List<Janus.Comms.Socket.J_SocketStatus>();
                    udp.SocketStatusChange += (socket, status) => states.Add(status);
                    // The list is checked right after ConnectTo, so the single DISCONNECTED status
                    // must be reported by the time the call returns.
                    udp.ConnectTo("127.0.0.1", ((IPEndPoint)holder.Client.LocalEndPoint).Port);
                    Assert.Equal(new[] { Janus.Comms.Socket.J_SocketStatus.DISCONNECTED }, states);
                }
            }
        }
    }
}
