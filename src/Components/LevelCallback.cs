/*
 * Delegate for handlers that take a single float level.
 */
using Janus.Utils;

namespace Janus.Components
{
    public delegate void LevelCallback(float level);
}
