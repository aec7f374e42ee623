/*
 * Packs colors into 24-bit integers and back: BGR puts red in the low byte, RGB puts blue there,
 * so R 0x12, G 0x34, B 0x56 gives 0x563412 or 0x123456. Alpha is dropped and unpacked colors are
 * opaque.
 */
using System;
using System.Drawing;

namespace Gartetix.GartetixX.Tools
{
    public static class ColorTools
    {
        public static int ColorToBgrInt(Color aColor)
        {
            return aColor.R + (aColor.G << 8) + (aColor.B << 16);
        }

        public static Color BgrToColor(int aBgr)
        {
            return Color.FromArgb(255, aBgr & 0xFF, (aBgr & 0xFF00) >> 8, (aBgr & 0xFF0000) >> 16);
        }

        public static int ColorToRgbInt(Color aColor)
        {
            return aColor.ToArgb() & 0xFFFFFF;
        }

        public static Color RgbToColor(int aRgb)
        {
            return Color.FromArgb(255, (aRgb & 0xFF0000) >> 16, (aRgb & 0xFF00) >> 8, (aRgb & 0xFF));
        }
    }
}
