using System;
using System.Drawing;

namespace FlexCel.Core
{
	public enum TColorType
	{
		Automatic = 0,
		RGB = 1,
		Theme = 2,
		Indexed = 3
	}

	/// <summary>
	/// Colors of the theme (in the order of the theme color scheme).
	/// </summary>
	public enum TThemeColor
	{
		None = -1,
		Background1 = 0,
		Foreground1 = 1,
		Background2 = 2,
		Foreground2 = 3,
		Accent1 = 4,
		Accent2 = 5,
		Accent3 = 6,
		Accent4 = 7,
		Accent5 = 8,
		Accent6 = 9,
		HyperLink = 10,
		FollowedHyperLink = 11
	}

	public enum TFontScheme
	{
		None = 0,
		Minor = 1,
		Major = 2
	}

	public enum TFlxDiagonalBorder
	{
		None = 0,
		DiagDown = 1,
		DiagUp = 2,
		Both = 3
	}

	/// <summary>
	/// Gives the colors of the workbook palette.
	/// </summary>
	public interface IFlexCelPalette
	{
		/// <summary>Color of the palette entry (1 based, 1..56).</summary>
		Color GetColorPalette(int index);

		/// <summary>The theme of the workbook, not a copy: don't modify it.</summary>
		TTheme GetThemeNoClone();
	}

	/// <summary>
	/// A color of a cell, font or border: automatic, rgb, an index in the palette or a theme color.
	/// </summary>
	public struct TExcelColor : IComparable
	{
		private TColorType fColorType;
		private int fRGB;
		private int fIndex;
		private TThemeColor fTheme;
		private double fTint;

		/// <summary>The standard Excel 97 palette (entries 8 to 63 of BIFF8).</summary>
		internal static readonly int[] DefaultPalette = new int[]
		{
			0x000000, 0xFFFFFF, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF,
			0x800000, 0x008000, 0x000080, 0x808000, 0x800080, 0x008080, 0xC0C0C0, 0x808080,
			0x9999FF, 0x993366, 0xFFFFCC, 0xCCFFFF, 0x660066, 0xFF8080, 0x0066CC, 0xCCCCFF,
			0x000080, 0xFF00FF, 0xFFFF00, 0x00FFFF, 0x800080, 0x800000, 0x008080, 0x0000FF,
			0x00CCFF, 0xCCFFFF, 0xCCFFCC, 0xFFFF99, 0x99CCFF, 0xFF99CC, 0xCC99FF, 0xFFCC99,
			0x3366FF, 0x33CCCC, 0x99CC00, 0xFFCC00, 0xFF9900, 0xFF6600, 0x666699, 0x969696,
			0x003366, 0x339966, 0x003300, 0x333300, 0x993300, 0x993366, 0x333399, 0x333333
		};

		public TColorType ColorType { get { return fColorType; } }
		public int RGB { get { return fRGB; } }
		/// <summary>Index in the palette, 1 based.</summary>
		public int Index { get { return fIndex; } }
		public TThemeColor Theme { get { return fTheme; } }
		public double Tint { get { return fTint; } }

		public static TExcelColor Automatic
		{
			get { return new TExcelColor(); }
		}

		public static TExcelColor FromArgb(int r, int g, int b)
		{
			TExcelColor Result = new TExcelColor();
			Result.fColorType = TColorType.RGB;
			// Alpha is always 0xFF and each component keeps only its low 8 bits, so 256 becomes 0.
			// For example, (255, 128, 0) is stored as 0xFFFF8000, a negative int.
			Result.fRGB = (int)(0xFF000000 | (uint)((r & 0xFF) << 16) | (uint)((g & 0xFF) << 8) | (uint)(b & 0xFF));
			return Result;
		}

		public static TExcelColor FromArgb(int a, int r, int g, int b)
		{
			TExcelColor Result = FromArgb(r, g, b);
			// Replaces only the alpha byte and keeps the rgb from the three-argument overload.
			Result.fRGB = (int)((uint)(a & 0xFF) << 24 | ((uint)Result.fRGB & 0xFFFFFF));
			return Result;
		}

		public static TExcelColor FromColor(Color c)
		{
			return FromArgb(c.A, c.R, c.G, c.B);
		}

		public static implicit operator TExcelColor(Color c)
		{
			return FromColor(c);
		}

		public static TExcelColor FromTheme(TThemeColor themeColor)
		{
			return FromTheme(themeColor, 0);
		}

		public static TExcelColor FromTheme(TThemeColor themeColor, double tint)
		{
			TExcelColor Result = new TExcelColor();
			Result.fColorType = TColorType.Theme;
			Result.fTheme = themeColor;
			Result.fTint = tint;
			return Result;
		}

		/// <summary>
		/// A color from its 1 based palette index.
		/// </summary>
		public static TExcelColor FromIndex(long index)
		{
			TExcelColor Result = new TExcelColor();
			// An index outside 1..56 gives an automatic color instead of failing.
			if (index < 1 || index > DefaultPalette.Length) return Result; //automatic
			Result.fColorType = TColorType.Indexed;
			Result.fIndex = (int)index;
			return Result;
		}

		/// <summary>
		/// A color from the BIFF8 index a record keeps (conditional formats read so).
		/// </summary>
		public static TExcelColor FromColorIndex(long index)
		{
			return FromBiff8ColorIndex(index);
		}

		/// <summary>
		/// A color from its BIFF8 index: 0-7 are the fixed colors, 8-63 the palette, the rest automatic.
		/// </summary>
		public static TExcelColor FromBiff8ColorIndex(long biffIndex)
		{
			// BIFF8 index 8 maps to palette index 1 and 63 maps to 56. Indices 0-7 become fixed
			// rgb colors from the first eight default entries. Negative indices and 64 or more are
			// automatic.
			if (biffIndex >= 8 && biffIndex < 64) return FromIndex(biffIndex - 7);
			if (biffIndex >= 0 && biffIndex < 8) return FromArgb(0xFF, (DefaultPalette[biffIndex] >> 16) & 0xFF, (DefaultPalette[biffIndex] >> 8) & 0xFF, DefaultPalette[biffIndex] & 0xFF);
			return Automatic;
		}

		public static TExcelColor FromBiffIndex(long biffIndex)
		{
			return FromBiff8ColorIndex(biffIndex);
		}

		/// <summary>
		/// Index of this color for BIFF8 (8 to 63), or the automatic index given.
		/// </summary>
		internal int GetBiff8ColorIndex(IFlexCelPalette palette, int automaticIndex)
		{
			switch (fColorType)
			{
				// This is the inverse of FromBiff8ColorIndex: palette index 1 gives 8.
				case TColorType.Indexed: return fIndex + 7;
				case TColorType.Automatic: return automaticIndex;
			}
			// Rgb and theme colors, with their tint applied, map to the palette entry nearest by
			// squared rgb distance. Alpha is ignored, and with strict < a tie keeps the lowest
			// index.
			Color c = ToColor(palette);
			int best = 8; long bestDist = long.MaxValue;
			for (int i = 1; i <= DefaultPalette.Length; i++)
			{
				Color p = palette != null ? palette.GetColorPalette(i) : Color.FromArgb(DefaultPalette[i - 1]);
				long dist = (long)(p.R - c.R) * (p.R - c.R) + (long)(p.G - c.G) * (p.G - c.G) + (long)(p.B - c.B) * (p.B - c.B);
				if (dist < bestDist) { bestDist = dist; best = i + 7; }
			}
			return best;
		}

		internal int GetBiff8ColorIndexNoCache(IFlexCelPalette palette, Support.BorderStyle automatic)
		{
			return GetBiff8ColorIndex(palette, (int)automatic);
		}

		internal int ToColorIndex(IFlexCelPalette palette, Support.BorderStyle automatic)
		{
			return GetBiff8ColorIndex(palette, (int)automatic);
		}

		/// <summary>
		/// Index of this color for BIFF8; a color that is still the one a record read keeps the index it was read with.
		/// </summary>
		internal int GetBiff8ColorIndex(IFlexCelPalette palette, Support.BorderStyle automatic, ref Support.ColorCache cache)
		{
			// The index read from the record is kept only while the color is unchanged and that
			// palette entry still gives the same argb. Otherwise the nearest entry is searched
			// again.
			if (cache.ExtendedColor.Equals(this) && cache.RawIndex >= 8 && cache.RawIndex < 64
				&& FromBiff8ColorIndex(cache.RawIndex).ToColor(palette).ToArgb() == cache.Argb) return cache.RawIndex;
			return GetBiff8ColorIndex(palette, (int)automatic);
		}

		internal int GetCachedPaletteIndex(IFlexCelPalette palette, Support.BorderStyle automatic, ref Support.ColorCache cache)
		{
			return GetBiff8ColorIndex(palette, automatic, ref cache);
		}

		internal byte GetPaletteIndex(IFlexCelPalette palette, Support.BorderStyle automatic)
		{
			return (byte)GetBiff8ColorIndex(palette, (int)automatic);
		}

		/// <summary>The BIFF8 index (8 to 63) of an indexed color.</summary>
		internal int GetRawIndex()
		{
			// Only indexed colors have fIndex set. For any other type this returns 7.
			return fIndex + 7;
		}

		/// <summary>
		/// A color stored as a FullColorExt: type (0 auto, 1 indexed, 2 rgba, 3 theme) at 0, tint as a short at 2, value at 4.
		/// </summary>
		internal static TExcelColor FromExtendedBytes(byte[] data)
		{
			return FromExtendedBytes(data, 0, 2, 4, true);
		}

		/// <summary>
		/// A color stored as type (2 bytes) and value (4 bytes), with a tint stored as a short (from -32767 to 32767) or as a double.
		/// </summary>
		internal static TExcelColor FromExtendedBytes(byte[] data, int typePos, int tintPos, int valuePos, bool shortTint)
		{
			// A short tint is scaled to -1..1, so 16383 gives about 0.5 and -32767 gives -1.
			double tint = shortTint ? BitConverter.ToInt16(data, tintPos) / 32767.0 : BitConverter.ToDouble(data, tintPos);
			long value = BitConverter.ToUInt32(data, valuePos);
			switch (BitConverter.ToUInt16(data, typePos))
			{
				case 1: return FromBiff8ColorIndex(value);
				// The value bytes are read as R, G, B in that order. The fourth byte is ignored
				// and alpha is always 0xFF.
				case 2: return FromArgb(data[valuePos], data[valuePos + 1], data[valuePos + 2]);
				// The theme value is cast without a range check.
				case 3: return FromTheme((TThemeColor)value, tint);
			}
			return Automatic;
		}

		/// <summary>
		/// The same color in the destination palette: indexed colors keep their rgb value.
		/// </summary>
		internal static TExcelColor RemapColor(TExcelColor color, IFlexCelPalette imported, IFlexCelPalette destination)
		{
			// Only indexed colors change. They become the rgb they had in the imported palette, so
			// a different destination palette does not change how they look.
			if (color.ColorType != TColorType.Indexed || imported == null) return color;
			return FromColor(color.ToColor(imported));
		}

		public Color ToColor(IFlexCelPalette palette)
		{
			return ToColor(palette, Color.Black);
		}

		public Color ToColor(IFlexCelPalette palette, Color automaticColor)
		{
			switch (fColorType)
			{
				case TColorType.RGB:
					return Color.FromArgb(fRGB);
				case TColorType.Indexed:
					if (palette != null) return palette.GetColorPalette(fIndex);
					// DefaultPalette entries have no alpha byte, so alpha is forced to 0xFF.
					return Color.FromArgb(0xFF, Color.FromArgb(DefaultPalette[fIndex - 1]));
				case TColorType.Theme:
					// The theme color is resolved through TDrawingColor, and the tint is applied
					// afterwards.
					Color tc = TDrawingColor.FromTheme(fTheme).ToColor(palette);
					return ApplyTint(tc, fTint);
			}
			return automaticColor;
		}

		private static Color ApplyTint(Color c, double tint)
		{
			if (tint == 0) return c;
			// A negative tint scales toward 0 and a positive one toward 255. For example, 200 with
			// -0.25 gives 150, and 200 with 0.5 gives Math.Round(227.5) = 228.
			Func<int, int> t = v => tint < 0 ? (int)Math.Round(v * (1 + tint)) : (int)Math.Round(v * (1 - tint) + 255 * tint);
			return Color.FromArgb(c.A, t(c.R), t(c.G), t(c.B));
		}

		public int CompareTo(object obj)
		{
			// Any object that is not a TExcelColor compares as -1, so Equals with it is false.
			if (!(obj is TExcelColor)) return -1;
			TExcelColor o = (TExcelColor)obj;
			// Field order defines the sort order, so every automatic color sorts before any rgb
			// color.
			int r = fColorType.CompareTo(o.fColorType); if (r != 0) return r;
			r = fRGB.CompareTo(o.fRGB); if (r != 0) return r;
			r = fIndex.CompareTo(o.fIndex); if (r != 0) return r;
			r = fTheme.CompareTo(o.fTheme); if (r != 0) return r;
			return fTint.CompareTo(o.fTint);
		}

		public override bool Equals(object obj)
		{
			return CompareTo(obj) == 0;
		}

		public static bool operator ==(TExcelColor a, TExcelColor b) { return a.Equals(b); }
		public static bool operator !=(TExcelColor a, TExcelColor b) { return !a.Equals(b); }

		public override int GetHashCode()
		{
			// The hash uses every compared field, which keeps it consistent with Equals.
			return ((int)fColorType * 31 + fRGB) * 31 + fIndex * 7 + (int)fTheme + fTint.GetHashCode();
		}
	}

	public enum TDrawingColorType
	{
		RGB = 0,
		System = 1,
		Theme = 2
	}

	public enum TSystemColor
	{
		None = 0,
		NotSystem = 0,
		Window = 1,
		WindowText = 2,
		InfoBk = 3
	}

	/// <summary>
	/// A color of a drawing or of the theme: rgb, a system color or a theme color.
	/// </summary>
	public struct TDrawingColor : IComparable
	{
		private TDrawingColorType fColorType;
		private Color fRGB;
		private TSystemColor fSystem;
		private TThemeColor fTheme;
		private TColorTransform[] fTransforms;

		public TDrawingColorType ColorType { get { return fColorType; } }

		public static TDrawingColor FromSystem(TSystemColor systemColor)
		{
			TDrawingColor Result = new TDrawingColor();
			Result.fColorType = TDrawingColorType.System;
			Result.fSystem = systemColor;
			return Result;
		}

		public static TDrawingColor FromTheme(TThemeColor themeColor)
		{
			TDrawingColor Result = new TDrawingColor();
			Result.fColorType = TDrawingColorType.Theme;
			Result.fTheme = themeColor;
			return Result;
		}

		public static TDrawingColor FromRgb(Color c)
		{
			TDrawingColor Result = new TDrawingColor();
			Result.fColorType = TDrawingColorType.RGB;
			Result.fRGB = c;
			return Result;
		}

		public static implicit operator TDrawingColor(Color c)
		{
			return FromRgb(c);
		}

		/// <summary>
		/// The color with the transformations added after the ones it has.
		/// </summary>
		public static TDrawingColor AddTransform(TDrawingColor aColor, params TColorTransform[] transforms)
		{
			TDrawingColor Result = aColor;
			int n = aColor.fTransforms == null ? 0 : aColor.fTransforms.Length;
			// A new array is always built, so copies of the struct that share the old array are
			// not affected.
			Result.fTransforms = new TColorTransform[n + transforms.Length];
			if (n > 0) Array.Copy(aColor.fTransforms, Result.fTransforms, n);
			Array.Copy(transforms, 0, Result.fTransforms, n, transforms.Length);
			return Result;
		}

		/// <summary>
		/// The color with basicColor in place of the placeholder theme color (TThemeColor.None) theme styles are defined with,
		/// keeping this color's transformations.
		/// </summary>
		public TDrawingColor WithBase(TDrawingColor basicColor)
		{
			// Only the placeholder theme color is replaced. This color's transformations are
			// applied after those of basicColor.
			if (fColorType != TDrawingColorType.Theme || fTheme != TThemeColor.None) return this;
			return fTransforms == null ? basicColor : AddTransform(basicColor, fTransforms);
		}

		public static bool operator ==(TDrawingColor c1, TDrawingColor c2)
		{
			return c1.Equals(c2);
		}

		public static bool operator !=(TDrawingColor c1, TDrawingColor c2)
		{
			return !c1.Equals(c2);
		}

		/// <summary>
		/// The rgb color. Theme colors are taken from the standard Office theme.
		/// </summary>
		public Color ToColor(IFlexCelPalette palette)
		{
			Color Result = BaseColor();
			if (fTransforms != null)
			{
				// Transformations apply in order, each one to the result of the previous one.
				foreach (TColorTransform t in fTransforms) Result = t.Transform(Result);
			}
			return Result;
		}

		private Color BaseColor()
		{
			switch (fColorType)
			{
				case TDrawingColorType.System:
					switch (fSystem)
					{
						case TSystemColor.Window: return Color.White;
						case TSystemColor.WindowText: return Color.Black;
						case TSystemColor.InfoBk: return Color.FromArgb(0xFF, 0xFF, 0xE1);
					}
					return Color.Black;
				case TDrawingColorType.Theme:
					// Out-of-range values, including None (-1), give black. For example, Accent1
					// (4) gives 0x4F81BD.
					if (fTheme < 0 || (int)fTheme >= OfficeTheme.Length) return Color.Black;
					return Color.FromArgb(0xFF, Color.FromArgb(OfficeTheme[(int)fTheme]));
			}
			return fRGB;
		}

		private static readonly int[] OfficeTheme = new int[]
		{
			0xFFFFFF, 0x000000, 0xEEECE1, 0x1F497D, 0x4F81BD, 0xC0504D, 0x9BBB59, 0x8064A2, 0x4BACC6, 0xF79646, 0x0000FF, 0x800080
		};

		public override bool Equals(object obj)
		{
			if (!(obj is TDrawingColor)) return false;
			return CompareTo(obj) == 0;
		}

		public int CompareTo(object obj)
		{
			if (!(obj is TDrawingColor)) return -1;
			TDrawingColor o = (TDrawingColor)obj;
			int r = fColorType.CompareTo(o.fColorType); if (r != 0) return r;
			// Rgb values compare by ARGB, so a named Color and an unnamed one with the same value
			// are equal.
			r = fRGB.ToArgb().CompareTo(o.fRGB.ToArgb()); if (r != 0) return r;
			r = fSystem.CompareTo(o.fSystem); if (r != 0) return r;
			r = fTheme.CompareTo(o.fTheme); if (r != 0) return r;
			// A color with fewer transformations sorts first. The same transformations in a
			// different order are not equal.
			int n = fTransforms == null ? 0 : fTransforms.Length, on = o.fTransforms == null ? 0 : o.fTransforms.Length;
			r = n.CompareTo(on); if (r != 0) return r;
			for (int i = 0; i < n; i++)
			{
				r = fTransforms[i].ColorTransformType.CompareTo(o.fTransforms[i].ColorTransformType); if (r != 0) return r;
				r = fTransforms[i].Value.CompareTo(o.fTransforms[i].Value); if (r != 0) return r;
			}
			return 0;
		}

		public override int GetHashCode()
		{
			// Transformations are left out of the hash, so colors that differ only in them share a
			// hash but are still unequal.
			return ((int)fColorType * 31 + fRGB.ToArgb()) * 31 + (int)fSystem * 7 + (int)fTheme;
		}
	}
}
