/*
 * Linearly maps a value from one numeric range onto another, without clamping to the target range.
 */
namespace Janus.Utils
{
    public class Maths
    {
        public static float Scale(float raw, float rawMin, float rawMax, float scaledMin,
            float scaledMax)
        {
            float rawDifference = rawMax - rawMin;
            float scaleDifference = scaledMax - scaledMin;

            // Example: raw 5 in 0..10 scaled to 0..100 gives 50; equal rawMin and rawMax yields
            // Infinity or NaN.
            return (((raw - rawMin)*(scaleDifference/rawDifference)) + scaledMin);
        }
    }
}
