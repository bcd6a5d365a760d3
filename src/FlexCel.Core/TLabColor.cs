using System;
using System.Drawing;

namespace FlexCel.Core
{
	/// <summary>
	/// A color in CIE L*a*b* space (D65 white), where distances match what the eye sees.
	/// </summary>
	internal struct TLabColor
	{
		internal double L;
		internal double A;
		internal double B;

		internal static TLabColor FromColor(Color c)
		{
			TScRGBColor lin = (TScRGBColor)c;
			double r = lin.ScR, g = lin.ScG, b = lin.ScB;
			double x = Pivot((r * 0.4124 + g * 0.3576 + b * 0.1805) / 0.95047);
			double y = Pivot(r * 0.2126 + g * 0.7152 + b * 0.0722);
			double z = Pivot((r * 0.0193 + g * 0.1192 + b * 0.9505) / 1.08883);

			TLabColor Result;
			Result.L = 116 * y - 16;
			Result.A = 500 * (x - y);
			Result.B = 200 * (y - z);
			return Result;
		}

		private static double Pivot(double t)
		{
			return t > 216.0 / 24389.0 ? Math.Pow(t, 1.0 / 3.0) : (24389.0 / 27.0 * t + 16) / 116.0;
		}
	}
}
