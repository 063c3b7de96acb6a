/*
 * Blends two colors channel by channel, giving a blue-to-red color scale for a fraction between 0
 * and 1.
 */
using System;
using System.Windows.Media;

namespace Plong
{
  
    public static class ColorHelper
    {
      
            public static Color Interpolate(Color color1, Color color2, double fraction)
            {
                // The fraction is clamped to 0..1, and alpha is not blended: Color.FromRgb always
                // yields an opaque color.
                if (fraction > 1 ) fraction = 1;
                if (fraction < 0 ) fraction = 0;
                var r = Interpolate(color1.R, color2.R, fraction);
                var g = Interpolate(color1.G, color2.G, fraction);
                var b = Interpolate(color1.B, color2.B, fraction);

                return Color.FromRgb(r,g,b);
            }

            private static byte Interpolate(double d1, double d2, double fraction)
            {
                // Linear blend rounded with Math.Round's default to-even rule: from 0 to 255 at
                // 0.5 gives 127.5, which rounds to 128.
                return (byte) Math.Round(d1 + (d2 - d1)*fraction);
            }

            public static Color BlueRed(double fraction)
            {
                // 0 gives DodgerBlue, 1 gives OrangeRed, and values in between blend the two.
                return Interpolate(Colors.DodgerBlue, Colors.OrangeRed , fraction);
            }
    }

   
}
