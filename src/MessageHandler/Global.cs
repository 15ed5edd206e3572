namespace Janus.MessageHandler
{
    internal delegate void MessageTimedOutDelegate(MessageItem msg);

    /// <summary>
    /// Labels the message to indicate that it is a stand alone message or
    /// the start of, end of or a part of a tag-wrapped block of messages.
    /// </summary>
    public enum BlockTagsType
    {
        SINGLE,
        BLOCKSTART,
        BLOCKEND,
        INBLOCK,
        NONE
    }
}
