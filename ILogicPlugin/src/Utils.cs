/*
 * ColorRGB stores 8-bit red, green and blue channels and converts to and from
 * System.Drawing.Color, discarding alpha on the way in. ColorUtils converts between these bytes
 * and hue, saturation and lightness values expressed in the range 0 to 1. HSL2RGB picks one of six
 * hue sextants to place the maximum, minimum and intermediate channels; RGB2HSL reverses that from
 * the largest and smallest channel.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;

using System.Drawing;

namespace ILogicPlugin
{
    //utility class that stores the RGB values, it has some methods and includes the conversion to/from the native Color type
    public struct ColorRGB
    {
        public byte R;
        public byte G;
        public byte B;

        /// <summary>
        /// Alpha is not stored, so a translucent Color loses its transparency here.
        /// </summary>
        public ColorRGB(Color value)
        {
            this.R = value.R;
            this.G = value.G;
            this.B = value.B;
        }

        public static implicit operator Color(ColorRGB rgb)
        {
            // The three-argument FromArgb yields a fully opaque color.
            return Color.FromArgb(rgb.R, rgb.G, rgb.B);
        }

        public static explicit operator ColorRGB(Color c)
        {
            return new ColorRGB(c);
        }
    }

    //utility class that has methods for generating the RGB from HSL and vice versa
    public class ColorUtils
    {
        //takes the hue, saturation, lightness values and returns the RGB values
        //based on the algorithm from :
        //http://en.wikipedia.org/wiki/HLS_color_space#Converting_to_RGB
        //all values must be between 0.0 and 1.0
        public static ColorRGB HSL2RGB(double h, double sl, double l)
        {
            double v;
            double r, g, b;

            r = l;
            g = l;
            b = l;

            // v is the largest channel value; for example l=0.5 and s=1 give v=1.
            if (l <= 0.5) v = l * (1.0 + sl);
            else v = (l + sl) - (l * sl);

            double m;
            double sv;
            int sextant;
            double fract, vsf, mid1, mid2;

            // When v is not positive, all three channels stay equal to l, giving black for l=0.
            if (v > 0)
            {
                // m is the smallest channel value, since l is the midpoint of v and m.
                m = l + l - v;

                sv = (v - m) / v;
                h *= 6.0;

                // h=1.0 gives sextant 6, treated like 0; for h=0.5, s=1, l=0.5 the sextant is 3
                // with fract 0, giving r=0, g=1, b=1, which is (0, 255, 255).
                sextant = (int)h;
                fract = h - sextant;

                vsf = v * sv * fract;

                mid1 = m + vsf;
                mid2 = v - vsf;

                switch (sextant)
                {
                    case 0:
                    case 6:
                        r = v;
                        g = mid1;
                        b = m;
                        break;

                    case 1:
                        r = mid2;
                        g = v;
                        b = m;
                        break;

                    case 2:
                        r = m;
                        g = v;
                        b = mid1;
                        break;

                    case 3:
                        r = m;
                        g = mid2;
                        b = v;
                        break;

                    case 4:
                        r = mid1;
                        g = m;
                        b = v;
                        break;

                    case 5:
                        r = v;
                        g = m;
                        b = mid2;
                        break;
                }
            }

            ColorRGB rgb;
            // Convert.ToByte rounds to the nearest integer and throws OverflowException past 255.5
            // or below -0.5, so inputs must stay within 0 to 1.
            rgb.R = Convert.ToByte(r * 255.0f);
            rgb.G = Convert.ToByte(g * 255.0f);
            rgb.B = Convert.ToByte(b * 255.0f);

            return rgb;
        }


        //takes the system color in input and returns the Hue, Saturation, Lightness
        //all values in range 0 - 1
        public static void RGB2HSL(ColorRGB rgb, out double h, out double s, out double l)
        {
            double r = rgb.R / 255d;
            double g = rgb.G / 255d;
            double b = rgb.B / 255d;

            h = 0;
            s = 0;
            l = 0;

            var max = Math.Max(r, g);
            max = Math.Max(max, b);

            var min = Math.Min(r, g);
            min = Math.Min(min, b);

            l = (min + max) / 2;
            // Black returns with hue, saturation and lightness all zero.
            if (l <= 0) return;

            var delta = max - min;
            s = delta;
            // A gray with max equal to min ends here with saturation and hue zero.
            if (s > 0)
                s /= (l <= 0.5) ? (max + min) : (2 - max - min);
            else
                return;

            var dr = (max - r) / delta;
            var dg = (max - g) / delta;
            var db = (max - b) / delta;

            // Hue is first found in sixths from which channel is largest; pure red (255, 0, 0)
            // takes 5 + db = 6, which divides to 1.0 rather than 0.
            if (r == max)
                h = (g == min ? 5.0 + db : 1.0 - dg);
            else if (g == max)
                h = (b == min ? 1.0 + dr : 3.0 - db);
            else
                h = (r == min ? 3.0 + dg : 5.0 - dr);

            h /= 6.0;
        }
    }

}
