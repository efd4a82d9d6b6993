/*
 * Converts 8-bit RGB to and from the HSV and HSL models. RGBtoHSV yields hue in degrees 0..360
 * with s and v in 0..1, while RGBtoHSL yields all three in 0..1. HSVtoRGB therefore expects
 * degrees and HSLtoRGB a 0..1 hue. Conversions back to bytes truncate through the cast instead of
 * rounding.
 */
using System;

namespace MeldeRix.Util
{
    public static class ColorConversion
    {
        public static void RGBtoHSV(byte r, byte g, byte b, out float h, out float s, out float v)
        {
            // normilize to 0..1 range
            float r1 = r / 255.0f;
            float g1 = g / 255.0f;
            float b1 = b / 255.0f;

            float min = Math.Min(r1, Math.Min(g1, b1));
            float max = Math.Max(r1, Math.Max(g1, b1));
            v = max;

            float diff = max - min;

            // Black: s would divide by zero, so s and h are forced to 0.
            if (max == 0)
            {
                s = 0;
                h = 0; // technically undefined
                return;
            }
            s = diff / max;

            // Greys have no hue, and dividing by diff would fail, so h is 0.
            if (diff == 0)
            {
                h = 0;  // achromatic
                return;
            }

            // Example r=255, g=128, b=0: r1=1, g1≈0.502, diff=1, so h=0.502, which becomes about
            // 30.1° after the *60 below, with s=1 and v=1.
            if (r1 == max)
            {
                h = (g1 - b1) / diff;
            }
            else if (g1 == max)
            {
                h = 2 + (b1 - r1) / diff;
            }
            else
            {
                h = 4 + (r1 - g1) / diff;
            }

            h *= 60;
            // Only the red-max branch goes negative, e.g. r=255, g=0, b=128 gives -30.1°, which
            // wraps to 329.9°.
            if (h < 0)
            {
                h += 360;
            }
        }

        public static void HSVtoRGB(float h, float s, float v, out byte r, out byte g, out byte b)
        {
            // Grey shortcut: hue is ignored and all channels equal v scaled to a byte.
            if (s == 0)
            {
                r = g = b = (byte)(255 * v);
                return;
            }

            // i picks one of six 60° sectors and f is the position inside it; h=30, s=1, v=1 gives
            // i=0, f=0.5, p=0, t=0.5, so r=255, g=127 (127.5 truncated), b=0.
            h /= 60.0f;
            int i = (int)Math.Floor(h);
            float f = h - i;
            float p = v * (1 - s);
            float q = v * (1 - s * f);
            float t = v * (1 - s * (1 - f));

            switch (i)
            {
                case 0:
                    r = (byte)(255 * v);
                    g = (byte)(255 * t);
                    b = (byte)(255 * p);
                    break;
                case 1:
                    r = (byte)(255 * q);
                    g = (byte)(255 * v);
                    b = (byte)(255 * p);
                    break;
                case 2:
                    r = (byte)(255 * p);
                    g = (byte)(255 * v);
                    b = (byte)(255 * t);
                    break;
                case 3:
                    r = (byte)(255 * p);
                    g = (byte)(255 * q);
                    b = (byte)(255 * v);
                    break;
                case 4:
                    r = (byte)(255 * t);
                    g = (byte)(255 * p);
                    b = (byte)(255 * v);
                    break;
                default:
                    r = (byte)(255 * v);
                    g = (byte)(255 * p);
                    b = (byte)(255 * q);
                    break;
            }
        }

        public static void RGBtoHSL(byte r, byte g, byte b, out float h, out float s, out float l)
        {
            // normilize to 0..1 range
            float r1 = r / 255.0f;
            float g1 = g / 255.0f;
            float b1 = b / 255.0f;

            float min = Math.Min(r1, Math.Min(g1, b1));
            float max = Math.Max(r1, Math.Max(g1, b1));

            float diff = max - min;

            // Lightness is the midpoint of the largest and smallest channel.
            l = (max + min) / 2.0f;

            if (diff == 0)
            {
                h = 0; // achromatic
                s = 0;
                return;
            }

            // The divisor depends on which half lightness falls in; r=255, g=128, b=0 gives l=0.5,
            // so s=1/(2-1-0)=1.
            if (l < 0.5)
            {
                s = diff / (max + min);
            }
            else
            {
                s = diff / (2 - max - min);
            }

            // Hue is computed in turns (0..1): for r=255, g=128, b=0 the deltas are 0.5, about
            // 0.583 and about 0.667, so h≈0.084, about 30.1°.
            float delta_R = ((max - r1) / 6.0f + diff / 2.0f) / diff;
            float delta_G = ((max - g1) / 6.0f + diff / 2.0f) / diff;
            float delta_B = ((max - b1) / 6.0f + diff / 2.0f) / diff;

            if (r1 == max)
            {
                h = delta_B - delta_G;
            }
            else if (g1 == max)
            {
                h = 1.0f / 3.0f + delta_R - delta_B;
            }
            else 
            {
                h = 2.0f / 3.0f + delta_G - delta_R;
            }

            // Wraps the hue back into the 0..1 range.
            if (h < 0)
            {
                h += 1;
            }
            if (h > 1)
            {
                h -= 1;
            }
        }

        public static void HSLtoRGB(float h, float s, float l, out byte r, out byte g, out byte b)
        {
            if (s == 0)
            {
                r = g = b = (byte)(255 * l);
                return;
            }

            // var_2 and var_1 are the upper and lower channel levels; red and blue sample the hue
            // shifted by +1/3 and -1/3 turn.
            float var_2 = (l < 0.5f) ? (l * (1 + s)) : (l + s - s * l);
            float var_1 = 2 * l - var_2;

            r = (byte)(255 * Hue_2_RGB(var_1, var_2, h + (1.0f / 3.0f)));
            g = (byte)(255 * Hue_2_RGB(var_1, var_2, h));
            b = (byte)(255 * Hue_2_RGB(var_1, var_2, h - (1.0f / 3.0f)));
        }

        /// <summary>
        /// Wraps vH once into 0..1, then traces the channel: rising from v1 over the first sixth,
        /// flat at v2 until 1/2, falling until 2/3, and v1 after that.
        /// </summary>
        private static float Hue_2_RGB(float v1, float v2, float vH)
        {
            if (vH < 0) vH += 1;
            if (vH > 1) vH -= 1;
            if ((6 * vH) < 1) return (v1 + (v2 - v1) * 6 * vH);
            if ((2 * vH) < 1) return (v2);
            if ((3 * vH) < 2) return (v1 + (v2 - v1) * ((2.0f / 3.0f) - vH) * 6);
            return (v1);
        }
    }
}
