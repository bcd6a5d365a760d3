using System;

namespace Support
{
	#pragma warning disable 1591

	internal class FlagSet
	{
		internal bool FirstFlag;
		internal bool SecondFlag;
		internal bool ThirdFlag;

		internal FlagSet(bool first, bool second, bool third)
		{
			FirstFlag = first;
			SecondFlag = second;
			ThirdFlag = third;
		}
	}
	#pragma warning restore 1591
}
namespace Support
{
	#pragma warning disable 1591

	/// <summary>
	/// Stores ints as uints. In an unchecked context the casts only reinterpret the bits, so
	/// negative values round-trip unchanged.
	/// </summary>
	internal class UintList
	{
		internal int MinIndex, MaxIndex;

		private UintStore values = new UintStore();

		internal int Count
		{
			get
			{
				return values.Count;
			}
		}
		internal int this[int index]
		{
			get
			{
				return (int)(values[index]);
			}
			set
			{
				values[index] = (uint)(value);
			}
		}

		internal void Add(int item)
		{
			values.Add((uint)(item));
		}
	}
	#pragma warning restore 1591
}
namespace FlexCel.Core
{
		#pragma warning disable 1591

	// Same as TFont object, but to be used internally as the file does not rely on
	// Microsoft GUI Dlls.
	public class TFlxFont: System.ICloneable
	{
		/// <summary>
		/// Only the name and size are set here. Every other attribute keeps its default value.
		/// </summary>
		public TFlxFont()
		{fontName = "Arial"; fontSize20 = 200;}
		internal TFlxFont(string fntname, int size, TExcelColor color, TFlxFontStyles style, TFlxUnderline underline, Byte family, Byte charset, TFontScheme scheme)
		{
			fontName = fntname;
			fontSize20 = size;
			fontColor = color;
			fontStyle = style;
			fontUnderline = underline;
			fontFamily = family;
			fontCharSet = charset;
			fontScheme = scheme;
		}

		private string fontName;
		public string Name
		{
			get
			{
				return fontName;
			}
			set
			{
				fontName = value;
			}
		}

		private int fontSize20;
		public int Size20
		{
			get
			{
				return fontSize20;
			}
			set
			{
				fontSize20 = value;
			}
		}

		private TExcelColor fontColor;
		public TExcelColor Color
		{
			get
			{
				return fontColor;
			}
			set
			{
				fontColor = value;
			}
		}

		private TFlxFontStyles fontStyle;
		public TFlxFontStyles Style
		{
			get
			{
				return fontStyle;
			}
			set
			{
				fontStyle = value;
			}
		}

		private TFlxUnderline fontUnderline;
		public TFlxUnderline Underline
		{
			get
			{
				return fontUnderline;
			}
			set
			{
				fontUnderline = value;
			}
		}

		private byte fontFamily;
		public byte Family
		{
			get
			{
				return fontFamily;
			}
			set
			{
				fontFamily = value;
			}
		}

		private byte fontCharSet;
		public byte CharSet
		{
			get
			{
				return fontCharSet;
			}
			set
			{
				fontCharSet = value;
			}
		}

		private TFontScheme fontScheme;
		public TFontScheme Scheme
		{
			get
			{
				return fontScheme;
			}
			set
			{
				fontScheme = value;
			}
		}

		/// <summary>
		/// Dest must not be null. Color is set through its property and every other field directly,
		/// with the same result.
		/// </summary>
		public void CopyTo(TFlxFont Dest)
		{
			Dest.fontName = this.fontName;
			Dest.fontSize20 = this.fontSize20;
			Dest.Color = this.Color;
			Dest.fontStyle = this.fontStyle;
			Dest.fontUnderline = this.fontUnderline;
			Dest.fontFamily = this.fontFamily;
			Dest.fontCharSet = this.fontCharSet;
			Dest.fontScheme = this.fontScheme;
		}

		public object Clone()
		{
			return new TFlxFont(fontName, fontSize20, fontColor, fontStyle, fontUnderline, fontFamily, fontCharSet, fontScheme);
		}

		/// <summary>
		/// Compares all eight attributes. Names use string equality, so the comparison is
		/// case-sensitive.
		/// </summary>
		public override bool Equals(object obj)
		{
			TFlxFont Other = obj as TFlxFont;
			if (Other == null) return false;

			return Other.fontName == this.fontName
				&& Other.fontSize20 == this.fontSize20
				&& Other.fontColor == this.fontColor
				&& Other.fontStyle == this.fontStyle
				&& Other.fontUnderline == this.fontUnderline
				&& Other.fontFamily == this.fontFamily
				&& Other.fontCharSet == this.fontCharSet
				&& Other.fontScheme == this.fontScheme;
		}

		/// <summary>
		/// Hashes the same eight attributes that Equals compares, so equal fonts always hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return Support.HashCombiner.HashObjects(new object[]{this.fontName, fontSize20, this.fontColor, (int)(this.fontStyle), (int)(this.fontUnderline), this.fontFamily, this.fontCharSet, (int)(this.fontScheme)});
		}
	}

	/// <summary>
	/// Defines the border for one side of the cell.
	/// </summary>
	public struct TFlxOneBorder
	{
		
		/// <summary>
		/// Constructs a new border. You can create a new border in a Format object by using for example:
		/// Format.Borders.Left = new TFlxOneBorder(TFlxBorderStyle.Thin, MyColor)
		/// </summary>
		/// <param name="aBorderStyle">Style for the new border.</param>
		/// <param name="aColor">Color for the new border.</param>
		public TFlxOneBorder(TFlxBorderStyle aBorderStyle, TExcelColor aColor)
		{
			borderStyle = aBorderStyle;
			borderColor = aColor;
		}

		
		/// <summary>
		/// Style for the border
		/// </summary>
		private TFlxBorderStyle borderStyle;
		public TFlxBorderStyle Style
		{
			get { return borderStyle; }
			set { borderStyle = value; }
		}
		

		/// <summary>
		/// Color of the border
		/// </summary>
		private TExcelColor borderColor;
		public TExcelColor Color
		{
			get { return borderColor; }
			set { borderColor = value; }
		}

		/// <summary>
		/// Reimplemented to compare colors only when needed.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj) 
		{
			if (obj == null || this.GetType() != obj.GetType()) return false;
			TFlxOneBorder Other = (TFlxOneBorder)obj;
			// With no border style, the color cannot be seen, so two None borders are equal
			// whatever their colors.
			if (this.Style == TFlxBorderStyle.None) return Other.Style == this.Style;
			return Other.Style == this.Style && Other.Color == this.Color;
		}

		/// <summary>
		/// Compares two borders
		/// </summary>
		/// <param name="b1">The first border to compare. Will return false if null.</param>
		/// <param name="b2">The second border to compare. Will return false if null.</param>
		/// <returns>True if b1 is equal to b2. False otherwise.</returns>
		public static bool operator==(TFlxOneBorder b1, TFlxOneBorder b2)
		{
			return b1.Equals(b2);
		}

		/// <summary>
		/// Compares two borders.
		/// </summary>
		/// <param name="b1">The first border to compare. Will return false if null.</param>
		/// <param name="b2">The second border to compare. Will return false if null.</param>
		/// <returns>True if b1 is not equal to b2. False otherwise.</returns>
		public static bool operator!=(TFlxOneBorder b1, TFlxOneBorder b2)
		{
			return !(b1 == b2);
		}

		/// <summary>
		/// Reimplemented in order to use only style to calculate the hash when Style==TBorderStyle.None
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Mirrors Equals: None borders ignore color here too, so borders that compare equal
			// also hash equal.
			if (Style == TFlxBorderStyle.None) 
			{
				return Support.HashCombiner.CombineHashes(new int[]{((int)Style).GetHashCode()});
			}
			else
			{
				return Support.HashCombiner.CombineHashes(new int[]{((int)Style).GetHashCode(), Color.GetHashCode()});
			}
		}

	}

	/// <summary>
	/// Defines the borders of the XF.
	/// </summary>
	public class TFlxBorders: System.ICloneable
	{
		public TFlxOneBorder Left;
		public TFlxOneBorder Right;
		public TFlxOneBorder Top;
		public TFlxOneBorder Bottom;
		public TFlxOneBorder Diagonal;
		public TFlxDiagonalBorder DiagonalStyle;

		/// <summary>
		/// Changes all borders to the selected style.
		/// </summary>
		/// <param name="borderStyle">New style for all borders.</param>
		/// <param name="color">New color for all borders.</param>
		public void SetAllBorders(TFlxBorderStyle borderStyle, TExcelColor color)
		{
			Left.Color = color;
			Right.Color = color;
			Top.Color = color;
			Bottom.Color = color;

			Left.Style = borderStyle;
			Right.Style = borderStyle;
			Top.Style = borderStyle;
			Bottom.Style = borderStyle;
		}

		/// <summary>
		/// The fields are value types held directly, so the borders of the copy do not share
		/// storage with the source.
		/// </summary>
		public object Clone()
		{
			return this.MemberwiseClone();
		}

		public override bool Equals(object obj)
		{
			TFlxBorders Other = obj as TFlxBorders;
			if (Other == null) return false;

			return
				Left == Other.Left &&
				Right == Other.Right &&
				Top == Other.Top &&
				Bottom == Other.Bottom &&
				Diagonal == Other.Diagonal &&
				DiagonalStyle == Other.DiagonalStyle;
		}

		public override int GetHashCode()
		{
			return Support.HashCombiner.CombineHashes(new int[]{Left.GetHashCode(), Right.GetHashCode(), Top.GetHashCode(), Bottom.GetHashCode(), Diagonal.GetHashCode(), DiagonalStyle.GetHashCode()});
		}
	}

	/// <summary>
	/// Defines all the attributes of the pattern for an XF.
	/// </summary>
	public struct TFlxFillPattern
	{
		/// <summary>
		/// Can be For simple materials: None, Solid. 
		/// For hatching type: DarkDown, DarkGrid, DarkHorizontal, DarkUp, DarkVertical, Gray half, Gray quarter, LightDown, 
		/// LightGrid, LightHorizontal, LightTrellis, LightUp, LightVertical, MediumGrey, DarkTrellis.
		/// For gradients: Gradient.
		/// </summary>
		public TFlxPatternStyle Pattern;

		/// <summary>
		/// For solids it uses this color. The opposite for patterns.
		/// </summary>
		public TExcelColor FgColor;

		/// <summary>
		/// For patterns.
		/// </summary>
		public TExcelColor BgColor;

		/// <summary>
		/// For gradients.
		/// </summary>
		private TExcelGradient gradient;
		public TExcelGradient Gradient
		{
			// A stored gradient is reported only while Pattern is Gradient. It stays stored, and
			// shows again if Pattern is set back to Gradient.
			get
			{
				if (Pattern == TFlxPatternStyle.Gradient) return gradient;
				return null;
			}
			set
			{
				// Clearing the gradient leaves Pattern as it is.
				if (value == null) 
				{
					gradient = null;
					return;
				}

				// The gradient is cloned so that later changes to the caller's object do not reach
				// this fill. Setting one also switches Pattern to Gradient.
				gradient = (TExcelGradient)(value.Clone());
				Pattern = TFlxPatternStyle.Gradient;
			}
		}

		/// <summary>
		/// Reimplemented to compare colors and patterns only when needed.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(Object obj) 
		{
			if (obj == null || this.GetType() != obj.GetType()) return false;
			TFlxFillPattern Other = (TFlxFillPattern)obj;
			// With no pattern, colors and gradient are not compared.
			if (this.Pattern == TFlxPatternStyle.None) return Other.Pattern == TFlxPatternStyle.None;

			// Solid fills ignore BgColor, so two solids that differ only in background are equal.
			bool Solids = Pattern == TFlxPatternStyle.Solid && Other.Pattern == TFlxPatternStyle.Solid;
			return Other.Pattern == this.Pattern 
				&& Other.FgColor == this.FgColor 
				&& (Solids || Other.BgColor == this.BgColor)
				&& Other.Gradient == this.Gradient;
		}

		/// <summary>
		/// Compares two patterns
		/// </summary>
		/// <param name="f1">The first pattern to compare. Will return false if null.</param>
		/// <param name="f2">The second pattern to compare. Will return false if null.</param>
		/// <returns>True if f1 is equal to f2. False otherwise.</returns>
		public static bool operator==(TFlxFillPattern f1, TFlxFillPattern f2)
		{
			return f1.Equals(f2);
		}

		/// <summary>
		/// Compares two patterns.
		/// </summary>
		/// <param name="f1">The first pattern to compare. Will return false if null.</param>
		/// <param name="f2">The second pattern to compare. Will return false if null.</param>
		/// <returns>True if f1 is not equal to f2. False otherwise.</returns>
		public static bool operator!=(TFlxFillPattern f1, TFlxFillPattern f2)
		{
			return !(f1 == f2);
		}

		/// <summary>
		/// Reimplemented in order to use only style to calculate the hash when Style==TBorderStyle.None
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Follows the same rules as Equals: only the pattern counts for None, and BgColor
			// counts as 0 for solids.
			if (Pattern == TFlxPatternStyle.None)  return Pattern.GetHashCode();
			int GradientHash = 0;
			if (Gradient != null) GradientHash = Gradient.GetHashCode();
			return Support.HashCombiner.CombineHashes(new int[]{Pattern.GetHashCode(), FgColor.GetHashCode(), Pattern == TFlxPatternStyle.Solid ? 0 : BgColor.GetHashCode(), GradientHash});
		}

		/// <summary>
		/// Returns a new copy of this object
		/// </summary>
		/// <returns></returns>
		public TFlxFillPattern Clone()
		{
			// Going through the Gradient property clones the gradient for the copy, but only while
			// Pattern is Gradient; otherwise the copy's gradient becomes null. Pattern is then set
			// again to the source value.
			TFlxFillPattern x = (TFlxFillPattern)MemberwiseClone();
			x.Gradient = Gradient;
			x.Pattern = Pattern;
			return x;
		}
	}

	/// <summary>
	/// It can be a normal format or a style.
	/// </summary>
	public class TFlxFormat: System.ICloneable
	{
		/// <summary>
		/// Font and Borders start out null here. CreateStandard2007 fills them in, and Clone and
		/// RemapColors need both to be set.
		/// </summary>
		internal TFlxFormat(){}

		private TFlxFont font;
		public TFlxFont Font
		{
			get { return font; }
			set { font = value; }
		}

		private TFlxBorders borders;
		public TFlxBorders Borders
		{
			get { return borders; }
			set { borders = value; }
		}

		private string format;
		public string Format
		{
			get { return format; }
			set { format = value; }
		}

		/// <summary>
		/// FillPattern is a struct kept as a public field. Through a property, callers would change
		/// a copy, and Apply could not pass it by ref.
		/// </summary>
		public TFlxFillPattern FillPattern;

		private THFlxAlignment hAlignment;
		public THFlxAlignment HAlignment
		{
			get { return hAlignment; }
			set { hAlignment = value; }
		}

		private TVFlxAlignment vAlignment;
		public TVFlxAlignment VAlignment
		{
			get { return vAlignment; }
			set { vAlignment = value; }
		}

		private bool locked;
		public bool Locked
		{
			get { return locked; }
			set { locked = value; }
		}

		private bool hidden;
		public bool Hidden
		{
			get { return hidden; }
			set { hidden = value; }
		}

		private bool wrapText;
		public bool WrapText
		{
			get { return wrapText; }
			set { wrapText = value; }
		}

		private bool shrinkToFit;
		public bool ShrinkToFit
		{
			get { return shrinkToFit; }
			set { shrinkToFit = value; }
		}

		private byte rotation;
		public byte Rotation
		{
			get { return rotation; }
			set { rotation = value; }
		}

		private byte indent;
		public byte Indent
		{
			get { return indent; }
			set { indent = value; }
		}

		public bool IsStyle;

		private string parentStyle;
		public string ParentStyle
		{
			get { return parentStyle; }
			set { parentStyle = value; }
		}

		public string NotNullParentStyle
		{
			// A null parent style is treated as "Normal", so null and "Normal" compare alike in
			// TFlxApplyFormat.Apply.
			get { return ParentStyle == null ? "Normal" : ParentStyle;}
		}

		private TLinkedStyle linkedStyle = new TLinkedStyle();
		public TLinkedStyle LinkedStyle
		{
			get { return linkedStyle; }
		}


		private bool lotus123Prefix;
		public bool Lotus123Prefix
		{
			get { return lotus123Prefix; }
			set { lotus123Prefix = value; }
		}

		/// <summary>
		/// Font, Borders, FillPattern and LinkedStyle are copied on their own so the clone can be
		/// changed without touching the source. The Format string is shared.
		/// </summary>
		public object Clone()
		{
			TFlxFormat Result = (TFlxFormat)(this.MemberwiseClone());
			Result.Font = (TFlxFont)(this.Font.Clone());
			Result.Borders = (TFlxBorders)(this.Borders.Clone());
			Result.FillPattern = this.FillPattern.Clone();
			Result.linkedStyle = (TLinkedStyle)(linkedStyle.Clone());
			return Result;
		}

		internal void RemapColors(IFlexCelPalette imported, IFlexCelPalette destination)
		{
			// FillPattern and the border sides are fields, so these assignments change the stored
			// values and not copies.
			Font.Color = TExcelColor.RemapColor(Font.Color, imported, destination);

			FillPattern.FgColor = TExcelColor.RemapColor(FillPattern.FgColor, imported, destination);
			FillPattern.BgColor = TExcelColor.RemapColor(FillPattern.BgColor, imported, destination);

			Borders.Left.Color = TExcelColor.RemapColor(Borders.Left.Color, imported, destination);
			Borders.Top.Color = TExcelColor.RemapColor(Borders.Top.Color, imported, destination);
			Borders.Right.Color = TExcelColor.RemapColor(Borders.Right.Color, imported, destination);
			Borders.Bottom.Color = TExcelColor.RemapColor(Borders.Bottom.Color, imported, destination);
			Borders.Diagonal.Color = TExcelColor.RemapColor(Borders.Diagonal.Color, imported, destination);
		}

	
		/// <summary>
		/// Creates the standard 2007 format for new cells
		/// </summary>
		/// <returns></returns>
		public static TFlxFormat CreateStandard2007()
		{
			// The constructor sets no font or borders, so both are created here before any member
			// is set.
			TFlxFormat result = new TFlxFormat();
			result.font = new TFlxFont();
			result.Font.Name = "Calibri";
			result.Font.Size20 = 220;
			result.Font.Color = TExcelColor.FromTheme(TThemeColor.Foreground1);
			// Sets a family of 2, a theme color and the minor scheme on top of Calibri at Size20
			// 220. The default TFlxFont constructor gives Arial at 200 instead.
			result.Font.Family = 2;
			result.Font.Scheme = TFontScheme.Minor;

			result.FillPattern.Pattern = TFlxPatternStyle.None;
			result.borders = new TFlxBorders();
			result.format = String.Empty;
			result.hAlignment = THFlxAlignment.general;
			result.vAlignment = TVFlxAlignment.bottom;
			// New cells start out locked and not hidden.
			result.locked = true;
			result.hidden = false;
			result.wrapText = false;
			result.shrinkToFit = false;
			result.rotation = 0;
			result.indent = 0;
			result.parentStyle = null;
			result.linkedStyle = new TLinkedStyle();
			result.lotus123Prefix = false;
			result.IsStyle = false;

			return result;
		}


	}

	/// <summary>
	/// Defines what attributes of a TFlxFont should be applied. If an attribute is true, it means that should be applied to this XF
	/// is being used to set another XF, false means that should not.
	/// For example using:
	/// F.Font.Name = true
	/// F.Font.Size20 = true
	/// F.Font.Color = false
	/// F.Font.Style = false
	/// F.Font.UnderLine = false
	/// F.Font.Family = false
	/// F.Font.CharSet = false
	/// F.Font.Scheme = false
	/// 
	/// And applying F to an XF that says:
	/// Font size: 8
	/// Font Name: Batang
	/// Font Color: black
	/// Style: Ordinary
	/// Underline: None
	/// Family: 1
	/// CharSet: 129
	///
	/// Will make that the applied XF has:
	/// Font size: 20 or whatever you set it.
	/// Font Name: Arial or whatever you set it.
	/// Font Color: black
	/// Style: Ordinary
	/// Underline: None
	/// Family: 1
	/// CharSet: 129
	///</summary>
	public class TFlxApplyFont: System.ICloneable
	{
		private bool name;
		public bool Name
		{
			get { return name; }
			set { name = value; }
		}

		private bool size20;
		public bool Size20
		{
			get { return size20; }
			set { size20 = value; }
		}

		private bool color;
		public bool Color
		{
			get { return color; }
			set { color = value; }
		}

		private bool style;
		public bool Style
		{
			get { return style; }
			set { style = value; }
		}

		private bool underline;
		public bool Underline
		{
			get { return underline; }
			set { underline = value; }
		}

		private bool family;
		public bool Family
		{
			get { return family; }
			set { family = value; }
		}

		private bool charSet;
		public bool CharSet
		{
			get { return charSet; }
			set { charSet = value; }
		}

		private bool scheme;
		public bool Scheme
		{
			get { return scheme; }
			set { scheme = value; }
		}

		public void SetAllMembers(bool Value)
		{
			name = Value;
			size20 = Value;
			color = Value;
			style = Value;
			underline = Value;
			family = Value;
			charSet = Value;
			scheme = Value;
		}

		public bool IsEmpty 
		{
			get 
			{
				return !(name || size20 || color || style || underline || family || charSet || scheme);
			}
		}
		
		/// <summary>
		/// Applies this XF over an existing one. Returns true if the original FMT changed.
		/// </summary>
		/// <param name="existingFormat"></param>
		/// <param name="newFormat"></param>
		/// <returns></returns>
		public bool Apply(TFlxFont existingFormat, TFlxFont newFormat)
		{
			bool Result = false;

			if (name && existingFormat.Name != newFormat.Name)
			{
				Result = true;
				existingFormat.Name = newFormat.Name;
			}

			if (size20 && existingFormat.Size20 != newFormat.Size20)
			{
				Result = true;
				existingFormat.Size20 = newFormat.Size20;
			}

			if (color && existingFormat.Color != newFormat.Color)
			{
				Result = true;
				existingFormat.Color = newFormat.Color;
			}

			if (style && existingFormat.Style != newFormat.Style)
			{
				Result = true;
				existingFormat.Style = newFormat.Style;
			}

			if (underline && existingFormat.Underline != newFormat.Underline)
			{
				Result = true;
				existingFormat.Underline = newFormat.Underline;
			}

			if (family && existingFormat.Family != newFormat.Family)
			{
				Result = true;
				existingFormat.Family = newFormat.Family;
			}

			if (charSet && existingFormat.CharSet != newFormat.CharSet)
			{
				Result = true;
				existingFormat.CharSet = newFormat.CharSet;
			}

			if (scheme && existingFormat.Scheme != newFormat.Scheme)
			{
				Result = true;
				existingFormat.Scheme = newFormat.Scheme;
			}

			return Result;
		}

		public object Clone()
		{
			return this.MemberwiseClone();
		}
	}

	public class TFlxApplyBorders: System.ICloneable
	{
		private bool left;
		public bool Left
		{
			get { return left; }
			set { left = value; }
		}

		private bool right;
		public bool Right
		{
			get { return right; }
			set { right = value; }
		}

		private bool top;
		public bool Top
		{
			get { return top; }
			set { top = value; }
		}

		private bool bottom;
		public bool Bottom
		{
			get { return bottom; }
			set { bottom = value; }
		}

		private bool diagonal;
		public bool Diagonal
		{
			get { return diagonal; }
			set { diagonal = value; }
		}

		private bool diagonalStyle;
		public bool DiagonalStyle
		{
			get { return diagonalStyle; }
			set { diagonalStyle = value; }
		}

		public void SetAllMembers(bool Value)
		{
			left = Value;
			right = Value;
			top = Value;
			bottom = Value;
			diagonal = Value;
			diagonalStyle = Value;
		}

		public bool IsEmpty 
		{
			get 
			{
				return !(left || right || top || bottom || diagonal || diagonalStyle);
			}
		}

		/// <summary>
		/// Applies this Borders over an existing Borders. Returns true if the original Borders changed.
		/// </summary>
		/// <param name="existingFormat"></param>
		/// <param name="newFormat"></param>
		/// <returns></returns>
		public bool Apply(TFlxBorders existingFormat, TFlxBorders newFormat)
		{
			bool Result = false;

			if (left && existingFormat.Left != newFormat.Left)
			{
				Result = true;
				existingFormat.Left = newFormat.Left;
			}

			if (right && existingFormat.Right != newFormat.Right)
			{
				Result = true;
				existingFormat.Right = newFormat.Right;
			}

			if (top && existingFormat.Top != newFormat.Top)
			{
				Result = true;
				existingFormat.Top = newFormat.Top;
			}

			if (bottom && existingFormat.Bottom != newFormat.Bottom)
			{
				Result = true;
				existingFormat.Bottom = newFormat.Bottom;
			}

			if (diagonal && existingFormat.Diagonal != newFormat.Diagonal)
			{
				Result = true;
				existingFormat.Diagonal = newFormat.Diagonal;
			}

			if (diagonalStyle && existingFormat.DiagonalStyle != newFormat.DiagonalStyle)
			{
				Result = true;
				existingFormat.DiagonalStyle = newFormat.DiagonalStyle;
			}
			return Result;
		}

		public object Clone()
		{
			return this.MemberwiseClone();
		}
	}

	/// <summary>
	/// A struct like TFlxFillPattern, so it is meant to be held in a field, as
	/// TFlxApplyFormat.FillPattern is.
	/// </summary>
	public struct TFlxApplyFillPattern
	{
		private bool pattern;
		public bool Pattern
		{
			get { return pattern; }
			set { pattern = value; }
		}

		private bool fgColor;
		public bool FgColor
		{
			get { return fgColor; }
			set { fgColor = value; }
		}

		private bool bgColor;
		public bool BgColor
		{
			get { return bgColor; }
			set { bgColor = value; }
		}

		private bool gradient;
		public bool Gradient
		{
			get { return gradient; }
			set { gradient = value; }
		}

		public void SetAllMembers(bool Value)
		{
			pattern = Value;
			fgColor = Value;
			bgColor = Value;
			gradient = Value;
		}

		public bool IsEmpty 
		{
			get 
			{
				return !(pattern || fgColor || bgColor || gradient);
			}
		}

		/// <summary>
		/// Applies this Fill Pattern over an existing Fill Pattern. Returns true if the original Fill Pattern changed.
		/// </summary>
		/// <param name="existingFormat"></param>
		/// <param name="newFormat"></param>
		/// <returns></returns>
		public bool Apply(ref TFlxFillPattern existingFormat, ref TFlxFillPattern newFormat)
		{
			bool Result = false;
			// Pattern is applied before Gradient. Assigning a non-null gradient later forces
			// Pattern back to Gradient.
			if (pattern && existingFormat.Pattern != newFormat.Pattern)
			{
				Result = true;
				existingFormat.Pattern = newFormat.Pattern;
			}

			if (fgColor && existingFormat.FgColor != newFormat.FgColor)
			{
				Result = true;
				existingFormat.FgColor = newFormat.FgColor;
			}

			if (bgColor && existingFormat.BgColor != newFormat.BgColor)
			{
				Result = true;
				existingFormat.BgColor = newFormat.BgColor;
			}

			// Uses object.Equals because either side's gradient may be null; the getter returns
			// null whenever Pattern is not Gradient.
			if (gradient && !object.Equals(existingFormat.Gradient, newFormat.Gradient))
			{
				Result = true;
				existingFormat.Gradient = newFormat.Gradient;
			}
			return Result;
		}

		/// <summary>
		/// Reimplemented to compare colors and patterns only when needed.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(Object obj) 
		{
			if (obj == null || this.GetType() != obj.GetType()) return false;
			TFlxApplyFillPattern Other = (TFlxApplyFillPattern)obj;
			return Other.Pattern == this.Pattern 
				&& Other.FgColor == this.FgColor 
				&& Other.BgColor == this.BgColor
				&& Other.Gradient == this.Gradient;
		}

		/// <summary>
		/// Compares two patterns
		/// </summary>
		/// <param name="f1">The first pattern to compare. Will return false if null.</param>
		/// <param name="f2">The second pattern to compare. Will return false if null.</param>
		/// <returns>True if f1 is equal to f2. False otherwise.</returns>
		public static bool operator==(TFlxApplyFillPattern f1, TFlxApplyFillPattern f2)
		{
			return  f1.Pattern == f2.Pattern 
				&& f1.FgColor == f2.FgColor 
				&& f1.BgColor == f2.BgColor
				&& f1.Gradient == f2.Gradient;
		}

		/// <summary>
		/// Compares two patterns.
		/// </summary>
		/// <param name="f1">The first pattern to compare. Will return false if null.</param>
		/// <param name="f2">The second pattern to compare. Will return false if null.</param>
		/// <returns>True if f1 is not equal to f2. False otherwise.</returns>
		public static bool operator!=(TFlxApplyFillPattern f1, TFlxApplyFillPattern f2)
		{
			return !(f1 == f2);
		}

		/// <summary>
		/// Reimplemented in order to use only style to calculate the hash when Style==TBorderStyle.None
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Each flag takes its own bit, so the 16 possible combinations give 16 distinct
			// hashes.
			return (Pattern?1:0) + (FgColor?2:0) + (BgColor?4:0) + (Gradient?8:0);
		}
	}

	public class TFlxApplyFormat: System.ICloneable
	{
		/// <summary>
		/// FillPattern is a struct, so assigning a new one just clears all four of its flags.
		/// </summary>
		public TFlxApplyFormat()
		{
			font = new TFlxApplyFont();
			borders = new TFlxApplyBorders();
			this.FillPattern = new TFlxApplyFillPattern();
		}

		private TFlxApplyFont font;
		public TFlxApplyFont Font
		{
			get { return font; }
		}

		private TFlxApplyBorders borders;
		public TFlxApplyBorders Borders
		{
			get { return borders; }
		}

		private bool format;
		public bool Format
		{
			get { return format; }
			set { format = value; }
		}

		public TFlxApplyFillPattern FillPattern;

		private bool hAlignment;
		public bool HAlignment
		{
			get { return hAlignment; }
			set { hAlignment = value; }
		}

		private bool vAlignment;
		public bool VAlignment
		{
			get { return vAlignment; }
			set { vAlignment = value; }
		}

		private bool locked;
		public bool Locked
		{
			get { return locked; }
			set { locked = value; }
		}

		private bool hidden;
		public bool Hidden
		{
			get { return hidden; }
			set { hidden = value; }
		}

		private bool parentStyle;
		public bool ParentStyle
		{
			get { return parentStyle; }
			set { parentStyle = value; }
		}

		private bool wrapText;
		public bool WrapText
		{
			get { return wrapText; }
			set { wrapText = value; }
		}

		private bool shrinkToFit;
		public bool ShrinkToFit
		{
			get { return shrinkToFit; }
			set { shrinkToFit = value; }
		}

		private bool rotation;
		public bool Rotation
		{
			get { return rotation; }
			set { rotation = value; }
		}

		private bool indent;
		public bool Indent
		{
			get { return indent; }
			set { indent = value; }
		}


		private bool lotus123Prefix;
		public bool Lotus123Prefix
		{
			get { return lotus123Prefix; }
			set { lotus123Prefix = value; }
		}

		public void SetAllMembers(bool Value)
		{
			font.SetAllMembers(Value);
			borders.SetAllMembers(Value);
			format = Value;
			// Works on the field itself. Were FillPattern a property, this call would change only
			// a copy.
			FillPattern.SetAllMembers(Value);
			hAlignment = Value;
			vAlignment = Value;
			locked = Value;
			hidden = Value;
			parentStyle = Value; 
			wrapText = Value; 
			shrinkToFit = Value; 
			rotation = Value; 
			indent = Value; 
			lotus123Prefix = Value;
		}

		public bool IsEmpty 
		{
			get 
			{
				return IsEmptyEx(true);
			}
		}

		/// <summary>
		/// True when everything except the borders is off. It is also true when the borders are off
		/// as well.
		/// </summary>
		public bool HasOnlyBorders 
		{
			get 
			{
				return IsEmptyEx(false);
			}
		}

		/// <summary>
		/// When alsoTestBorders is false, the border flags are ignored.
		/// </summary>
		private bool IsEmptyEx(bool alsoTestBorders) 
		{
			return font.IsEmpty && !format && FillPattern.IsEmpty
				&& (!alsoTestBorders || Borders.IsEmpty) 
				&& !hAlignment && !vAlignment && !locked && !hidden && !parentStyle 
				&& !wrapText && !shrinkToFit && !rotation && !indent && !lotus123Prefix;
		}

		/// <summary>
		/// Applies this XF over an existing one. Returns true if the original FMT changed.
		/// </summary>
		/// <param name="existingFormat"></param>
		/// <param name="newFormat"></param>
		/// <returns></returns>
		public bool Apply(TFlxFormat existingFormat, TFlxFormat newFormat)
		{
			bool Result = false;

			// Every part runs even after an earlier one has reported a change, so all flagged
			// attributes are applied.
			if (font.Apply(existingFormat.Font, newFormat.Font)) Result = true;
			if (borders.Apply(existingFormat.Borders, newFormat.Borders)) Result = true;
			
			if (format && existingFormat.Format != newFormat.Format)
			{
				Result = true;
				existingFormat.Format = newFormat.Format;
			}

			if (FillPattern.Apply(ref existingFormat.FillPattern, ref newFormat.FillPattern)) Result = true;

			if (hAlignment && existingFormat.HAlignment != newFormat.HAlignment)
			{
				Result = true;
				existingFormat.HAlignment = newFormat.HAlignment;
			}

			if (vAlignment && existingFormat.VAlignment != newFormat.VAlignment)
			{
				Result = true;
				existingFormat.VAlignment = newFormat.VAlignment;
			}

			if (locked && existingFormat.Locked != newFormat.Locked)
			{
				Result = true;
				existingFormat.Locked = newFormat.Locked;
			}

			if (hidden && existingFormat.Hidden != newFormat.Hidden)
			{
				Result = true;
				existingFormat.Hidden = newFormat.Hidden;
			}

			// The parent style and the linked style move together. A change in either one copies
			// both.
			if (parentStyle)
			{
				// Compares with null taken as "Normal", but assigns the raw ParentStyle, which may
				// be null.
				if (existingFormat.NotNullParentStyle != newFormat.NotNullParentStyle ||
					!existingFormat.LinkedStyle.SameData(newFormat.LinkedStyle))
				{
					Result = true;
					existingFormat.ParentStyle = newFormat.ParentStyle;
					existingFormat.LinkedStyle.Assign(newFormat.LinkedStyle);
				}
			}
		
			if (wrapText && existingFormat.WrapText != newFormat.WrapText)
			{
				Result = true;
				existingFormat.WrapText = newFormat.WrapText;
			}

			if (shrinkToFit && existingFormat.ShrinkToFit != newFormat.ShrinkToFit)
			{
				Result = true;
				existingFormat.ShrinkToFit = newFormat.ShrinkToFit;
			}

			if (rotation && existingFormat.Rotation != newFormat.Rotation)
			{
				Result = true;
				existingFormat.Rotation = newFormat.Rotation;
			}

			if (indent && existingFormat.Indent != newFormat.Indent)
			{
				Result = true;
				existingFormat.Indent = newFormat.Indent;
			}

			if (lotus123Prefix && existingFormat.Lotus123Prefix != newFormat.Lotus123Prefix)
			{
				Result = true;
				existingFormat.Lotus123Prefix = newFormat.Lotus123Prefix;
			}

			return Result;
		}

		public object Clone()
		{
			// FillPattern is a struct and comes over with the memberwise copy. Font and Borders
			// are objects, so they are cloned to keep the flags independent.
			TFlxApplyFormat Result = (TFlxApplyFormat)(this.MemberwiseClone());
			Result.font = (TFlxApplyFont)(this.Font.Clone());
			Result.borders = (TFlxApplyBorders)(this.Borders.Clone());
			return Result;
		}
	}

	/// <summary>
	/// Represents the way a style should be linked to the workbook theme.
	/// </summary>
	public class TLinkedStyle: System.ICloneable
	{
		/// <summary>
		/// Every link flag starts true.
		/// </summary>
		private bool automaticChoose = true;
		/// <summary>
		/// Not supported yet.
		/// </summary>
		public bool AutomaticChoose 
		{
			get{return automaticChoose;}
			set{automaticChoose = value;}
		}

		private bool linkedNumericFormat = true;
		public bool LinkedNumericFormat 
		{
			get{return linkedNumericFormat;}
			set{linkedNumericFormat = value;}
		}

		private bool linkedFont = true;
		public bool LinkedFont 
		{
			get{return linkedFont;}
			set{linkedFont = value;}
		}

		private bool linkedAlignment = true;
		public bool LinkedAlignment 
		{
			get{return linkedAlignment;}
			set{linkedAlignment = value;}
		}

		private bool linkedBorder = true;
		public bool LinkedBorder 
		{
			get{return linkedBorder;}
			set{linkedBorder = value;}
		}

		private bool linkedFill = true;
		public bool LinkedFill 
		{
			get{return linkedFill;}
			set{linkedFill = value;}
		}

		private bool linkedProtection = true;
		public bool LinkedProtection 
		{
			get{return linkedProtection;}
			set{linkedProtection = value;}
		}

		/// <summary>
		/// AutomaticChoose is not copied here and is not compared in SameData. Equals and
		/// GetHashCode do include it.
		/// </summary>
		public void Assign(TLinkedStyle newStyle)
		{
			linkedNumericFormat = newStyle.LinkedNumericFormat;
			linkedFont = newStyle.linkedFont;
			linkedAlignment = newStyle.linkedAlignment;
			linkedBorder = newStyle.linkedBorder;
			linkedFill = newStyle.linkedFill;
			linkedProtection = newStyle.LinkedProtection;
		}

		public bool SameData(TLinkedStyle otherStyle)
		{
			return
				linkedNumericFormat == otherStyle.LinkedNumericFormat &&
				linkedFont == otherStyle.linkedFont &&
				linkedAlignment == otherStyle.linkedAlignment &&
				linkedBorder == otherStyle.linkedBorder &&
				linkedFill == otherStyle.linkedFill &&
				linkedProtection == otherStyle.LinkedProtection;
		}

		public object Clone()
		{
			return this.MemberwiseClone();
		}

		/// <summary>
		/// Compares all seven flags, AutomaticChoose included.
		/// </summary>
		public override bool Equals(object obj)
		{
			TLinkedStyle Other = obj as TLinkedStyle;
			if (Other == null) return false;

			if(automaticChoose != Other.automaticChoose) return false;
			if(linkedNumericFormat != Other.linkedNumericFormat) return false;
			if(linkedFont != Other.linkedFont) return false;
			if(linkedAlignment != Other.linkedAlignment) return false;
			if(linkedBorder != Other.linkedBorder) return false;
			if(linkedFill != Other.linkedFill) return false;
			if(linkedProtection != Other.linkedProtection) return false;

			return true;
		}

		public override int GetHashCode()
		{
			return Support.HashCombiner.CombineHashes(new int[]{
				automaticChoose.GetHashCode(),
				linkedNumericFormat.GetHashCode(),
				linkedFont.GetHashCode(),
				linkedAlignment.GetHashCode(),
				linkedBorder.GetHashCode(),
				linkedFill.GetHashCode(),
				linkedProtection.GetHashCode()});
		}
	}
		#pragma warning restore 1591
}
namespace Support
{
		#pragma warning disable 1591

	internal class NumberLabelPair
	{
		private long number;
		private string label;

		public NumberLabelPair(long aNumber, string aLabel)
		{
			number = aNumber;
			label = aLabel;
		}
	}
	#pragma warning restore 1591
}
namespace FlexCel.Core
{
		#pragma warning disable 1591

	/// <summary>
	/// Gives access to read access to the standard Excel document properties.
	/// This is a read-only class, so changing properties here won't affect the Excel file.
	/// If you want to change a property, read it, change it and write it to the new file using
	/// SetStandardProperty. A sample showing that is provided.
	/// </summary>
	public sealed class TDocumentProperties
	{
		private ExcelFile workbook;

		/// <summary>
		/// Reads go straight to the workbook, so values follow whatever it currently holds.
		/// </summary>
		internal TDocumentProperties(ExcelFile aWorkBook)
		{
			workbook = aWorkBook;
		}

		/// <summary>
		/// Gets the value and type of a standard cached document property.
		/// This is a read-only class, so changing properties here won't affect the Excel file.
		/// If you want to change a property, read it, change it and write it to the new file using
		/// SetStandardProperty. A sample showing that is provided.
		/// </summary>
		/// <returns>The cached value of the document property</returns>
		/// <param name="PropertyId">The document Id to get its cached value and type.</param>
		public object GetStandardProperty(TPropertyId PropertyId)
		{
			return workbook.GetStandardProperty(PropertyId);
		}

	}

		#pragma warning restore 1591
}
