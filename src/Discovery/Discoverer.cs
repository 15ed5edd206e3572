/*
 * Abstract base for device discovery. Subclasses implement StartDiscovery and StopDiscovery, and
 * call RaiseDiscovery or RaiseOffline when a device of type T appears or goes away. Those calls
 * forward the device to subscribers of DeviceDiscovered or DeviceOffline.
 */
using System;
using Janus.Utils;

namespace Janus.Discovery
{
	public abstract class Discoverer<T>
	{
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Discoverer<T>).FullName);
		
		// Event Delegate
		public delegate void DiscoveredEventHandler(Discoverer<T> discoverer, T theDevice);
		
		// Events
		public event DiscoveredEventHandler DeviceDiscovered
		{
			// The add and remove accessors of both events take the same
			// DiscoveredEventHandlerLock, so changes to either handler list are serialised against
			// each other.
			add
			{
				try
				{
					DiscoveredEventHandlerLock.Lock();
					_DeviceDiscovered += value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
			remove
			{
				try
				{
					DiscoveredEventHandlerLock.Lock();
					_DeviceDiscovered -= value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
		}

		protected void RaiseDiscovery(T found)
		{
			DBG.d("RaiseDiscovery");
			// With no subscribers, the found device is only logged and then discarded.
			if (_DeviceDiscovered != null)
			{
				DBG.v("RaiseDiscovery1");
				_DeviceDiscovered(this, found);
			}
		}
		
		public event DiscoveredEventHandler DeviceOffline
		{
			add
			{
				try
				{
					DiscoveredEventHandlerLock.Lock();
					_DeviceOffline += value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
			remove
			{
				try
				{
					DiscoveredEventHandlerLock.Lock();
					_DeviceOffline -= value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
		}

		protected void RaiseOffline(T offline)
		{
			DBG.d("RaiseOffline");
			// Same pattern as RaiseDiscovery: an offline device with no subscribers is logged and
			// dropped.
			if (_DeviceOffline != null)
			{
				DBG.v("RaiseOffline1");
				_DeviceOffline(this, offline);
			}
		}

		// Event Handlers
		private event DiscoveredEventHandler _DeviceDiscovered;
		private event DiscoveredEventHandler _DeviceOffline;
		
		// Locks
		private readonly Sync DiscoveredEventHandlerLock = new Sync();
		
		// Abstract methods
		public abstract void StartDiscovery();
		public abstract void StopDiscovery();
	}
}
