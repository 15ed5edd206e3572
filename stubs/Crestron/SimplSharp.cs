// Stand-in for the Crestron SIMPL# SDK (Crestron.SimplSharp), which only exists on a Crestron processor.
// It does the same work on this machine by handing on to .NET: console, timers, locks, network adapters.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>A string as SIMPL+ passes it.</summary>
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value ?? "";
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    /// <summary>The processor's console: standard output here.</summary>
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>Runs a console command; IPCONFIG lists this machine's IPv4 adapters, loopback last.</summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if (!string.Equals(command.Trim(), "IPCONFIG", StringComparison.OrdinalIgnoreCase))
            {
                response = "Bad or Incomplete Command";
                return false;
            }
            var text = new StringBuilder();
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .OrderBy(a => a.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            foreach (NetworkInterface adapter in adapters)
            {
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    text.AppendLine("Ethernet Adapter [" + adapter.Name + "]:");
                    text.AppendLine("   IP Address . . . . . . . . . . : " + address.Address);
                    text.AppendLine("   Subnet Mask  . . . . . . . . . : " + address.IPv4Mask);
                }
            }
            response = text.ToString();
            return true;
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>The MAC address of this machine's first adapter that has one, colon-separated.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                if (mac.Length == 6 && mac.Any(b => b != 0))
                    return string.Join(":", mac.Select(b => b.ToString("x2")));
            }
            return "";
        }
    }

    /// <summary>A re-entrant lock, as a monitor.</summary>
    public class CCriticalSection : IDisposable
    {
        private readonly object _monitor = new object();

        public void Enter()
        {
            Monitor.Enter(_monitor);
        }

        public void Leave()
        {
            Monitor.Exit(_monitor);
        }

        public void Dispose()
        {
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>A one-shot or repeating timer (times in ms) on .NET's thread-pool timer.</summary>
    public class CTimer : IDisposable
    {
        private readonly Timer _timer;

        public CTimer(CTimerCallbackFunction callback, long dueTime)
            : this(callback, null, dueTime, Timeout.Infinite)
        {
        }

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(state => callback(state), userSpecific, dueTime, Period(repeatPeriod));
        }

        private static long Period(long repeatPeriod)
        {
            return repeatPeriod > 0 ? repeatPeriod : Timeout.Infinite;
        }

        public void Reset(long dueTime)
        {
            _timer.Change(dueTime, Timeout.Infinite);
        }

        public void Reset(long dueTime, long repeatPeriod)
        {
            _timer.Change(dueTime, Period(repeatPeriod));
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}

// .NET's System.IO, System.Security.Cryptography and System.Xml.Linq do this work: the build imports them.
namespace Crestron.SimplSharp.CrestronIO { }
namespace Crestron.SimplSharp.CrestronXmlLinq { }

namespace Crestron.SimplSharp.Cryptography
{
    /// <summary>
    /// The SDK's CryptoStream lets FlushFinalBlock be called once the writer on it has closed it, as
    /// CrestronCryptoUtility.cs does; .NET's throws. The build names this one CryptoStream.
    /// </summary>
    public class CryptoStream : System.Security.Cryptography.CryptoStream
    {
        public CryptoStream(System.IO.Stream stream, System.Security.Cryptography.ICryptoTransform transform,
            System.Security.Cryptography.CryptoStreamMode mode)
            : base(stream, transform, mode)
        {
        }

        public new void FlushFinalBlock()
        {
            if (!HasFlushedFinalBlock)
                base.FlushFinalBlock();
        }
    }
}
