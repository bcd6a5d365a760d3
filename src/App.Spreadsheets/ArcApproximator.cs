/*
 * Collects chart series, ranks and scales series values onto date-aware axes, and turns an
 * elliptical arc into a chain of cubic Bezier points. SeriesValueScaler.LoadValues has to run
 * before GetRank, MinValue, MaxValue or GetRange give loaded results, because one pass over the
 * raw cell values fills the bounds and a rank table. CreateArcBezierPoints first finds a segment
 * count whose segments keep EstimateError within its limit. It then writes a start point and three
 * points per segment, evaluating the tilted ellipse and its tangent at each segment end.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.Render;

namespace App.Spreadsheets
{
	//MAP_CHART: klasa za čuvanje definicija serija, sa jednakim x tačkama
	internal struct ChartSeriesEntry
	{
		internal FlexCel.Core.ChartSeries Series;
		internal FlexCel.Core.ChartSeriesOptions Options;
		internal FlexCel.Core.TPointF[] Points;
		internal AxisSettings UpperErrorBars, LowerErrorBars;

		/// <summary>
		/// Arguments are stored in parameter order, so minScale goes to UpperErrorBars and maxScale
		/// to LowerErrorBars.
		/// </summary>
		internal ChartSeriesEntry(FlexCel.Core.ChartSeries x, FlexCel.Core.TPointF[] y, FlexCel.Core.ChartSeriesOptions c, AxisSettings minScale, AxisSettings maxScale)
		{
			Series = x;
			Points = y;
			Options = c;
			UpperErrorBars = minScale;
			LowerErrorBars = maxScale;
		}
	}

	/// <summary>
	/// Entries are structs, so Add stores a copy and the indexer returns a copy; changing a
	/// returned entry does not change the stored one.
	/// </summary>
	internal class ChartSeriesList
	{
		private List<ChartSeriesEntry> items;
		internal ChartSeriesList()
		{
			items = new List<ChartSeriesEntry>();
		}

		public void Add(ChartSeriesEntry item)
		{
			items.Add(item);
		}

		public ChartSeriesEntry this[int index]
		{
			get { return items[index]; }
		}

		public int Count
		{
			get { return items.Count; }
		}
	}

	/// <summary>
	/// Pairs a value with its position in the source array, so after sorting by Value each entry
	/// still records where it came from.
	/// </summary>
	internal struct IndexedValue: IComparable
	{
		internal int Index;
		internal double Value;

		internal IndexedValue(int index, double value)
		{
			Index = index;
			Value = value;
		}

		/// <summary>
		/// Orders by Value only and ignores Index; an argument that is not a boxed IndexedValue
		/// throws on the unboxing cast.
		/// </summary>
		public int CompareTo(object obj)
		{
			return this.Value.CompareTo(((IndexedValue)obj).Value);
		}
	}

	internal class SeriesValueScaler
	{
		/// <summary>
		/// ranks maps a source position to its place in ascending value order; sortedIndexes maps
		/// places back to positions for the numeric entries.
		/// </summary>
		private int[] ranks;
		private int[] sortedIndexes;
		private ExcelFile workbook;
		internal double MinValue;
		internal double MaxValue;

		internal SeriesValueScaler(ExcelFile xls)
		{
			workbook = xls;
		}

		/// <summary>
		/// Returns false when values is null or any non-null entry is not a double; such entries
		/// are skipped and the rest are still ranked. The bounds hold axis values from ToAxisValue
		/// and keep their previous contents when no entry is a double. Example: {3.0, null, 1.0}
		/// sorts to (2,1),(0,3), giving ranks [1,0,0] and sortedIndexes [2,0,0], where skipped
		/// slots keep the array default 0.
		/// </summary>
		internal bool LoadValues(ChartSeries serie, TimeUnit unit, object[] values)
		{
			if (values == null) return false;

			bool isNumeric = true;
			List<IndexedValue> sortD = new List<IndexedValue>(values.Length);
			bool setMax = true;
			for (int i = 0; i < values.Length; i++)
			{
				if (values[i] == null) continue;
				if (!(values[i] is double)) {isNumeric = false; continue;}
				double v = (double)values[i];
				sortD.Add(new IndexedValue(i, v));
				if (setMax)
				{
					MinValue = ToAxisValue(v, unit);
					MaxValue = MinValue;
					setMax = false;
				}
				else
				{
					double d = ToAxisValue(v, unit);
					if (d < MinValue) MinValue = d;
					if (d > MaxValue) MaxValue = d;
				}
			}

			// Sorts raw values rather than axis values, so values that fall in the same day or
			// month still get distinct ranks.
			sortD.Sort();

			ranks = new int[values.Length];
			sortedIndexes = new int[values.Length];

			for (int j = 0; j < sortD.Count; j++)
			{
				sortedIndexes[j] = sortD[j].Index;
				ranks[sortD[j].Index] = j;
			}

			return isNumeric;
		}

		internal int GetRank(int baseIndex)
		{
			// Before LoadValues has run, or for a position past the loaded length, the position is
			// returned as its own rank.
			if (ranks == null) return baseIndex;
			if (baseIndex >= ranks.Length) return baseIndex;

			return ranks[baseIndex];
		}

		internal double GetRange
		{
			get 
			{
				return MaxValue - MinValue;
			}
		}

		/// <summary>
		/// Moves a date serial back to the start of its day, month or year, using the workbook's
		/// 1904 date setting; any other unit is returned unchanged. Example: with Months, a
		/// mid-March serial becomes the serial for March 1 of that year.
		/// </summary>
		internal double ToAxisValue(double value, TimeUnit unit)
		{
			switch (unit)
			{
				case TimeUnit.Days:
					return Math.Floor(value);
				case TimeUnit.Months:
					DateTime d = FlxDateTime.FromOADate(value, workbook.OptionsDates1904);
					return FlxDateTime.ToOADate(new DateTime(d.Year, d.Month, 1), workbook.OptionsDates1904);
				case TimeUnit.Years:
					return FlxDateTime.ToOADate(new DateTime(FlxDateTime.FromOADate(value, workbook.OptionsDates1904).Year, 1, 1), workbook.OptionsDates1904);
			}
			return value;
		}

		/// <summary>
		/// Steps by whole units through DateTime, so month and year steps follow calendar lengths;
		/// a negative amount moves backwards, and other units return value unchanged.
		/// </summary>
		internal static double AddUnits(double value, TimeUnit unit, int amount, bool dateTime1904)
		{
			switch (unit)
			{
				case TimeUnit.Days:
					DateTime d1 = FlxDateTime.FromOADate(value, dateTime1904);
					return FlxDateTime.ToOADate(d1.AddDays(amount), dateTime1904);
				case TimeUnit.Months:
					DateTime d2 = FlxDateTime.FromOADate(value, dateTime1904);
					return FlxDateTime.ToOADate(d2.AddMonths(amount), dateTime1904);
				case TimeUnit.Years:
					DateTime d3 = FlxDateTime.FromOADate(value, dateTime1904);
					return FlxDateTime.ToOADate(d3.AddYears(amount), dateTime1904);
			}
			return value;
		}

		/// <summary>
		/// Gives fixed day counts for comparing unit sizes: months count as 30 days, years as 365,
		/// and any other unit as 1.
		/// </summary>
		internal static int GetDaysPerUnit(TimeUnit unit)
		{
			switch (unit)
			{
				case TimeUnit.Months:
					return 30;
				case TimeUnit.Years:
					return 365;
			}
			return 1;
		}
	}

	static class ArcApproximator
	{
		private static readonly double[][][] LowRatioCoefficients = {
			new double[][] {
				new double[] {3.85268, -21.229, -0.330434, 0.0127842},
				new double[] {-1.61486, 0.706564, 0.225945, 0.263682},
				new double[] {-0.910164, 0.388383, 0.00551445, 0.00671814},
				new double[] {-0.630184, 0.192402, 0.0098871, 0.0102527}},
			new double[][] {
				new double[] {-0.162211, 9.94329, 0.13723, 0.0124084},
				new double[] {-0.253135, 0.00187735, 0.0230286, 0.01264},
				new double[] {-0.0695069, -0.0437594, 0.0120636, 0.0163087},
				new double[] {-0.0328856, -0.00926032, -0.00173573, 0.00527385}}
		};

		private static readonly double[][][] HighRatioCoefficients = {
			new double[][] {
				new double[] {0.0899116, -19.2349, -4.11711, 0.183362},
				new double[] {0.138148, -1.45804, 1.32044, 1.38474},
				new double[] {0.230903, -0.450262, 0.219963, 0.414038},
				new double[] {0.0590565, -0.101062, 0.0430592, 0.0204699}
			},
			new double[][] {
				new double[] {0.0164649, 9.89394, 0.0919496, 0.00760802},
				new double[] {0.0191603, -0.0322058, 0.0134667, -0.0825018},
				new double[] {0.0156192, -0.017535, 0.00326508, -0.228157},
				new double[] {-0.0236752, 0.0405821, -0.0173086, 0.176187}
			}
		};

		private static readonly double[] SafetyCoefficients = { 0.001, 4.98, 0.207, 0.0067 };

		private static void SetPoint(FlexCel.Core.TPointF[] pts, int i, double x, double y)
		{
			pts[i].X = (float)x;
			pts[i].Y = (float)y;
		}
		/// <summary>
		/// Evaluates (p0·c² + p1·c + p2) / (c + p3) for one four-entry coefficient row.
		/// </summary>
		private static double RationalFunction(double c, double[] p)
		{
			return (c * (p[0] * c + p[1]) + p[2]) / (c + p[3]);
		}

		/// <summary>
		/// Returns an error figure for one segment over parametric angles a..b, which
		/// CreateArcBezierPoints compares against its limit. The second argument divided by the
		/// first picks the table (below 0.25 or not). Each table half gives a term as a series in
		/// cosines of 2, 4 and 6 times the mid-angle. The result scales with axis and grows
		/// exponentially with the segment width d.
		/// </summary>
		private static double EstimateError(double axis, double excentricity, double a, double b)
		{
			double latitude = 0.5 * (a + b);
			double temp = excentricity / axis;
			double d = b - a;
			double sin1 = Math.Cos(2 * latitude);
			double sin2 = Math.Cos(4 * latitude);
			double sin3 = Math.Cos(6 * latitude);

			double[][][] p = temp < 0.25 ? LowRatioCoefficients : HighRatioCoefficients;

			double[] ak = SafetyCoefficients;

			double eta = RationalFunction(temp, p[0][0]) + sin1 * RationalFunction(temp, p[0][1]) + sin2 * RationalFunction(temp, p[0][2]) + sin3 * RationalFunction(temp, p[0][3]);
			double kappa = RationalFunction(temp, p[1][0]) + sin1 * RationalFunction(temp, p[1][1]) + sin2 * RationalFunction(temp, p[1][2]) + sin3 * RationalFunction(temp, p[1][3]);

			return RationalFunction(temp, ak) * axis * Math.Exp(eta + kappa * d);
		}

		/// <summary>
		/// alpha1 and alpha2 are radians measured from the centre before the tilt is applied. The
		/// arc runs from alpha1 towards alpha2, and the result holds 3n+1 points.
		/// </summary>
		internal static FlexCel.Core.TPointF[] CreateArcBezierPoints(double originX, double originY, double semiMajorAxis, double semiMinorAxis, double tilt, double alpha1, double alpha2)
		{
			// Non-positive axes return an empty array, and this also keeps the divisions below
			// away from zero.
			if (semiMajorAxis <= 0 || semiMinorAxis <= 0) return new FlexCel.Core.TPointF[]{};

			// Converts each geometric angle into the ellipse parameter whose point (a·cos f, b·sin
			// f) lies on that ray.
			double f1 = Math.Atan2(Math.Sin(alpha1) / semiMinorAxis, Math.Cos(alpha1) / semiMajorAxis);
			double f2 = Math.Atan2(Math.Sin(alpha2) / semiMinorAxis, Math.Cos(alpha2) / semiMajorAxis);

			double cosTilt = Math.Cos(tilt);
			double sinTilt = Math.Sin(tilt);
			double limit = 0.5;
			double twoPI = 2 * Math.PI;

			// Shifts f2 by whole turns so that 0 ≤ f2 − f1 < 2π. Example on a circle: alpha1 = 0
			// and alpha2 = 3π/2 give f1 = 0 and f2 = −π/2; floor(−0.25) = −1, so f2 becomes 3π/2.
			f2 -= twoPI * Math.Floor((f2 - f1) / twoPI);
			// A sweep requested above π that normalisation brought below π, such as a full turn
			// landing near zero, gets a full turn back.
			if ((alpha2 - alpha1 > Math.PI) && (f2 - f1 < Math.PI)) f2 += twoPI;

			bool done = false;
			int n = 1;
			// Doubles n until every segment of at most π/2 passes the limit, checking up to n =
			// 512. The shift also runs after a passing check, so n ends at twice the passing
			// count: a full circle that first passes at 4 segments leaves n = 8 and 25 points.
			while (!done && n < 1024)
			{
				double delta = (f2 - f1) / n;
				if (delta <= Math.PI / 2)
				{
					double t1 = f1;
					done = true;

					for (int j = 0; done && j < n; ++j)
					{
						double t0 = t1;
						t1 += delta;
						done = EstimateError(semiMajorAxis, semiMinorAxis, t0, t1) <= limit;
					}
				}
				n <<= 1;
			}

			FlexCel.Core.TPointF[] points = new FlexCel.Core.TPointF[3 * n + 1];

			double phiDelta = (f2 - f1) / n;

			double phi = f1;

			double cosPhi = Math.Cos(phi);
			double sinPhi = Math.Sin(phi);
			double sx = semiMajorAxis * cosPhi;
			double sy = semiMinorAxis * sinPhi;
			double dx = semiMajorAxis * sinPhi;
			double dy = semiMinorAxis * cosPhi;
			double thetax = originX + sx * cosTilt - sy * sinTilt;
			double thetay = originY + sx * sinTilt + sy * cosTilt;
			double dthetax = -dx * cosTilt - dy * sinTilt;
			double dthetay = -dx * sinTilt + dy * cosTilt;

			SetPoint(points, 0, thetax, thetay);
			// Control-point distance factor along the tangent. For a circle quadrant (phiDelta =
			// π/2), t = 1 and f = (√7 − 1)/3 ≈ 0.549.
			double t = Math.Tan(0.5 * phiDelta);
			double f = Math.Sin(phiDelta) * (Math.Sqrt(4 + 3 * t * t) - 1) / 3;

			int idx = 1;
			for (int j = 0; j < n; ++j)
			{
				double xp = thetax;
				double yp = thetay;
				double dxp = dthetax;
				double dyp = dthetay;

				phi += phiDelta;

				cosPhi = Math.Cos(phi);
				sinPhi = Math.Sin(phi);
				sx = semiMajorAxis * cosPhi;
				sy = semiMinorAxis * sinPhi;
				dx = semiMajorAxis * sinPhi;
				dy = semiMinorAxis * cosPhi;
				thetax = originX + sx * cosTilt - sy * sinTilt;
				thetay = originY + sx * sinTilt + sy * cosTilt;
				dthetax = -dx * cosTilt - dy * sinTilt;
				dthetay = -dx * sinTilt + dy * cosTilt;

				// The first control point leaves the previous end point along its tangent, and the
				// second enters the new end point against its tangent, both scaled by f.
				SetPoint(points, idx, xp + f * dxp, yp + f * dyp);
				++idx;

				SetPoint(points, idx, thetax - f * dthetax, thetay - f * dthetay);
				++idx;

				SetPoint(points, idx, thetax, thetay);
				++idx;
			}

			return points;
		}
	}
}
