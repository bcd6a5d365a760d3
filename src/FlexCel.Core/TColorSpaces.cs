/*
 * Converts System.Drawing colors to and from linear RGB and HSL. Each conversion builds a new
 * struct from the byte components. Each conversion back goes through FixByte, which rounds and
 * clamps into 0..255. The resulting color is opaque, so alpha is not carried.
 */
using System;
using System.Drawing;

namespace FlexCel.Core
{
	/// <summary>
	/// A color in linear RGB (scRGB), each component between 0 and 1.
	/// </summary>
	public struct TScRGBColor
	{
		public double ScR;
		public double ScG;
		public double ScB;

		public TScRGBColor(double aScR, double aScG, double aScB)
		{
			ScR = aScR;
			ScG = aScG;
			ScB = aScB;
		}

		/// <summary>Linear value of an sRGB byte.</summary>
		public static double SRGBtoRGB(int value)
		{
			double v = value / 255.0;
			// This is the sRGB decoding curve: a straight segment for small values and a 2.4 power
			// above it. For example, 128 gives 0.502 and then about 0.216.
			return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
		}

		private static double RGBtoSRGB(double v)
		{
			// Zero or negative comes out as black. Values above 1 pass through, and FixByte clamps
			// them to 255.
			if (v <= 0) return 0;
			return v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
		}

		/// <summary>A value between 0 and 1 as a byte.</summary>
		public static int FixByte(double value)
		{
			// Rounds to the nearest step, then clamps: 1.2 gives 306, kept as 255.
			return Math.Max(0, Math.Min(255, (int)Math.Round(value * 255)));
		}

		public static explicit operator TScRGBColor(Color c)
		{
			return new TScRGBColor(SRGBtoRGB(c.R), SRGBtoRGB(c.G), SRGBtoRGB(c.B));
		}

		public static implicit operator Color(TScRGBColor c)
		{
			return Color.FromArgb(FixByte(RGBtoSRGB(c.ScR)), FixByte(RGBtoSRGB(c.ScG)), FixByte(RGBtoSRGB(c.ScB)));
		}
	}

	/// <summary>
	/// A color as hue (0 to 360), saturation and luminance (0 to 1).
	/// </summary>
	public struct THSLColor
	{
		public double Hue;
		public double Sat;
		public double Lum;

		public THSLColor(double aHue, double aSat, double aLum)
		{
			// Hue wraps into 0..360, so -30 gives 330 and 400 gives 40. Saturation and luminance
			// are clamped.
			Hue = aHue % 360;
			if (Hue < 0) Hue += 360;
			Sat = Math.Max(0, Math.Min(1, aSat));
			Lum = Math.Max(0, Math.Min(1, aLum));
		}

		public static explicit operator THSLColor(Color c)
		{
			return new THSLColor(c.GetHue(), c.GetSaturation(), c.GetBrightness());
		}

		public static implicit operator Color(THSLColor c)
		{
			if (c.Sat == 0)
			{
				int g = TScRGBColor.FixByte(c.Lum);
				return Color.FromArgb(g, g, g);
			}
			// For hue 0, saturation 1 and luminance 0.5, q is 1 and p is 0. HueToRgb then gives 1,
			// 0 and 0 for the three offsets, which is pure red.
			double q = c.Lum < 0.5 ? c.Lum * (1 + c.Sat) : c.Lum + c.Sat - c.Lum * c.Sat;
			double p = 2 * c.Lum - q;
			double h = c.Hue / 360.0;
			return Color.FromArgb(TScRGBColor.FixByte(HueToRgb(p, q, h + 1 / 3.0)), TScRGBColor.FixByte(HueToRgb(p, q, h)), TScRGBColor.FixByte(HueToRgb(p, q, h - 1 / 3.0)));
		}

		private static double HueToRgb(double p, double q, double t)
		{
			if (t < 0) t += 1;
			if (t > 1) t -= 1;
			if (t < 1 / 6.0) return p + (q - p) * 6 * t;
			if (t < 1 / 2.0) return q;
			if (t < 2 / 3.0) return p + (q - p) * (2 / 3.0 - t) * 6;
			return p;
		}
	}
}
