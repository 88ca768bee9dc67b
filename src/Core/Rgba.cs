/*
 * Rgba.cs — an 8-bit colour that parses and prints #rrggbb / #rrggbbaa.
 */

using System;
using System.Globalization;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>
    /// An immutable 8-bit RGBA colour. Equality and the hash use all four channels.
    /// </summary>
    public struct Rgba : IEquatable<Rgba>
    {
        public readonly byte R;
        public readonly byte G;
        public readonly byte B;
        public readonly byte A;

        /// <summary>
        /// Alpha defaults to 255, which is opaque.
        /// </summary>
        public Rgba(byte r, byte g, byte b, byte a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static bool TryParse(string hex, out Rgba value)
        {
            value = default(Rgba);
            if (string.IsNullOrEmpty(hex)) return false;
            // Surrounding whitespace and one leading '#' are removed. Exactly 6 or 8 hex digits
            // must remain.
            string digits = hex.Trim();
            if (digits.StartsWith("#"))
                digits = digits.Substring(1);
            if (digits.Length != 6 && digits.Length != 8) return false;
            uint packed;
            // With AllowHexSpecifier the text must be bare hex digits. A sign or any other
            // character makes parsing fail.
            if (!uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out packed))
                return false;
            // For example, "#ff8000" packs to 0xFF8000, giving R 255, G 128, B 0 and A 255.
            // "#ff800080" adds A 128.
            if (digits.Length == 6)
                value = new Rgba((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed, 255);
            else
                value = new Rgba((byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
            return true;
        }

        public Rgba WithAlpha(byte a)
        {
            return new Rgba(R, G, B, a);
        }

        // Alpha is written only when not opaque.
        public string ToHex()
        {
            string hex = "#" + R.ToString("x2") + G.ToString("x2") + B.ToString("x2");
            // For example, (255,128,0,255) prints as "#ff8000", and with alpha 128 it prints as
            // "#ff800080". The output is lowercase and is accepted again by TryParse.
            return A != 255 ? hex + A.ToString("x2") : hex;
        }

        public Color ToColor()
        {
            // Each channel is divided by 255, so 255 maps to 1 and 0 maps to 0.
            return new Color(R / 255f, G / 255f, B / 255f, A / 255f);
        }

        public bool Equals(Rgba o)
        {
            return R == o.R && G == o.G && B == o.B && A == o.A;
        }

        public override bool Equals(object o)
        {
            return o is Rgba && Equals((Rgba)o);
        }

        public override int GetHashCode()
        {
            // The four channels are packed into one int. An R above 127 makes the hash negative,
            // and equal colours always give equal hashes.
            return R << 24 | G << 16 | B << 8 | A;
        }

        public override string ToString()
        {
            return ToHex();
        }
    }
}
