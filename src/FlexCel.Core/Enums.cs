/*
 * Declares the enumerations shared across the core spreadsheet library: formula tokens, error
 * codes, OBJ sub-record kinds, and font, alignment, border, drawing, chart, validation and
 * encryption settings, plus two compound-file directory enums in XlsRecords. Where a summary ties
 * a list to file ids, the numbers are those ids, so a value read from a file can be cast straight
 * to the enum; a gap in a list means such a cast can give a value with no name. Besides the enums
 * there is a shallow-cloning effect style list, the CellKey struct that keys cell positions in
 * dictionaries, and the flags that choose which file problems count as errors.
 */
using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Formula token kinds (the BIFF8 ptg ids). The readable names and the ptg names are the same tokens.
	/// </summary>
	public enum FontIndex
	{
		/// <summary>
		/// Each token has several names for one value, so they are aliases, not separate members: a
		/// switch can hold only one case per value, and ToString on such a value may give any of
		/// its names, so compare by value and never by text.
		/// </summary>
		ptgExp = 0x01, Exp = 0x01, Expression = 0x01,
		ptgTbl = 0x02, Tbl = 0x02, Table = 0x02,
		ptgAdd = 0x03, Add = 0x03,
		ptgSub = 0x04, Sub = 0x04,
		ptgMul = 0x05, Mul = 0x05,
		ptgDiv = 0x06, Div = 0x06,
		ptgPower = 0x07, Power = 0x07,
		ptgConcat = 0x08, Concat = 0x08,
		ptgLT = 0x09, Lt = 0x09, Less = 0x09,
		ptgLE = 0x0A, Le = 0x0A, LessEqual = 0x0A,
		ptgEQ = 0x0B, Eq = 0x0B, Equal = 0x0B,
		ptgGE = 0x0C, Ge = 0x0C, GreaterEqual = 0x0C,
		ptgGT = 0x0D, Gt = 0x0D, Greater = 0x0D,
		ptgNE = 0x0E, Ne = 0x0E, NotEqual = 0x0E,
		ptgIsect = 0x0F, Isect = 0x0F,
		ptgUnion = 0x10, Union = 0x10,
		ptgRange = 0x11, Range = 0x11,
		ptgUPlus = 0x12, Uplus = 0x12, UnaryPlus = 0x12,
		ptgUMinus = 0x13, Uminus = 0x13, UnaryMinus = 0x13,
		ptgPercent = 0x14, Percent = 0x14, UnaryPercent = 0x14,
		/// <summary>
		/// MissingArgument equals ptgParen here, so a test against it matches 0x15 and not the 0x16
		/// of ptgMissArg on the next line.
		/// </summary>
		ptgParen = 0x15, Paren = 0x15, MissingArgument = 0x15, //the parentheses token (MissingArgumentToken)
		ptgMissArg = 0x16, MissArg = 0x16,
		ptgStr = 0x17, Str = 0x17,
		ptgAttr = 0x19, Attr = 0x19, Attribute = 0x19,
		ptgSheet = 0x1A,
		ptgEndSheet = 0x1B,
		ptgErr = 0x1C, Err = 0x1C,
		ptgBool = 0x1D, Bool = 0x1D,
		ptgInt = 0x1E, Int = 0x1E,
		ptgNum = 0x1F, Num = 0x1F,
		ptgArray = 0x20, Array = 0x20,
		ptgFunc = 0x21, Func = 0x21,
		ptgFuncVar = 0x22, FuncVar = 0x22,
		ptgName = 0x23, Name = 0x23,
		ptgRef = 0x24, Ref = 0x24, RefA = 0x24,
		ptgArea = 0x25, Area = 0x25, AreaA = 0x25,
		ptgMemArea = 0x26, MemArea = 0x26,
		ptgMemErr = 0x27, MemErr = 0x27,
		ptgMemNoMem = 0x28, MemNoMem = 0x28,
		ptgMemFunc = 0x29, MemFunc = 0x29,
		ptgRefErr = 0x2A, RefErr = 0x2A,
		ptgAreaErr = 0x2B, AreaErr = 0x2B,
		ptgRefN = 0x2C, RefN = 0x2C, RefR1C1 = 0x2C,
		ptgAreaN = 0x2D, AreaN = 0x2D, AreaR1C1 = 0x2D,
		ptgMemAreaN = 0x2E, MemAreaN = 0x2E,
		ptgMemNoMemN = 0x2F, MemNoMemN = 0x2F,
		ptgNameX = 0x39, NameX = 0x39,
		ptgRef3d = 0x3A, Ref3d = 0x3A, Ref3D = 0x3A,
		ptgArea3d = 0x3B, Area3d = 0x3B, Area3D = 0x3B,
		ptgRefErr3d = 0x3C, RefErr3d = 0x3C,
		ptgAreaErr3d = 0x3D, AreaErr3d = 0x3D,

		//Tokens that don't exist in the file, only in memory.
		RefRelative = 0x100,
		/// <summary>
		/// These values start at 0x100, above every file id listed above (the highest is 0x3D), so
		/// a token built only in memory can never equal one read from a file.
		/// </summary>
		AreaRelative = 0x101,
		Ref3DN = 0x102,
		Area3DN = 0x103,
		ExpRef = 0x104,
		TableRef = 0x105,
		/// <summary>
		/// ptgCustom and Custom are one value, like the aliases above.
		/// </summary>
		ptgCustom = 0x106, Custom = 0x106
	}

	/// <summary>
	/// Error values a formula can return (the BIFF8 error codes).
	/// </summary>
	public enum TFlxFormulaErrorValue
	{
		/// <summary>
		/// ErrNull is 0, which is also default(TFlxFormulaErrorValue), so a field that was never
		/// set reads as ErrNull.
		/// </summary>
		ErrNull = 0x00,
		ErrDiv0 = 0x07,
		ErrValue = 0x0F,
		ErrRef = 0x17,
		ErrName = 0x1D,
		ErrNum = 0x24,
		ErrNA = 0x2A,
		fecignore = 0xFF
	}

	/// <summary>
	/// Kinds of the sub records inside an OBJ record (ft ids).
	/// </summary>
	public enum CellFormatKind
	{
		terminator = 0x00,
		pictFmla_XL5 = 0x04,
		frame_XL5 = 0x06,
		button_XL5 = 0x07,
		chk_XL5 = 0x08,
		picture_XL5 = 0x09,
		optbutton_XL5 = 0x0A,
		/// <summary>
		/// ftRbo shares 0x0B with editObj_XL5, so once a value is cast the two cannot be told
		/// apart.
		/// </summary>
		editObj_XL5 = 0x0B, ftRbo = 0x0B,
		labelObj_XL5 = 0x0C,
		txO_XL5 = 0x0D,
		drawingObj_XL5 = 0x0E,
		listbox_XL5 = 0x0F,
		spinbutton_XL5 = 0x10,
		scrollbar_XL5 = 0x11,
		radiobutton_xl5 = 0x12,
		combobox_xl5 = 0x13,
		groupObj_XL5 = 0x14,
		cmo_GLsName = 0x15
	}

	/// <summary>
	/// Each style is its own power of two, so styles combine with |. FontStyleMetrics tests (style
	/// &amp; (Superscript | Subscript)) != 0, so Bold | Subscript (17) still shrinks the run to two
	/// thirds and lowers it by the font descent; with both script bits set, Offset takes the
	/// superscript branch.
	/// </summary>
	[Flags]
	public enum TFlxFontStyles
	{
		None = 0,
		Bold = 1,
		Italic = 2,
		StrikeOut = 4,
		Superscript = 8,
		Subscript = 16,
		Outline = 32,
		Shadow = 64,
		Condense = 128,
		Extend = 256
	}

	public enum TFlxUnderline
	{
		None = 0,
		Single = 1,
		Double = 2,
		SingleAccounting = 3,
		DoubleAccounting = 4
	}

	/// <summary>
	/// RectangleHelper.GetHorizontalAlign maps right to Right, and center and
	/// center_across_selection to Center. It leaves the caller's value unchanged for general and
	/// reports it as generalAlign. Every other member, fill, justify and distributed included,
	/// becomes Left.
	/// </summary>
	public enum THFlxAlignment
	{
		general = 0,
		left = 1,
		center = 2,
		right = 3,
		fill = 4,
		justify = 5,
		center_across_selection = 6,
		distributed = 7
	}

	/// <summary>
	/// GetVerticalAlign turns top, justify and distributed into CalcMode.Top, center into Center
	/// and bottom into Bottom. DrawText only centres for center and bottom-aligns for bottom; every
	/// other value starts at the top of the box.
	/// </summary>
	public enum TVFlxAlignment
	{
		top = 0,
		center = 1,
		bottom = 2,
		justify = 3,
		distributed = 4
	}

	/// <summary>
	/// Values 3 and 4 have no name here, so casting a number from a file can give a style that
	/// Enum.IsDefined rejects and no switch case matches.
	/// </summary>
	public enum TFlxBorderStyle
	{
		None = 0,
		Thin = 1,
		Medium = 2,
		Thick = 5,
		Double = 6
	}

	public enum TFlxPatternStyle
	{
		Automatic = 0,
		None = 1,
		Solid = 2,
		Gradient = 20
	}

	public enum TXlsImgType
	{
		Emf = 0,
		Wmf = 1,
		Jpeg = 2,
		Png = 3,
		Bmp = 4,
		Unknown = 5
	}

	public enum TFileFormats
	{
		Xls = 0,
		Xlsx = 1
	}

	public enum TXlsBiffVersion
	{
		Excel97 = 0,
		Excel2003 = 1,
		Excel2007 = 2
	}

	public enum TFlxInsertMode
	{
		ShiftRangeDown = 0,
		ShiftRangeRight = 1,
		NoneDown = 2
	}

	public enum TXlsSheetVisible
	{
		Visible = 0,
		Hidden = 1,
		VeryHidden = 2
	}

	public enum TSortOrder
	{
		Ascending = 0,
		Descending = 1
	}

	public enum TRangeCopyMode
	{
		None = 0,
		Formats = 1,
		OnlyFormulas = 2,
		OnlyFormulasAndNoObjects = 3,
		All = 4
	}

	public enum TUnsupportedFormulaErrorType
	{
		FormulaTooComplex = 0,
		MissingFunction = 1,
		FunctionalityNotImplemented = 2,
		CircularReference = 3,
		ExternalReference = 4
	}

	/// <summary>
	/// There is no member with value 1, so a cast from 1 gives an unnamed anchor type.
	/// </summary>
	public enum TFlxAnchorType
	{
		MoveAndResize = 0,
		MoveAndDontResize = 2,
		DontMoveAndDontResize = 3
	}
}

namespace FlexCel.Core
{
	public enum TReferenceStyle
	{
		A1 = 0,
		R1C1 = 1
	}

	public enum TExcelVersion
	{
		v97_2003 = 0,
		v2007 = 1
	}
}

namespace FlexCel.Core
{
	/// <summary>Transformations of a drawing colour (DrawingML order).</summary>
	public enum TColorTransformType
	{
		Tint = 0,
		Shade = 1,
		Complement = 2,
		Inverse = 3,
		Gray = 4,
		Alpha = 5,
		AlphaOff = 6,
		AlphaMod = 7,
		Hue = 8,
		HueOff = 9,
		HueMod = 10,
		Sat = 11,
		SatOff = 12,
		SatMod = 13,
		Lum = 14,
		LumOff = 15,
		LumMod = 16,
		Red = 17,
		RedOff = 18,
		RedMod = 19,
		Green = 20,
		GreenOff = 21,
		GreenMod = 22,
		Blue = 23,
		BlueOff = 24,
		BlueMod = 25,
		Gamma = 26,
		InvGamma = 27
	}

	public enum THeaderAndFooterKind
	{
		Default = 0,
		FirstPage = 1,
		EvenPages = 2
	}

	public enum TTextRotation
	{
		Normal = 0,
		Rotated90Degrees = 1,
		RotatedMinus90Degrees = 2,
		Vertical = 3
	}

	public enum TBlipCompression
	{
		Email = 0,
		Screen = 1,
		Print = 2,
		HqPrint = 3,
		None = 4
	}

	public enum TPathShadeType
	{
		Shape = 0,
		Circle = 1,
		Rect = 2
	}

	public enum TFlipMode
	{
		None = 0,
		X = 1,
		Y = 2,
		XY = 3
	}

	/// <summary>Index of a fill or line style in the theme format scheme.</summary>
	public enum TFormattingType
	{
		Subtle = 0,
		Moderate = 1,
		Intense = 2
	}

	public enum TDrawingPattern
	{
		pct5 = 0,
		pct10 = 1,
		pct20 = 2,
		pct25 = 3,
		pct50 = 4
	}

	public enum TDrawingRectAlign
	{
		TopLeft = 0,
		Top = 1,
		TopRight = 2,
		Left = 3,
		Center = 4,
		Right = 5,
		BottomLeft = 6,
		Bottom = 7,
		BottomRight = 8
	}

	public enum TFontCharSet
	{
		Default = 1
	}

	public enum TPitchFamily
	{
		DEFAULT_PITCH__UNKNOWN_FONT_FAMILY = 0
	}

	/// <summary>Units of a drawing coordinate.</summary>
	public enum RowKind
	{
		Emu = 0,
		Points = 1,
		Pi = 2,
		Pc = 3,
		Cm = 4,
		Mm = 5,
		Inches = 6
	}

	public enum TEncryptionType
	{
		Xor = 0,
		Standard = 1,
		Strong = 2
	}

	public enum TEncryptionAlgorithm
	{
		AES_128 = 0,
		AES_192 = 1,
		AES_256 = 2
	}

	/// <summary>
	/// Unknown is 0, so a TCellType field that was never set reads as Unknown and not as Empty.
	/// </summary>
	public enum TCellType
	{
		Unknown = 0,
		Empty = 1,
		Number = 2,
		DateTime = 3,
		String = 4,
		Bool = 5,
		Error = 6,
		Formula = 7
	}

	/// <summary>
	/// Handlers follow the usual event signature: the object raising the event and a
	/// LoadLinkedFileEventArgs that carries the request.
	/// </summary>
	public delegate void LoadLinkedFileEventHandler(object sender, LoadLinkedFileEventArgs e);
}

namespace XlsRecords
{
	/// <summary>Colour of a directory entry in the red-black tree of a compound file.</summary>
	internal enum HorizontalKind
	{
		Red = 0,
		Black = 1
	}

	/// <summary>Type of a directory entry of a compound file.</summary>
	internal enum ObjectKind
	{
		Empty = 0,
		Storage = 1,
		Stream = 2,
		Root = 5
	}
}

namespace FlexCel.Core
{
	/// <summary>What a formula or a function argument returns: a value, a reference or an array.</summary>
	public enum TFmReturnType
	{
		/// <summary>
		/// Value is 0 and so is the default of a field of this type.
		/// </summary>
		Value = 0,
		Ref = 1,
		Array = 2
	}

	public enum TCheckboxState
	{
		Unchecked = 0,
		Checked = 1,
		Indeterminate = 2
	}

	public enum TListBoxSelectionType
	{
		Single = 0,
		Multi = 1,
		Extend = 2
	}

	public enum TChartType
	{
		Unknown = 0,
		Area = 1,
		Bar = 2,
		Line = 3,
		Pie = 4,
		Scatter = 5
	}
}

namespace FlexCel.Core
{
	/// <summary>The built-in names of Excel; the name of such a range is the char of its value.</summary>
	public enum InternalNameRange
	{
		/// <summary>
		/// As the summary says, a built-in name is the single char of its value: Print_Area (6) is
		/// named (char)6 and Print_Titles (7) is named (char)7.
		/// </summary>
		Consolidate_Area = 0,
		Auto_Open = 1,
		Auto_Close = 2,
		Extract = 3,
		Database = 4,
		Criteria = 5,
		Print_Area = 6,
		Print_Titles = 7,
		Recorder = 8,
		Data_Form = 9,
		Auto_Activate = 10,
		Auto_Deactivate = 11,
		Sheet_Title = 12,
		Filter_DataBase = 13
	}

	/// <summary>Category of a function name (fnGrp of the NAME record).</summary>
	public enum TFunctionGroup
	{
		None = 0,
		Financial = 1,
		DateAndTime = 2,
		MathAndTrig = 3,
		Statistical = 4,
		LookupAndReference = 5,
		Database = 6,
		Text = 7,
		Logical = 8,
		Information = 9,
		Commands = 10,
		Customizing = 11,
		MacroControl = 12,
		DDEExternal = 13,
		UserDefined = 14
	}
}

namespace FlexCel.Core
{
	public enum THyperLinkType
	{
		URL = 0,
		Local = 1,
		UNC = 2,
		CurrentWorkbook = 3
	}

	public enum THtmlVersion
	{
		Html_32 = 0,
		Html_401 = 1,
		XHTML_10 = 2,
		Html_5 = 3
	}

	public enum THtmlStyle
	{
		Simple = 0,
		Css = 1,
		Inline = 2
	}

	/// <summary>Kind of data a validation allows (valType of the DV record).</summary>
	public enum TDataValidationDataType
	{
		AnyValue = 0,
		WholeNumber = 1,
		Decimal = 2,
		List = 3,
		Date = 4,
		Time = 5,
		TextLength = 6,
		Custom = 7
	}

	/// <summary>Comparison of a data validation (typOperator of the DV record).</summary>
	public enum TDataValidationConditionType
	{
		Between = 0,
		NotBetween = 1,
		EqualTo = 2,
		NotEqualTo = 3,
		GreaterThan = 4,
		LessThan = 5,
		GreaterThanOrEqualTo = 6,
		LessThanOrEqualTo = 7
	}

	public enum TDataValidationIcon
	{
		Stop = 0,
		Warning = 1,
		Information = 2
	}

	public enum TDataValidationImeMode
	{
		NoControl = 0,
		On = 1,
		Off = 2,
		Disabled = 3,
		Hiragana = 4,
		FullKatakana = 5,
		HalfKatakana = 6,
		FullAlpha = 7,
		HalfAlpha = 8,
		FullHangul = 9,
		HalfHangul = 10
	}
}

namespace FlexCel.Core
{
	public enum TFillStyleType
	{
		NoFill = 0,
		Solid = 1,
		Gradient = 2,
		Blip = 3,
		Pattern = 4,
		Group = 5
	}

	public enum TLineCap
	{
		Round = 0,
		Square = 1,
		Flat = 2
	}

	public enum TLineJoin
	{
		Round = 0,
		Bevel = 1,
		Miter = 2
	}

	public enum TPenAlignment
	{
		Center = 0,
		Inset = 1
	}

	public enum TCompoundLineType
	{
		Single = 0,
		Double = 1,
		ThickThin = 2,
		ThinThick = 3,
		Triple = 4
	}

	public enum TLineDashing
	{
		Solid = 0,
		Dot = 1,
		Dash = 2,
		LargeDash = 3,
		DashDot = 4,
		LargeDashDot = 5,
		LargeDashDotDot = 6,
		SystemDash = 7,
		SystemDot = 8,
		SystemDashDot = 9,
		SystemDashDotDot = 10
	}

	public enum TArrowStyle
	{
		None = 0,
		Triangle = 1,
		Stealth = 2,
		Diamond = 3,
		Oval = 4,
		Open = 5
	}

	public enum TArrowLen
	{
		Short = 0,
		Medium = 1,
		Long = 2
	}

	public enum TArrowWidth
	{
		Narrow = 0,
		Medium = 1,
		Wide = 2
	}

	/// <summary>
	/// The effect styles of a theme.
	/// </summary>
	public class TEffectStyleList
	{
		/// <summary>
		/// MemberwiseClone makes a shallow copy: any reference-typed field would be shared by the
		/// original and the copy.
		/// </summary>
		internal TEffectStyleList Clone()
		{
			return (TEffectStyleList)MemberwiseClone();
		}
	}
}

namespace FlexCel.Core
{
	/// <summary>The six places of a page header or footer.</summary>
	public enum THeaderAndFooterPos
	{
		HeaderLeft = 0,
		HeaderCenter = 1,
		HeaderRight = 2,
		FooterLeft = 3,
		FooterCenter = 4,
		FooterRight = 5
	}

	/// <summary>A cell position as a dictionary key.</summary>
	internal struct CellKey : IEquatable<CellKey>
	{
		/// <summary>
		/// Both fields are readonly, so a key stored in a dictionary cannot change and land in the
		/// wrong bucket.
		/// </summary>
		internal readonly int Row;
		internal readonly int Col;

		internal CellKey(int aRow, int aCol)
		{
			Row = aRow;
			Col = aCol;
		}

		/// <summary>
		/// Implementing IEquatable lets Dictionary and HashSet, through
		/// EqualityComparer&lt;CellKey&gt;.Default, compare keys without boxing them.
		/// </summary>
		public bool Equals(CellKey other)
		{
			return Row == other.Row && Col == other.Col;
		}

		public override bool Equals(object obj)
		{
			// A boxed value of any other type, or null, gives false before the cast is tried.
			return obj is CellKey && Equals((CellKey)obj);
		}

		public override int GetHashCode()
		{
			// Row 2, column 5 hashes to 2 * 16411 + 5 = 32827. (1, 0) and (0, 16411) share the
			// hash 16411 but are still told apart by Equals. Large rows wrap, since int arithmetic
			// is unchecked by default.
			return Row * 16411 + Col;
		}
	}
}

namespace FlexCel.Core
{
	/// <summary>Which problems in a file are errors; the others are skipped and reported to FlexCelTrace.</summary>
	[Flags]
	public enum TExcelFileErrorActions
	{
		None = 0,
		ErrorOnFormulaConstantTooLong = 1,
		ErrorOnTooManyPageBreaks = 2,
		/// <summary>
		/// All is 1 | 2 = 3. Test a single action with (actions &amp; flag) != 0, because All holds
		/// both bits.
		/// </summary>
		All = ErrorOnFormulaConstantTooLong | ErrorOnTooManyPageBreaks
	}
}
