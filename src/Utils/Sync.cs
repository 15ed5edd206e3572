/*
 * Wraps a Crestron CCriticalSection behind Lock and Unlock, which callers must pair, as Socket
 * does in try/finally. Locker gives a disposable form: Acquire locks and returns itself, so a
 * using block releases the lock through Dispose. Disposing a Sync only sets a flag.
 */
using System;

using Crestron.SimplSharp;				// For Basic SIMPL# Classes

namespace Janus.Utils
{
	public class Sync : IDisposable
	{
		CCriticalSection _lock = new CCriticalSection();
		private bool _disposed;
		
		public void Lock()
		{
			_lock.Enter();	
		}
		
		public void Unlock()
		{
			_lock.Leave();		
		}

#region Destructors
		~Sync() 
		{ 
			Dispose(false); 
		} 

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				_disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
#endregion		
	}
	
	public class Locker : IDisposable
	{
		private Sync _sync = new Sync();
		
		public Locker()
		{
		}

		public IDisposable Acquire()
		{
			_sync.Lock();
			return this;
		}

		public void Dispose()
		{
			_sync.Unlock();
		}
	}

}
