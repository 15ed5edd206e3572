using System;

namespace Janus.Comms
{
    internal interface ExtendedCommsInterface : CommsInterface, IDisposable
    {
        void SendData(Object msg);
    }
}
