/*
 * Drives a multi-zone amplifier for a SIMPL program. Zone power, mute and volume go out as JSON
 * payloads through a CDAMessageHandler over a TCP socket, and state changes come back to SIMPL
 * through the public delegates. CreateTCPConnection must run first, because it sets the zone
 * count, builds the per-zone LevelHandlers and the message handler, and opens comms. Zone power is
 * tracked locally and reported to SIMPL only while connected, while device power follows the
 * connection and volume replies. Turning every zone off sends the device to standby with
 * wake-on-LAN enabled. Turning a zone on while the device is off repeats wake-on-LAN until a
 * confirmed connect or a volume reply arrives.
 */
namespace Janus.Crestron.RentaRa.CDA_Series
{
    using System;
    using global::Crestron.SimplSharp;
    using Janus.Comms;
    using Janus.Components;
    using Janus.Debug;
    using Janus.MessageHandler;
    using Janus.Timer;
    using Janus.Utils;
    using Newtonsoft.Json.Linq;

    public class DalneLia : IDisposable
    {
        public enum Volume
        {
            /// <summary>
            /// MIN and MAX bound both each zone's LevelHandler and the values _setVolume will send.
            /// </summary>
            MIN = 0,
            MAX = 100, // only whole percents at present	
            OFFSET = 0
        }

        /// <summary>
        /// Every SendToDevice call in this class uses REQUEST_TYPE, with ACTION_GET or ACTION_SET
        /// choosing read or write.
        /// </summary>
        private const ushort REQUEST_TYPE			= 0x02;
        private const ushort ACTION_GET				= 0x01;
        private const ushort ACTION_SET				= 0x02;

        /// <summary>
        /// Volume payloads carry both level and mute; power payloads carry the auto-on and
        /// wake-on-LAN settings.
        /// </summary>
        private const ushort PAYLOAD_TYPE_POWER		= 0x82;
        private const ushort PAYLOAD_TYPE_VOLUME	= 0xca;
        private const ushort PAYLOAD_TYPE_MUTE_AND_MAX_VOL = 0xd1;
        
        private const int IP_BUFFER_SIZE = 32000;

        /// <summary>
        /// States reported by the message handler; ConnectionStateChanged treats every other value
        /// as a disconnect.
        /// </summary>
        private const int STATE_INITIAL_POLL = 32767;
        private const int STATE_CONNECT_CONFIRMED = 32768;

        // Attributes
        protected static readonly Debug DBG = new Debug(typeof(DalneLia).FullName);
        /// <summary>
        /// Set once Dispose(bool) has released resources, so later calls do nothing.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Cleared again by _cancelEnterStandby and by a confirmed connect; while set, the
        /// disconnect status text gains " (Standby)".
        /// </summary>
        private bool _standbyRequested = false; // to override auto-on feedback
        /// <summary>
        /// null before the first connect, then true or false; _updatePower reads it to work out
        /// what SIMPL last saw for each zone.
        /// </summary>
        private bool? _connected = null;
        /// <summary>
        /// Indexed by zone minus one, since the public zone numbers start at 1.
        /// </summary>
        private bool[] _zoneMute = new bool[2];
        private bool[] _zonePower = new bool[2] { true, true }; // assume they're on when the driver first restarts; must honour setting the volume to zero before turning them off.
        private bool _devicePower = false;
        /// <summary>
        /// A slot is non-null for the 2000 ms after PowerOn creates it; _onZoneOnTimer clears and
        /// disposes it.
        /// </summary>
        private AsyncTimer[] _zoneOnTimer = new AsyncTimer[2]; // used when turning zone on to ignore setMuted
        /// <summary>
        /// Calls Wakeup every 10 s. It is stopped on a confirmed connect, on a volume reply while
        /// the device is off, when all zones go off, and on dispose.
        /// </summary>
        private AsyncTimer _wakeOnLANTimer = null;
        /// <summary>
        /// Built by _createWOL only once address, MAC and subnet are all known; while null,
        /// powering on sends no wake packets.
        /// </summary>
        private WakeOnLAN _wakeOnLAN = null;
        private string _subnet = null;
        private string _macAddress = null;
        private string _ipAddress = null;
        private CDAMessageHandler _msgHandler = null;
        /// <summary>
        /// Set by CreateTCPConnection; every zone loop runs from 1 to this value.
        /// </summary>
        private ushort _numZones = 0;

        /// Callbacks (Written in C# as they are specific to CDA to expose to SIMPL)
        public delegate void StringDelegate(SimplSharpString value);
        public delegate void IntegerDelegate(ushort value);
        /// <summary>
        /// Zone callbacks pass the 1-based zone first; power and mute values are 0 or 1.
        /// </summary>
        public delegate void TwoIntegerDelegate(ushort value1, ushort value2);

        /// Delegates
        public bool? Connected 
        { 
            get { return _connected; } 
        }
        public string SubnetMask
        {
            get { return _subnet; }
            // Each setter retries building WakeOnLAN, so these can be set before or after
            // CreateTCPConnection.
            set { _subnet = value; _createWOL(); }
        }
        public string MACAddress
        {
            get { return _macAddress; }
            set { _macAddress = value; _createWOL(); }
        }
        public StringDelegate ConnectionStatusTextDelegate { get; set; }
        public IntegerDelegate ConnectionStatusValueDelegate { get; set; }
        public IntegerDelegate DevicePowerDelegate { get; set; } // 0 - off, 1 - on, Controls Display Power, Power indication
        public TwoIntegerDelegate VolumeDelegate { get; set; } //Set volume slider text
        public TwoIntegerDelegate MuteDelegate { get; set; } 
        public TwoIntegerDelegate PowerDelegate { get; set; } 
        /// <summary>
        /// One LevelHandler per zone, at index zone minus one; created in CreateTCPConnection.
        /// </summary>
        private LevelHandler[] _zoneVolume;

        /********************************************************************
         * Lifecycle
         */

        public DalneLia()
        {
        }

        /// <summary>
        /// Commands are split on ';' and then on spaces, and only those whose first word contains
        /// "debug" are forwarded. For example, "debug on; status" forwards just ["debug", "on"].
        /// </summary>
        public void ConsoleCommand(SimplSharpString cmdString)
        {
            string[] commands = cmdString.ToString().Split(new char[] { ';' });
            string[] strArr;
            foreach (string cmd in commands)
            {
                strArr = cmd.Trim().Split(new char[] { ' ' });
                if (strArr[0].ToLower().Contains("debug"))
                    Debug.ConsoleCommand(strArr);
            }
        }

        /// <summary>
        /// Wires each zone's LevelHandler: an output level change sends the volume to the device,
        /// and a feedback change reports it to SIMPL as zone index plus one.
        /// </summary>
        private void _initLevelHandlers()
        {
            for (int i = 0; i < _numZones; i++)
            {
                // to benefit from closure
                ushort output = (ushort)i;

                _zoneVolume[output] = new LevelHandler((float)Volume.MIN, (float)Volume.MAX);

                _zoneVolume[output].onOutputLevelChange = delegate(float level)
                { DBG.d("_volume.onOutputLevelChange " + level);
                  // The float level is truncated, so 42.7 is sent as 42.
                  _setVolume(
                      (ushort)(output + 1),
                      (ushort)(level));
                };

                _zoneVolume[output].onFeedbackLevelChange = delegate(float level)
                { DBG.d("_volume.onFeedbackLevelChange "+level);
                    if (VolumeDelegate != null)
                        VolumeDelegate(
                        (ushort)(output + 1), 
                        (ushort)(level));
                };
            }
        }

        /********************************************************************
         * Implement MessageHandlerDriverInterface
         */
		
        internal void PollStatus()
        {
            // Asks for volume and mute on each zone; the replies arrive in HandleVolume.
            for (ushort i = 1; i <= _numZones; i++)
                GetVolumeZone(i);
        }
		
        private void GetVolumeZone(ushort zone)
        {
            JObject payload = new JObject();
            payload["zone"] = zone;
            // The tag includes the zone, e.g. "GET_VOLUME2", so requests for different zones carry
            // different tags.
            _msgHandler.SendToDevice(
                REQUEST_TYPE, ACTION_GET, PAYLOAD_TYPE_VOLUME, payload,
                "GET_VOLUME" + zone,
                HandleVolume
            );
        }
		
        private void HandleVolume(JObject json, MessageItem lastSent)
        {
            DBG.d("HandleVolume() " + json.ToString());

            // Reads payload.zone plus payload.volume.output and payload.volume.mute from the
            // reply.
            JObject payload = (JObject)json["payload"];
            JObject volumeSetting = (JObject)payload["volume"];
			
            // incoming
            ushort zone			= (ushort)payload["zone"];
            ushort volume		= (ushort)volumeSetting["output"];
            bool mute			= (bool)volumeSetting["mute"];

            // Setting _standbyRequested in _enterStandby stops late replies from flipping device
            // power back on.
            if (!_standbyRequested && !_devicePower)
            {
                // Unit turned on by another app perhaps.  Note that status is updated when any response received from the CDA.
                _stopWakeOnLANTimer();
                _updateDevicePower(true);
            }
            // Zones outside 1 to _numZones, including 0, are ignored.
            if (zone > 0 && zone <= _numZones)
            {
                _zoneVolume[zone - 1].UpdateLevelToActualValue(volume);
                _updateMute(zone, mute);
            }
        }
		
        /// <summary>
        /// Records and reports mute, and treats unmuting as proof the zone is on; muting never
        /// powers a zone off here.
        /// </summary>
        private void _updateMute(ushort zone, bool mute)
        {
            _zoneMute[zone - 1] = mute; // for programmatic enquiries
            if (MuteDelegate != null)
                MuteDelegate(zone,  (ushort)(mute ? 1 : 0));
            if (!mute)
                _updatePower(zone, true); // if the zone is not muted, assume the zone has to be on
        }

        //********************************************************************
        // Implement driver interfaces
        ///*** Call CreateTCPConnection ***///
        public void CreateTCPConnection(string ipAddress, ushort port, ushort numZones)
        {
            // Validate parameters
            if (!IP.validateIPv4Address(ipAddress))
            {
                DBG.e("CreateTCPConnection, Bad address passed as argument - " + ipAddress);
                return;
            }

            // The zone count and level handlers are set up first because the loops below, and
            // every later reply, run over _numZones and index _zoneVolume.
            DBG.d("CreateTCPConnection numZones " + numZones);
            this._numZones      = numZones;
            this._zoneVolume    = new LevelHandler[numZones];
            this._initLevelHandlers();

            // With _zonePower starting true, _updatePower(1, false, true) gives deliverOld true
            // and deliverPower false, so PowerDelegate receives (1, 0); each zone is then reported
            // muted.
            SendConnStatus("DISCONNECTED", 0);
            for (ushort i = 1; i <= _numZones; i++)
            {
                // Passing oldConnected as true makes the initial off state reach PowerDelegate.
                _updatePower(i, false, true);
                _updateMute(i,  true);
            }

            // Create instance of transport 
            DBG.i("CreateTCPConnection,  " + ipAddress + " port = " + port);

            TCPSocketClient commClient = new TCPSocketClient();
            commClient.Initialise(ipAddress, port, IP_BUFFER_SIZE);

            // Remember paramters needed later
            this._ipAddress = ipAddress;
            // A subnet set through SubnetMask is kept; otherwise one is derived from the address
            // so _createWOL has all three values.
            if (string.IsNullOrEmpty(_subnet))
                _subnet = Janus.Utils.IP.defaultSubnet(_ipAddress);
            // Stops any wake timer left from an earlier connection, then rebuilds WakeOnLAN for
            // this address.
            _stopWakeOnLANTimer();
            _createWOL();

            // Create Amp comms message handler
            this._msgHandler = new CDAMessageHandler(this);
            // The state handler is subscribed before OpenComms, so state changes raised once comms
            // start reach ConnectionStateChanged.
            this._msgHandler.SetConfirmConnectionStatus(true);
            this._msgHandler.onConnectStateChanged += new MessageHandlerBase.ConnectStateChangedEventHandler(ConnectionStateChanged);
            this._msgHandler.Initialize(commClient);

            // Kick off comms
            this._msgHandler.OpenComms();
        }

        /********************************************************************
         * Utility functions
         */
		
        private void SendConnStatus(SimplSharpString connStatus, ushort connState)
        {
            // Either delegate may be unassigned; each is called only when set.
            if (this.ConnectionStatusTextDelegate != null)
                this.ConnectionStatusTextDelegate(connStatus);
            if (this.ConnectionStatusValueDelegate != null)
                this.ConnectionStatusValueDelegate(connState);
        }

        /// <summary>
        /// A confirmed connect marks the device on and, on a first connect or a reconnect, replays
        /// zone power and polls. STATE_INITIAL_POLL only polls, and any other state counts as a
        /// disconnect.
        /// </summary>
        private void ConnectionStateChanged(int newState, int oldState)
        {
            if (newState == STATE_CONNECT_CONFIRMED)
            {
                DBG.i("CONNECTED (" + newState + ")");
                this._standbyRequested = false;
                _updateDevicePower(true);// maintain this before _updatePower

                this._stopWakeOnLANTimer();
                // no further impact on device power unless connected
                if (_connected == false || _connected == null )
                {
                    _connected = true;
                    for(ushort i = 1; i <= _numZones; i++)
                        _updatePower(i, _zonePower[i-1], false);
                    SendConnStatus("CONNECTED", 1);
                    PollStatus();
                }
            }
            else if (newState == STATE_INITIAL_POLL)
            {
                // Fires once on Connect
                DBG.i("Initial poll (" + newState + ")");
                PollStatus();
            }
            else
            {
                DBG.i("DISCONNECTED (" + newState + ")");
                // Captured before _connected changes, so each zone that SIMPL last saw as on while
                // connected gets a 0 below, and other zones get nothing.
                bool? oldConnected = _connected;
                if (_connected == true)
                {
                    _connected = false;
                    // For example, "DISCONNECTED (Standby)" after _enterStandby.
                    SendConnStatus("DISCONNECTED" + (_standbyRequested ? " (Standby)" : ""), 0);
                }
                for (ushort i = 1; i <= _numZones; i++)
                    _updatePower(i, false, oldConnected); // to fire off event if previous connection was good
                // Fires DevicePowerDelegate(0) only if the device was on.
                _updateDevicePower(false);
            }
        }

        /********************************************************************
         * Public functions for power
         * The state of power in CDA is represented by Zone power
         * The state of DevicePower is there to assist task management (eg on Zone power on, if DevicePower is off >> wake >>; if Device Power on >> power on just the one zone)
         * The broader system should be concerned with Zone_Power not DevicePower.
         */
        public void DeviceOn()
        {
            DBG.d("DevicePowerOn()");
            // Powers each zone in turn; only a zone found off while the device is off starts
            // wake-on-LAN.
            for (ushort i = 1; i <= _numZones; i++)
                PowerOn(i);
        }

        public void DeviceOff()
        {
            DBG.d("DevicePowerOff()");
            for (ushort i = 1; i <= _numZones; i++)
                PowerOff(i);
        }

        public void DeviceToggle()
        {
            DBG.d("DevicePowerToggle()");
            // On only if every zone is off, otherwise off: zone 1 on and zone 2 off turns both
            // off.
            bool zonesOff = true;
            for (int i = 0; i < _numZones; i++)
            {
                if(_zonePower[i]) zonesOff = false;
            }
            if (zonesOff) this.DeviceOn();
            else this.DeviceOff();
        }

        public void Power(ushort output)
        {
            DBG.d("Zone Power " + output);
            // output is 1-based, like the other zone methods.
            if (_zonePower[output-1])
            {
                PowerOff(output);
            }
            else
            {
                PowerOn(output);
            }
        }

        public void PowerOn(ushort output)
        {
            DBG.d("Zone PowerOn " + output + "; current: " + _zonePower[output-1]);

            // Starts a 2000 ms timer unless this zone already has one; while it exists, Mute
            // toggles for the zone are ignored.
            if (_zoneOnTimer[output-1] == null)
            {
                AsyncTimer t = new AsyncTimer("Zone On Timer " + output);
                _zoneOnTimer[output-1] = t;
                t.Callback = _onZoneOnTimer;
                t.CreateTimer(2000);
            }
            // An already-on zone sends nothing, though the timer above still starts.
            if (!_zonePower[output-1])
            {
                _setPower(output, true);
            }
        }

        /// <summary>
        /// Clears the matching zone slot and drops the callback before disposing the timer.
        /// </summary>
        private void _onZoneOnTimer(AsyncTimer t)
        {
            for (int i = 0; i < _numZones; i++)
            {
                if (_zoneOnTimer[i] == t)
                {
                    _zoneOnTimer[i] = null;
                    break;
                }
            }
            t.Callback = null;
            t.Dispose();
        }

        public void PowerOff(ushort output)
        {
            DBG.d("Zone PowerOff " + output + "; current: " + _zonePower[output-1]);
            // A zone already off sends nothing.
            if (_zonePower[output - 1])
            {
                _setPower(output, false);
            }
        }

        //********************************************************************
        private void _setPower(ushort output, bool value)
        {
            DBG.d("_setPower " + output + " value " + value);
            // Powering on unmutes and powering off mutes; the mute is sent before the local power
            // state changes.
            _setMute (output, !value);
            _updatePower(output, value);

            // When a zone turns on while the device is off, one Wakeup goes now and then repeats
            // every 10 s. When it leaves no zone on, or while disconnected (where _allZonesOff
            // returns true), the device enters standby.
            if (value && !_devicePower)
            {
                DBG.d("_setPower _wakeOnLAN: " + _wakeOnLAN);
                _cancelEnterStandby(); // Ensure auto-standby is not trying to get a device that's being requested to power on
                if (_wakeOnLAN != null)
                {
                    _stopWakeOnLANTimer();
                    _wakeOnLANTimer = new AsyncTimer("WOL Timer");
                    _wakeOnLANTimer.Callback = _onWakeOnLANTimer;
                    _wakeOnLANTimer.CreateTimerWithRepeat(10000, 10000); // Send twice, it could be unreliable
                    _wakeOnLAN.Wakeup();
                }
            }
            else if (_allZonesOff())
            {
                _stopWakeOnLANTimer();
                _enterStandby();
            }
        }

        /// <summary>
        /// Fires on every repeat of the wake timer until _stopWakeOnLANTimer runs.
        /// </summary>
        private void _onWakeOnLANTimer(AsyncTimer timer)
        {
            _wakeOnLAN.Wakeup();
        }

        /// <summary>
        /// Does nothing when no timer exists; otherwise stops, unhooks and disposes it so a new one
        /// can be created.
        /// </summary>
        private void _stopWakeOnLANTimer()
        {
            if (_wakeOnLANTimer != null)
            {
                _wakeOnLANTimer.Stop();
                _wakeOnLANTimer.Callback = null; // release circular reference
                _wakeOnLANTimer.Dispose();
                _wakeOnLANTimer = null;
            }
        }

        /// <summary>
        /// Uses _connected as both the old and the new connection state.
        /// </summary>
        private void _updatePower(ushort zone, bool power)
        {
            _updatePower(zone, power, _connected);
        }

        /// <summary>
        /// SIMPL sees a zone as on only when it is powered and connected, and PowerDelegate fires
        /// only when that view changes. For example, when connected, zone off and power true, old 0
        /// and new 1 send (zone, 1). The same call while disconnected sends nothing but still
        /// stores true.
        /// </summary>
        private void _updatePower(ushort zone, bool power, bool? oldConnected)
        {
            bool deliverOld = _zonePower[zone-1] && oldConnected == true;
            bool deliverPower = power && _connected == true;
            DBG.d("_updatePower requested: " + power
                + "; old: " + deliverOld
                + "; new: " + deliverPower
                + "; internal: " + _zonePower[zone-1]);
            if (power != _zonePower[zone-1])
            {
                _zonePower[zone-1] = power;
            }
            if (PowerDelegate != null)
            {
                if (deliverOld != deliverPower)
                    PowerDelegate(zone, (ushort)( deliverPower ? 1 : 0));
            }
        }

        /// <summary>
        /// Stores device power and calls DevicePowerDelegate only when the value changes.
        /// </summary>
        private void _updateDevicePower(bool power)
        {
            DBG.d("_updateDevicePower requested: "+power+"; old: "+_devicePower+";");
            bool deliverOld = _devicePower;
            _devicePower = power;
            if (DevicePowerDelegate != null)
            {
                if (deliverOld != power)
                    DevicePowerDelegate((ushort)( power ? 1 : 0));
            }
        }

        // Often we want to know when a device has transitioned to fully off, so you can enter a lower power state
        private bool _allZonesOff()
        {
            // Starts true and the loop runs only while connected, so this returns true whenever
            // not connected.
            bool off = true;
            DBG.v("_allZonesOff _connected: " + _connected + " power 1: "+_zonePower[0]+ " power 2: "+_zonePower[1]);
            if (_connected == true)
            {
                for (int i = 0; off && i < _numZones; i++)
                {
                    if (_zonePower[i])
                    {
                        off = false;
                    }
                }
            }
            return (off);
        }

        ////********************************************************************
        public void SetVolume(ushort output, ushort  value)
        {
            DBG.d("SetVolume output " + output +" volume " + value);
            // Exceptions are logged rather than thrown, such as output 0 indexing -1, or a call
            // before CreateTCPConnection while _zoneVolume is null.
            try
            {
                DBG.d("_numZones" + this._numZones);
                DBG.d("_zoneVolume count " + _zoneVolume.Length);
                _zoneVolume[output-1].Level = value;
                _zoneVolume[output-1].UpdateLevelToActualValue(_zoneVolume[output-1].Level);
            }
            catch (Exception err)
            {
                DBG.e("SetVolume error: " + err.ToString());
            }
        }

         private void _setVolume(ushort output, ushort value)
        {
             // The lower bound always holds for a ushort; a value above 100, e.g. 150, is logged
             // and not sent.
             if (value >= (int)Volume.MIN && value <= (int)Volume.MAX)
            {
                JObject payload = new JObject();
                // Sends {zone, volume: {output}} with no reply callback.
                payload["zone"] = output;

                payload["volume"] = new JObject();
                payload["volume"]["output"] = value;
                 _msgHandler.SendToDevice(
                         REQUEST_TYPE, ACTION_SET, PAYLOAD_TYPE_VOLUME,
                         payload,
                         "SET_VOLUME" + output,
                         null
                     );
            }
            else {
                 DBG.d("setVolume Out Of Range - zone: " +  output + " value: " + value);
            }
        }

        ////********************************************************************
        public void PressVolumeUp(ushort output)
        {
            DBG.d("PressVolumeUp()");

            // Steps the zone's level, then pushes that level as the actual value; an invalid
            // output or a missing handler throws to the caller.
            _zoneVolume[output-1].StepUp();
            _zoneVolume[output-1].UpdateLevelToActualValue(_zoneVolume[output-1].Level);
        }

        ////********************************************************************
        public void PressVolumeDown(ushort output)
        { // ** REFERENCED BY SIMPL+
            DBG.d("PressVolumeDown()");

            // Mirror of PressVolumeUp, stepping down.
            _zoneVolume[output-1].StepDown();
            _zoneVolume[output-1].UpdateLevelToActualValue(_zoneVolume[output-1].Level);
        }

        /********************************************************************
         * Mute stuff
         */

        public void Mute(ushort output)
        {
            DBG.d("Mute "+output);
            // The toggle is ignored within 2000 ms of PowerOn; MuteOn and MuteOff are not held
            // back by this timer.
            if (_zoneOnTimer[output-1] != null)
            {
                // attempt to mute or toggle
                DBG.d("Ignoring Mute (toggle) "+output + " shortly after power on");
            } else if (!_zoneMute[output-1])
            {
                MuteOn(output);
            }
            else
            {
                MuteOff(output);
            }
        }
			
        /// <summary>
        /// Updates local mute at once without waiting for the device, and unmuting also marks the
        /// zone powered through _updateMute.
        /// </summary>
        private void _setMute(ushort output, bool value)
        {
            DBG.d("_setMute " + output + " value "+ value);
            JObject payload = new JObject();
            payload["zone"] = output;
            payload["volume"] = new JObject();
            payload["volume"]["mute"] = value;
            _msgHandler.SendToDevice(
                REQUEST_TYPE, ACTION_SET, PAYLOAD_TYPE_VOLUME,
                payload,
                "SET_MUTE_ZONE" + output,
                null
            );
            _updateMute(output, value);
        }
		
        public void MuteOn(ushort output)
        {
            DBG.d("MuteOn " + output);
            // Sends only when the stored mute differs, so repeated MuteOn calls send nothing.
            if (!_zoneMute[output-1])
            {
                _setMute(output, true);
            }
        }
			
        public void MuteOff(ushort output)
        {
            DBG.d("MuteOff "+output);
            if (_zoneMute[output-1])
            {
                _setMute(output, false);
            }
        }

        /********************************************************************
         * Auto on and standby
         */

        private void _setAutoOn(ushort autoOn, bool? wol)
        {
            JObject payload = new JObject();
            payload["autoOn"] = autoOn; // never set 100, reserved for internal unit use
            // A null wol leaves the key out of the payload.
            if(wol!=null)
                payload["wol"] = (bool)wol;
            _msgHandler.SendToDevice(
                REQUEST_TYPE, ACTION_SET, PAYLOAD_TYPE_POWER,
                payload,
                "SET_AUTO_ON",
                null
            );
        }

        private void _enterStandby()
        {
                 // The flag is set before device power is reported off, so volume replies cannot
                 // mark the device on again.
                 _standbyRequested = true;
                 _updateDevicePower (false);
                _setAutoOn(99, true);// 99 == auto-on requested.  wake on lan enabled
        }


        private void _cancelEnterStandby()
        { // when device has been requested to PowerOn for early cancellation of enterStandby()
            JObject payload = new JObject();
            // Clearing the flag lets the next volume reply mark the device on again; the request
            // is a power GET with an empty payload.
            _standbyRequested = false;
            _msgHandler.SendToDevice(
                REQUEST_TYPE, ACTION_GET, PAYLOAD_TYPE_POWER,
                payload,
                "SET_AUTO_ON",
                null
            );
        }

        //********************************************************************
        private void _createWOL()
        {
            // Needs all three values; each rebuild disposes the previous WakeOnLAN.
            if(_ipAddress != null && _macAddress != null && _subnet != null)
            {
                if (_wakeOnLAN != null)
                    _wakeOnLAN.Dispose();
                _wakeOnLAN = new WakeOnLAN(_macAddress, _ipAddress, _subnet, "");
            }
        }

        //********************************************************************
        public void Dispose()
        {
            DBG.d("CDA: Dispose, ConnectionStatusValueDelegate null? " + (ConnectionStatusValueDelegate == null));
            // Disposal goes ahead only while ConnectionStatusValueDelegate is unassigned;
            // otherwise the call does nothing.
            if (ConnectionStatusValueDelegate == null)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        //********************************************************************
        protected virtual void Dispose(bool disposing)
        {
            DBG.d (this.ToString()+".Dispose( " + disposing + ", "+_disposed+" )");
            // Runs once. It stops the wake timer, disposes WakeOnLAN, detaches the state handler,
            // closes and disposes the message handler, then disposes any zone on-timers.
            if (!this._disposed)
            {
                // called during setup to DISCONNECTED which triggers a timer start
                _stopWakeOnLANTimer();
                if (_wakeOnLAN != null)
                {
                    _wakeOnLAN.Dispose();
                }

                DBG.v("CDA Disposing _msgHandler: "+_msgHandler);
                if (_msgHandler != null)
                {
                    // Removing a new delegate for the same method detaches the one added in
                    // CreateTCPConnection.
                    _msgHandler.onConnectStateChanged -= new MessageHandlerBase.ConnectStateChangedEventHandler(ConnectionStateChanged);
                    _msgHandler.CloseComms();
                    _msgHandler.Dispose();
                }

                for (int i = 0; i < _numZones; i++)
                {
                    if (_zoneOnTimer[i] != null)
                    {
                        _zoneOnTimer[i].Stop();
                        _zoneOnTimer[i].Callback = null;
                        _zoneOnTimer[i].Dispose();
                        _zoneOnTimer[i] = null;
                    }
                }
                _disposed = true;
            }
        }
    }

}
