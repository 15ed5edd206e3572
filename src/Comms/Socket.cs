using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
	/// <summary>
	/// Base for the socket transports. Each event has its own lock, held while handlers are added,
	/// removed and invoked.
	/// </summary>
	abstract class Socket
	{
		public enum J_SocketStatus
		{
			DISCONNECTED,
			CONNECTING,
			CONNECTED
		};

		/// <summary>
		/// Buffer size in bytes used by the two-argument ConnectTo.
		/// </summary>
		public const int DEFAULT_BUFFERSIZE = 32000;

		// Data callbacks
		public delegate void J_SocketStatusChangeEventHandler(Socket j_Socket, J_SocketStatus status);
		public delegate void J_SocketRXEventHandler  (Socket j_Socket, byte[] theData); // Called when data is received on this socket
		/// <summary>
		/// Implementations raise TX with 0 when a send fails.
		/// </summary>
		public delegate void J_SocketTXEventHandler  (Socket j_Socket, int numOfBytes); // TX success is the number of bytes that were sent!
		
		// Data level Public Interface
		public abstract void ConnectTo ( string host, int port, int bufferSize );
		public abstract void ConnectTo ( string host, int port );
		public abstract void Disconnect();
		
		public abstract void SendData    ( byte[] theData );
		public abstract void SendDataASync ( byte[] theData );

		// We need some locks for our data feeds
	    private Sync J_SocketStatusChangeEventHandler_Lock = new Sync();
	    /// <summary>
	    /// Separate locks mean a slow RX handler does not hold up status or TX notifications.
	    /// </summary>
	    private Sync J_SocketRXEventHandler_Lock = new Sync();
	    private Sync J_SocketTXEventHandler_Lock = new Sync();

		
		// Our events (callbacks) - don't have getters/setters generated (erroneous calling)
		private event J_SocketStatusChangeEventHandler _SocketStatusChange;
		private event J_SocketRXEventHandler _DataRX;
		private event J_SocketTXEventHandler _DataTX;

		// setters/getters to control basic control with our lock boundaries
		// We don't allow any callbacks so we can keep control over the events being
		// passed through
		// Callback to the upper layers with our current socket status
        public event J_SocketStatusChangeEventHandler SocketStatusChange
        {
            add 
            { 
                try 
                {
                    J_SocketStatusChangeEventHandler_Lock.Lock();					
                    _SocketStatusChange += value;					
                } 
                finally 
                {
                    J_SocketStatusChangeEventHandler_Lock.Unlock();
                }							
            }
            remove 
            { 
                try 
                {
                    J_SocketStatusChangeEventHandler_Lock.Lock();					
                    _SocketStatusChange -= value;					
                } 
                finally 
                {
                    J_SocketStatusChangeEventHandler_Lock.Unlock();
                }							
            }
        }		

        protected void Raise_SocketStatusChange (Socket j_Socket, J_SocketStatus status)
        {
            try 
			{
	            // Handlers run while the lock is held. Another thread adding or removing a status
	            // handler waits until every handler has returned.
	            J_SocketStatusChangeEventHandler_Lock.Lock();

                // Event will be null if there are no subscribers.
                if (_SocketStatusChange != null) 
                {
                    _SocketStatusChange(j_Socket, status);
                }
			}
			finally
			{
	            J_SocketStatusChangeEventHandler_Lock.Unlock();
			}								
        }

		
		// Callback to the upper layers with our received data and associated socket class
        public event  J_SocketRXEventHandler DataRX
        {
            add 
            { 
                try 
                {
                    J_SocketRXEventHandler_Lock.Lock();					
                    _DataRX += value;					
                } 
                finally 
                {
                    J_SocketRXEventHandler_Lock.Unlock();
                }							
            }
            remove 
            { 
                try 
                {
                    J_SocketRXEventHandler_Lock.Lock();					
                    _DataRX -= value;					
                } 
                finally 
                {
                    J_SocketRXEventHandler_Lock.Unlock();
                }							
            }
        }								

        protected void Raise_RX(Socket j_Socket, byte[] theData)
        {
            try 
			{
	            // Same rule as status. A slow DataRX handler delays the receive callback and any
	            // subscribe or unsubscribe on DataRX.
	            J_SocketRXEventHandler_Lock.Lock();

                // Event will be null if there are no subscribers.
                if (_DataRX != null) 
                {
                    _DataRX(j_Socket, theData);
                }
			}
			finally
			{
	            J_SocketRXEventHandler_Lock.Unlock();
			}			
        }
		
		// Callback to the upper layers with the success or failure of the send
        public event J_SocketTXEventHandler DataTX
        {
            add 
            { 
                try 
                {
                    J_SocketTXEventHandler_Lock.Lock();					
                    _DataTX += value;					
                } 
                finally 
                {
                    J_SocketTXEventHandler_Lock.Unlock();
                }							
            }
            remove 
            { 
                try 
                {
                    J_SocketTXEventHandler_Lock.Lock();					
                    _DataTX -= value;					
                } 
                finally 
                {
                    J_SocketTXEventHandler_Lock.Unlock();
                }							
            }
        }								

        protected void Raise_TX(Socket j_Socket, int numOfBytes)
        {
            try 
			{
	            // Same rule as status, applied to DataTX handlers.
	            J_SocketTXEventHandler_Lock.Lock();

                // Event will be null if there are no subscribers.
                if (_DataTX != null) 
                {
                    _DataTX(j_Socket, numOfBytes);
                }
			}
			finally
			{
	            J_SocketTXEventHandler_Lock.Unlock();
			}			
        }		
	}
}
