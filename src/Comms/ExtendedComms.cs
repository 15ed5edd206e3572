/*
 * Extends the byte-based comms contract with sending an arbitrary message object.
 */
using System;

namespace Janus.Comms
{
    public interface ExtendedCommsInterface : CommsInterface, IDisposable
    {
        void SendData(Object msg);
    }
}
