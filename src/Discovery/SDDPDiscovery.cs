using System;
using System.Text;
using Janus.Comms;
using Janus.Debug;
using Janus.Timer;
using Janus.Utils;

namespace Janus.Discovery 
{
	public class SDDPDiscoverer : Discoverer<SDDPDevice>
	{
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Discoverer<SDDPDevice>).FullName);

		private static readonly char[] EOLCHARS = new char[]{'\r', '\n'};

		private bool _discoveryOn;
		private UDP _udp;
		private string _deviceType;
		private AsyncTimer _pollingTimer;
		private readonly Locker _udpLocker = new Locker();

		public SDDPDiscoverer()
		{
		}

		public override void StartDiscovery()
		{
			StartDiscovery("*");
		}
		public virtual void StartDiscovery(string deviceType)
		{
			DBG.v("StartDiscovery");
			using(_udpLocker.Acquire())
			{
				// Asking for a different device type restarts the socket so later searches use the
				// new type.
				if(_udp != null && deviceType != _deviceType) 
				{
					StopDiscovery();
				}
				if(_udp == null)
				{
                    DBG.i("Starting SDDP discovery");
					_deviceType = deviceType;
					_udp = new UDP();
					_udp.DataRX += _dataReceive;
					_udp.SocketStatusChange += _onConnectionChange;	
					_udp.ConnectTo("239.255.255.250",1902);
				}
			}
		}

        private void _onConnectionChange(Socket socket, Socket.J_SocketStatus status)
		{
			DBG.d("OnConnectionChange " + socket.GetHashCode() + " status: " + status);
            // SEARCH is sent once per connection; repeated CONNECTED events do not resend it.
            if(Socket.J_SocketStatus.CONNECTED == status && !_discoveryOn)
			{
				_discoveryOn = true;
                _search();
			}
			else if(Socket.J_SocketStatus.DISCONNECTED == status)
			{
				_discoveryOn = false;
				_stopPollingTimer();
			}
		}

		public bool DiscoveryOn
		{
			get { return _discoveryOn; }
		}

		public override void StopDiscovery()
		{
            DBG.i("Stopping SDDP discovery");
			using(_udpLocker.Acquire())
			{
				_stopPollingTimer();
				if(_udp != null)
				{
					_udp.Disconnect();
					_udp.DataRX -= _dataReceive;
					_udp.SocketStatusChange -= _onConnectionChange;
					_udp = null;
				}
			}
		}

		private void _search()
		{
			DBG.d("Sending SEARCH");
			// This is sent to the multicast group, and the polling timer sends it again every 10
			// minutes (10 * 60 * 1000 = 600000 ms).
			string keywords = "SEARCH " + _deviceType + " SDDP/1.0\r\nFrom: \"239.255.255.250:1902\"\r\nTran: \r\nTimeout: 30\r\n";
			byte[] b = Encoding.ASCII.GetBytes(keywords);
			_udp.SendData(b);
			_stopPollingTimer();
			_startPollingTimer();
		}

		private void _startPollingTimer()
		{
			_pollingTimer = new AsyncTimer("SDDPDiscoveryPollingTimer");
			_pollingTimer.Callback = _timerCalledBack;
			_pollingTimer.Start(10 * 60 * 1000);
		}

		private void _stopPollingTimer()
		{
			if(_pollingTimer != null)
			{
				_pollingTimer.Stop();
			}
			_pollingTimer = null;
		}

		private void _timerCalledBack(AsyncTimer from)
		{
			DBG.d("Discovery timer callback " + from.GetHashCode());
			using(_udpLocker.Acquire())
			{
				// The socket may have been stopped since the timer was armed.
				if(_udp != null)
					_search();
			}
		}

		private void _dataReceive(Socket socket, byte[] theData) 
		{
			string dataString = Encoding.UTF8.GetString(theData, 0, theData.Length);
			// Only replies and ALIVE, IDENTIFY or OFFLINE notifications are parsed; other traffic
			// is ignored.
			bool isFound = dataString.IndexOf("SDDP/1.0 200 OK\r\n") == 0 || 
				dataString.IndexOf("NOTIFY ALIVE SDDP/1.0\r\n") == 0 ||
                dataString.IndexOf("NOTIFY IDENTIFY SDDP/1.0\r\n") == 0;
			bool isOffline = dataString.IndexOf("NOTIFY OFFLINE SDDP/1.0\r\n") == 0;
			if (isFound || isOffline)
			{
				DBG.d("DataReceive: " + dataString);
				SDDPDevice found = new SDDPDevice();

				string[] lines = dataString.Split(EOLCHARS);

				foreach(String line in lines)
				{
					int index = line.IndexOf(": ");
					// Splitting on both CR and LF leaves empty lines, which have no ": " and are
					// skipped. index > 0 also rejects a line with an empty name.
					if(index > 0)
					{
						string name = line.Substring(0, index);
						string value = line.Substring(index+2);
						try {
							// Quoted values lose their quotes and have \" and \\ unescaped, so
							// "a\"b" becomes a"b.
							if(value.Length > 1 && value[0] == '"' && value[value.Length-1] == '"')
							{
								value = value.Substring(1, value.Length-2);
								value = value.Replace("\\\"", "\"");
								value = value.Replace("\\\\", "\\");
							}

							switch (name) {
								case "From":
									// The port is dropped, so "host:1902" becomes "host".
									index = value.IndexOf(':');
									if(index < 0) {
										found.Ip = value;
									} else {
										found.Ip = value.Substring(0, index);
									}
									break;
								case "Host":
									found.HostName = value;
									break;
								case "Max-Age":
									found.MaxAge = UInt32.Parse(value);
									break;
								case "Type":
									found.ProductType = value;
									break;
								case "Primary-Proxy":
									found.PrimaryProxy = value;
									break;
								case "Proxies":
									found.Proxies = value;
									break;
								case "Manufacturer":
									found.Manufacturer = value;
									break;
								case "Model":
									found.Model = value;
									break;
								case "Driver":
									found.Driver = value;
									break;
								case "Config-URL":
									found.ConfigURL = value;
									break;
								case "Tran":
									//ignore
									break;
								default:
									DBG.w("Unexpected field in SDDP message: " + name + ": " + value);
									break;
							}
						} catch(Exception e)
						{
							// A bad line, such as a non-numeric Max-Age, is logged and the rest of
							// the message is still used.
							DBG.w("Failed to parse SDDP line: " + line + ": " + e);
						}
					}
				}

				DBG.i("Found " + found);
				if(!found.IsValid) 
				{
					DBG.v("Invalid SDDP message");
				} else if (_deviceType != "*" && found.ProductType != _deviceType 
					&& found.ProductType.IndexOf(_deviceType + ":") != 0) 
				{
					DBG.v("Unwanted SDDP type: " + found.ProductType);
				} else if(isFound)
				{
					DBG.v("Found SDDP device: " + found);
					RaiseDiscovery(found);
				} else 
				{
					DBG.v("SDDP device offline: " + found);
					RaiseOffline(found);
				}
			}
		}
	}
}
