/*
 * Declares the callback signature for reporting a message item that timed out.
 */
namespace Janus.MessageHandler
{
    internal delegate void MessageTimedOutDelegate(MessageItem msg);
}
