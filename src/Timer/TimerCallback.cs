/*
 * Delegate that AsyncTimer calls when it fires, passing the firing timer.
 */
using Crestron.SimplSharp;

namespace Janus.Timer
{
    public delegate void TimerCallback(AsyncTimer firedBy);
}
