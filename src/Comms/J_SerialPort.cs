/*
 * Adapts a string-based SIMPL serial channel to the byte-oriented CommsInterface. Incoming
 * SimplSharpString messages are encoded to bytes with Comms.BYTE_ENCODING and raised on two
 * events. Outgoing byte arrays are decoded back to strings and handed to SerialTxDelegate. No link
 * state is tracked, so Connect and Disconnect only notify listeners.
 */
using System;
using Janus.Utils;
using Crestron.SimplSharp;

namespace Janus.Comms
{
	internal class J_SerialPort : CommsInterface,IDisposable
	{
		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
		private event J_SerialPortRXEventHandler _DataRX;
		/// <summary>
		/// Subscriptions go through J_SerialPortRXEventHandler_Lock so that handlers added or
		/// removed on different threads do not lose updates to the delegate chain.
		/// </summary>
		public event J_SerialPortRXEventHandler DataRX{
			add {
				try
				{
					J_SerialPortRXEventHandler_Lock.Lock();
					_DataRX += value;
				}
				finally
				{
					J_SerialPortRXEventHandler_Lock.Unlock();
				}
			}
			remove {
				try
				{
					J_SerialPortRXEventHandler_Lock.Lock();
					_DataRX -= value;
				}
				finally
				{
					J_SerialPortRXEventHandler_Lock.Unlock();
				}
			}
		}
		public StringParamDelegate SerialTxDelegate{ get; set; }
		private Sync J_SerialPortRXEventHandler_Lock = new Sync();
		public J_SerialPort()
		{
		}
		public void Dispose()
		{
		}
		public void SimplRxSerialMessage(SimplSharpString msg)
		{
			this.dataReceived(msg.ToString());
		}
		/// <summary>
		/// Each event gets its own freshly encoded array, so a handler that changes its bytes does
		/// not affect what the other event's listeners receive.
		/// </summary>
		private void dataReceived(string rx)
		{
			if (_DataRX != null)
			{
				byte[] d = Comms.BYTE_ENCODING.GetBytes(rx.ToString());
				_DataRX(this, d);
			}
			if (onReceivedFromNetwork != null)
			{
				byte[] e = Comms.BYTE_ENCODING.GetBytes(rx.ToString());
				onReceivedFromNetwork(e);
			}
		}
		public void SendData(byte[] msg)
		{
			DBG.d("Serial send: " + msg.Length);
			// With no delegate set, the message is dropped after an error is logged; nothing is
			// queued or thrown.
			if (SerialTxDelegate != null)
			{
				SerialTxDelegate(Comms.BYTE_ENCODING.GetString(msg, 0, msg.Length));
				return;
			}
			DBG.e("Please call SetSerialTxDelegate before sending serial message");
		}
		public bool IsConnected
		{
			// Reports connected regardless of whether Connect or Disconnect has been called.
			get
			{
				return true;
			}
		}
		public void Connect()
		{
			if (onConnectionStatusChanged != null)
			{
				onConnectionStatusChanged(true);
			}
		}
		public void Disconnect()
		{
			if (onConnectionStatusChanged != null)
			{
				onConnectionStatusChanged(false);
			}
		}
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(J_SerialPort).FullName);
		public delegate void J_SerialPortRXEventHandler(J_SerialPort j_Socket, byte[] theData);
	}
}
