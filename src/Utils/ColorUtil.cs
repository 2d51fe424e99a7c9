/*
 * Scales a 0–1 colour channel to an int; 0.5 gives 128.
 */
using System;

namespace Evvilio.Utils
{
    class ColorUtil
    {
        public static int ParseColor(double color)
        {
            return Convert.ToInt32(color * 255);
        }
    }
}
