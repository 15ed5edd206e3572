#region Using directives
using Janus;
using Janus.Debug;
using Janus.Timer;
using Janus.Xml;
using System;
using System.Linq;
using System.Text;

using Janus.Comms;
#endregion
namespace Janus.Discovery
{
    public class UpnpDiscoverer : Discoverer<UpnpDevice>
    {

        /// <summary>
        /// The logger is named after the generic base type, so its output carries that type's name.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Discoverer<UpnpDevice>).FullName);

        private UDP udp = new UDP();
        private HTTPClient httpFetch = new HTTPClient();
        private bool _discoveryOn = false;
        private string _serviceType;
        private AsyncTimer _PollingTimer;

        #region "Constructors"
        public UpnpDiscoverer() { }
        #endregion

        #region "Public facing methods - StartDiscovery(), StopDiscovery() and DiscoveryOn"
        public override void StartDiscovery()
        {
            // An empty service type sends an M-SEARCH with an empty ST header.
            StartDiscovery(string.Empty);
        }

        /// <summary>
        /// Start the uPnP discovery process.
        /// </summary>
        public virtual void StartDiscovery(string serviceType)
        {
            DBG.i("Starting discovery");

            this._serviceType = serviceType;

            // Each call adds another subscription, so calling StartDiscovery twice without
            // StopDiscovery makes every reply and status change handled twice.
            udp.DataRX += new Socket.J_SocketRXEventHandler(DataReceive);
            udp.SocketStatusChange += new Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);

            udp.ConnectTo("239.255.255.250", 1900);
        }

        private void OnConnectionChange(Socket socket, Socket.J_SocketStatus status)
        {
            if (Socket.J_SocketStatus.CONNECTED == status)
            {
                _discoveryOn = true;
                MSearch();
            }
            else if (Socket.J_SocketStatus.DISCONNECTED == status)
            {
                // Dropping the timer here means the next CONNECTED event starts polling afresh
                // from MSearch.
                _discoveryOn = false;

                if (null != _PollingTimer)
                {
                    _PollingTimer.Stop();
                    _PollingTimer = null;
                }
            }
        }

        public bool DiscoveryOn { get{return _discoveryOn;} }

        /// <summary>
        /// Stop the uPnP discovery process.
        /// </summary>
        public override void StopDiscovery()
        {
            DBG.i("Stopping discovery");
            udp.Disconnect();
            // Removal with a new delegate instance works because delegates compare equal by target
            // and method.
            udp.DataRX -= new Socket.J_SocketRXEventHandler(DataReceive);
            udp.SocketStatusChange -= new Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
        }
        #endregion


        private void MSearch()
        {
            DBG.d("Sending M-SEARCH");
            // MX:3 allows responders to delay their replies by up to three seconds, and ST selects
            // which devices or services reply.
            String mSearchPacket = "M-SEARCH * HTTP/1.1" + "\r\n" +
                                   "HOST: 239.255.255.250:1900" + "\r\n" +
                                   "ST: " + _serviceType + "\r\n" +
                                   "MAN:\"ssdp:discover\"" + "\r\n" +
                                   "MX:3" + "\r\n" +
                                   "\r\n";

            byte[] msBytes = Encoding.ASCII.GetBytes(mSearchPacket);

            udp.SendData(msBytes);

            // The old timer is stopped before being replaced so a pending tick cannot fire a
            // second search.
            if (null != _PollingTimer)
            {
                _PollingTimer.Stop();
            }

            StartNewPollTimer();
        }

        private void StartNewPollTimer()
        {
            _PollingTimer = new AsyncTimer("DiscoveryPollingTimer");
            _PollingTimer.Callback = new TimerCallback(TimerCalledBack);
            // Start arms a one-shot timer, so polling continues only because each tick calls
            // MSearch, which creates a new timer, giving a search every ten seconds.
            _PollingTimer.Start(10000);
        }

        private void TimerCalledBack(AsyncTimer from)
        {
            MSearch();
        }

        private void DataReceive(Socket socket, byte[] theData)
        {
            String str = Encoding.ASCII.GetString(theData, 0, theData.Length);

            if (str.Contains("HTTP/1.1 200 OK"))
            {
                // The search is case-insensitive; the index is still valid in str because the
                // bytes were decoded as ASCII, so ToLower keeps the length unchanged.
                int locIndex = str.ToLower().IndexOf("location:");
                DBG.d("DataReceive: " + str);

                if (-1 != locIndex)
                {
                    // Adding 9 skips the nine characters of "location:".
                    string locString = str.Substring(locIndex + 9).TrimStart();
                    DBG.d("location: " + locString);

                    locIndex = locString.IndexOf("\r\n");

                    if (-1 != locIndex)
                    {
                        locString = locString.Substring(0, locIndex).Trim();
                    }

                    if (locString.Length > 7)
                    {
                        string ip = locString.Substring(7);

                        if (-1 != ip.IndexOf(":"))
                        {
                            ip = ip.Substring(0, ip.IndexOf(":"));

                            // Request the device xml to parse
                            string response = null;
                            try
                            {
                                // If the fetch fails, a warning is logged, response stays null,
                                // and the reply is ignored.
                                response = httpFetch.GetRequest(locString, null);
                            }
                            catch
                            {
                                DBG.w("Unable to GET uPnP device at location: " + locString);
                            }

                            if (null != response)
                            {
                                // Look for a device.modelName
                                DBG.d("Returning: " + ip);
                                UpnpDevice upnpDevice = null;
                                // An exception before the device object is created leaves it null
                                // so nothing is raised; one thrown while its fields are being read
                                // leaves a partly filled device that is still raised.
                                try
                                {
                                    Element root = Element.Parse(response);

                                    Element device = root.GetElement("device");

                                    upnpDevice = new UpnpDevice();
                                    upnpDevice.DeviceType = device.GetElement("deviceType").GetValueAsString();
                                    upnpDevice.FriendlyName = device.GetElement("friendlyName").GetValueAsString();
                                    upnpDevice.Manufacturer = device.GetElement("manufacturer").GetValueAsString();
                                    upnpDevice.ManufacturerUrl = device.GetElement("manufacturerURL").GetValueAsString();
                                    upnpDevice.ModelDescription = device.GetElement("modelDescription").GetValueAsString();
                                    upnpDevice.ModelName = device.GetElement("modelName").GetValueAsString();
                                    upnpDevice.ModelNumber = device.GetElement("modelNumber").GetValueAsString();
                                    upnpDevice.SerialNumber = device.GetElement("serialNumber").GetValueAsString();
                                    upnpDevice.Udn = device.GetElement("UDN").GetValueAsString();
                                    upnpDevice.Ip = ip;

                                    DBG.i("Found " + upnpDevice.Manufacturer + " " + upnpDevice.ModelName);
                                }
                                catch 
                                {
                                }

                                if (null != upnpDevice)
                                {
                                    RaiseDiscovery(upnpDevice);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
