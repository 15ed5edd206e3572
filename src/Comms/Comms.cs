using System.Text;

using Janus.Utils;
using Janus.Debug;

namespace Janus.Comms
{
    /// <summary>
    /// Holds the shared byte-to-text encoding; ISO-8859-1 maps each byte 0-255 to the char of equal
    /// value, so round trips keep every byte.
    /// </summary>
    public class Comms
    {
        /// <summary>
        /// The iso-8859-1 text encoding which has a character for every single possible byte. Your keyboard is probably set to
        /// some other encoding breaking the ASCII data stream. seems that Encoding.UTF8 uses way more than 127 characters. 
        /// https://en.wikipedia.org/wiki/ISO/IEC_8859-1#Code_page_layout
        /// </summary>
        public static readonly System.Text.Encoding BYTE_ENCODING = System.Text.Encoding.GetEncoding(28591);
    }
}
