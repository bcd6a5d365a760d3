using System;
using System.Collections.Generic;
using System.Globalization;
using Support;

namespace FlexCel.Core
{
	/// <summary>
	/// Represents a Range with a Name.
	/// </summary>
	/// 

	public class TXlsNamedRange : TXlsCellRange
	{

		#region Static readonly

		static readonly char[] InvalidRanges = GetInvalidRanges();
		#endregion


		#region Privates
		private string fName; //the name of the range
		private int fSheetIndex; //0=Book level
		private int fNameSheetIndex; //sheetindex of var. Only for name proposes
		private int fOptionFlags; //bit 0 = hidden, bit 1 = function, bit 2 = vb proc, bit 3 = procedure, bit 4 = calc exp, bit 5 = built in, bits 6-11 = function group, bit 13 = publish to server, bit 14 = workbook parameter
		private string fRangeFormula;
		private string fComment;

		#endregion

		#region Constructor
		internal  TXlsNamedRange(string aName, int aSheetIndex, int aFirstRow, int aFirstCol, int aLastRow, int aLastCol,  int aOptionFlags, string aRangeFormula):
			base(aFirstRow, aFirstCol, aLastRow, aLastCol)
		{
			Name = aName;
			fSheetIndex = aSheetIndex;
			// Public constructors chain through here and then overwrite fNameSheetIndex.
			fNameSheetIndex = 0;
			fOptionFlags = aOptionFlags;
			fRangeFormula = aRangeFormula;
		}

		/// <summary>
		/// Creates a new named range.
		/// </summary>
		/// <param name="aName">Name of the range.</param>
		/// <param name="aNameSheetIndex">0 for workbook level name. Sheet index if the name applies to a sheet.</param>
		/// <param name="aSheetIndex">Sheet index if the name points to a sheet.</param>
		/// <param name="aFirstRow">First Row index.</param>
		/// <param name="aFirstCol">First Col index.</param>
		/// <param name="aLastRow">Last Row index.</param>
		/// <param name="aLastCol">Last Col index.</param>
		/// <param name="aOptionFlags">Advanced options for the name.</param>
		/// <param name="aRangeFormula">Contents of the name.</param>
		public TXlsNamedRange(string aName, int aNameSheetIndex, int aSheetIndex, int aFirstRow, int aFirstCol, int aLastRow, int aLastCol,  int aOptionFlags, string aRangeFormula): this(aName, aSheetIndex, aFirstRow, aFirstCol, aLastRow, aLastCol, aOptionFlags, aRangeFormula)
		{
			fNameSheetIndex = aNameSheetIndex;
		}

		internal  TXlsNamedRange(string aName, int aNameSheetIndex, int aSheetIndex, int aFirstRow, int aFirstCol, int aLastRow, int aLastCol,  int aOptionFlags, string aRangeFormula, string aComment): this(aName, aSheetIndex, aFirstRow, aFirstCol, aLastRow, aLastCol, aOptionFlags, aRangeFormula)
		{
			fNameSheetIndex = aNameSheetIndex;
			Comment = aComment;
		}

		/// <summary>
		/// Creates a new named range.
		/// </summary>
		/// <param name="aName">Name of the range.</param>
		/// <param name="aNameSheetIndex">0 for workbook level name. Sheet index if the name applies to a sheet.</param>
		/// <param name="aSheetIndex">Sheet index if the name points to a sheet.</param>
		/// <param name="aFirstRow">First Row index.</param>
		/// <param name="aFirstCol">First Col index.</param>
		/// <param name="aLastRow">Last Row index.</param>
		/// <param name="aLastCol">Last Col index.</param>
		/// <param name="aOptionFlags">Advanced options for the name.</param>
		public TXlsNamedRange(string aName, int aNameSheetIndex, int aSheetIndex, int aFirstRow, int aFirstCol, int aLastRow, int aLastCol,  int aOptionFlags): this(aName, aSheetIndex, aFirstRow, aFirstCol, aLastRow, aLastCol, aOptionFlags, null)
		{
			fNameSheetIndex = aNameSheetIndex;
		}

		/// <summary>
		/// Creates a new named range.
		/// </summary>
		/// <param name="aName">Name of the range.</param>
		/// <param name="aNameSheetIndex">0 for workbook level name. Sheet index if the name applies to a sheet.</param>
		/// <param name="aOptionFlags">Advanced options for the name.</param>
		/// <param name="aRangeFormula">Contents of the name.</param>
		public TXlsNamedRange(string aName, int aNameSheetIndex, int aOptionFlags, string aRangeFormula): this(aName, 1, 1, 1, 1, 1,  aOptionFlags, aRangeFormula)
		{
			fNameSheetIndex = aNameSheetIndex;
		}

		/// <summary>
		/// Creates a new workbook level named range.
		/// </summary>
		public TXlsNamedRange(): base()
		{
			fName = string.Empty;
			fSheetIndex = 0;
			fOptionFlags = 0;
		}
		#endregion

		#region Properties

		/// <summary>
		/// Range Name.
		/// </summary>
		public string Name
		{
			get {return fName;}
			set {fName = value;}
		}

		/// <summary>
		/// SheetIndex where the range lives (If not external name).
		/// </summary>
		public int SheetIndex
		{
			get {return fSheetIndex;}
			set {fSheetIndex = value;}
		}

		/// <summary>
		/// SheetIndex of internal name (0 if global).
		/// </summary>
		public int NameSheetIndex
		{
			get {return fNameSheetIndex;}
			set {fNameSheetIndex = value;}
		}

		/// <summary>
		/// Range options. Specific options must be checked or unchecked with provided properties,
		/// but you may retrieve or set all options at once with this property.
		/// </summary>
		public int OptionFlags
		{
			get {return fOptionFlags;}
			set {fOptionFlags = value;}
		}

		/// <summary>
		/// Range definition.
		/// </summary>
		public string RangeFormula
		{
			get {return fRangeFormula;}
			set {fRangeFormula = value;}
		}

		/// <summary>
		/// Set or returns true if the range is hidden to the user.
		/// </summary>
		public bool Hidden
		{
			get
			{
				return (fOptionFlags & 0x0001) != 0;
			}
			set
			{
				if (value) fOptionFlags = fOptionFlags | 0x0001;
				else fOptionFlags = fOptionFlags & ~0x0001;
			}
		}

		/// <summary>
		/// Set or returns true if range is a function.
		/// </summary>
		public bool Function
		{
			get
			{
				return (fOptionFlags & 0x0002) != 0;
			}
			set
			{
				if (value) fOptionFlags = fOptionFlags | 0x0002;
				else fOptionFlags = fOptionFlags & ~0x0002;
			}
		}


		/// <summary>
		/// Set or returns true if range is a visual basic proc.
		/// </summary>
		public bool VisualBasicProc
		{
			get
			{
				return (fOptionFlags & 0x0004) != 0;
			}
			set
			{
				if (value) fOptionFlags = fOptionFlags | 0x0004;
				else fOptionFlags = fOptionFlags & ~0x0004;
			}
		}

		/// <summary>
		/// Set or returns true if range is a procedure.
		/// </summary>
		public bool Proc
		{
			get
			{
				return (fOptionFlags & 0x0008) != 0;
			}
			set
			{
				if (value) fOptionFlags = fOptionFlags | 0x0008;
				else fOptionFlags = fOptionFlags & ~0x0008;
			}
		}

		/// <summary>
		/// Set or returns if this range must be calculated or kept as it is.
		/// </summary>
		public bool CalcExp
		{
			get
			{
				return (fOptionFlags & 0x0010) != 0;
			}
			set
			{
				if (value) fOptionFlags = fOptionFlags | 0x0010;
				else fOptionFlags = fOptionFlags & ~0x0010;
			}
		}

		/// <summary>
		/// Set or returns true if range is a built in name (auto_open, auto_close, ...)
		/// </summary>
		public bool BuiltIn
		{
			get
			{
				return (fOptionFlags & 0x0020) != 0;
			}
			set
			{
				if (value) fOptionFlags = fOptionFlags | 0x0020;
				else fOptionFlags = fOptionFlags & ~0x0020;
			}
		}


		/// <summary>
		/// Set or returns de Function Group of a function. This only applies when <see cref="Function"/> is set to true.
		/// </summary>
		public TFunctionGroup FunctionGroup
		{
			get
			{
				return (TFunctionGroup)((fOptionFlags >> 6) & 0x003F);
			}

			set
			{
				// Bits 6 to 11 (mask 0x0FC0) are cleared first so that a group that was set
				// earlier doesn't leave bits behind. The value is cut to 6 bits, so for example
				// group 3 is stored as 3 << 6 = 0xC0, and values above 63 wrap.
				fOptionFlags = fOptionFlags & ~0x0FC0;
				fOptionFlags = fOptionFlags | ((((int)value) & 0x003F) << 6);
			}
		}
		/// <summary>
		/// Set or returns true if the name is published to server.
		/// </summary>
		public bool PublishToServer
		{
			get
			{
				return (fOptionFlags & 0x2000) != 0;
			}
			set
			{
				if (value) fOptionFlags = fOptionFlags | 0x2000;
				else fOptionFlags = fOptionFlags & ~0x2000;
			}
		}
		/// <summary>
		/// Set or returns true if the name is a workbook parameter.
		/// </summary>
		public bool WorkbookParameter
		{
			get
			{
				return (fOptionFlags & 0x4000) != 0;
			}
			set
			{
				if (value) fOptionFlags = fOptionFlags | 0x4000;
				else fOptionFlags = fOptionFlags & ~0x4000;
			}
		}

		/// <summary>
		/// Set or returns a comment about the name.
		/// </summary>
		public string Comment
		{
			get {return fComment;}
			set {fComment = value;}
		}

		#endregion

		#region Overrides
		/// <summary>
		/// Overrides Base Equals
		/// </summary>
		public override bool Equals(Object obj)
		{
			// The base comparison runs first, so two names are equal only if their cell
			// coordinates also match.
			if (!base.Equals(obj)) return false;
			TXlsNamedRange o = obj as TXlsNamedRange;
			if (o == null) return false;
			return
				(fName == o.fName) &&
				(fSheetIndex == o.fSheetIndex) &&
				(fNameSheetIndex == o.fNameSheetIndex) &&
				(fOptionFlags == o.fOptionFlags) &&
				(fRangeFormula == o.fRangeFormula) &&
				(fComment == o.fComment);
		}

		/// <summary>
		/// Overrides Base ==
		/// </summary>
		public static bool operator == (TXlsNamedRange o1, TXlsNamedRange o2)
		{
			// Casting to object avoids calling this operator again. Two nulls compare equal, and a
			// null against a non-null compares unequal.
			if (((object)o1) == null) return (((object)o2) == null);
			return o1.Equals(o2);
		}

		/// <summary>
		/// Overrides Base !=
		/// </summary>
		public static bool operator !=(TXlsNamedRange s1, TXlsNamedRange s2)
		{
			// With s1 null, the result is true only when s2 is non-null. This mirrors ==.
			if (((object)s1) == null) return (((object)s2) != null);
			return !s1.Equals(s2);
		}

		/// <summary>
		/// Overrides Base GetHashCode
		/// </summary>
		public override int GetHashCode()
		{
			// Only base, name and formula feed the hash. Equals compares all of these, so equal
			// objects always hash alike.
			return HashCombiner.CombineHashes(new int[] {
				base.GetHashCode(),
				fName != null ? fName.GetHashCode() : 0,
				fRangeFormula != null ? fRangeFormula.GetHashCode() : 0
				});
		}
		#endregion

		#region Static Members

		/// <summary>
		/// Returns the internal name of one of the internal defined ranges.
		/// </summary>
		/// <param name="name">One of the internal defined names.</param>
		/// <returns>Internal name for that name. This internal name may be used with <see cref="ExcelFile.SetNamedRange(string, TXlsCellRange)">SetNamedRange</see>.</returns>
		public static string GetInternalName(InternalNameRange name)
		{
			// The enum value becomes a one-char name. IsValidRangeName and ToBuiltInNameText treat
			// such names as internal only when the char is at most '\r'.
			return ((char)name).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The match is exact and case-sensitive. When nothing matches, internalName is false and
		/// the name is returned unchanged. This list has to stay in step with ToBuiltInNameText.
		/// </summary>
		internal static string ConvertBuiltInName(string name, out bool internalName)
		{
			internalName = true;
			switch(name)
			{
				case "_xlnm.Consolidate_Area": return GetInternalName(InternalNameRange.Consolidate_Area);
				case "_xlnm.Auto_Open": return GetInternalName(InternalNameRange.Auto_Open);
				case "_xlnm.Auto_Close": return GetInternalName(InternalNameRange.Auto_Close);
				case "_xlnm.Extract": return GetInternalName(InternalNameRange.Extract);
				case "_xlnm.Database": return GetInternalName(InternalNameRange.Database);
				case "_xlnm.Criteria": return GetInternalName(InternalNameRange.Criteria);
				case "_xlnm.Print_Area": return GetInternalName(InternalNameRange.Print_Area);
				case "_xlnm.Print_Titles": return GetInternalName(InternalNameRange.Print_Titles);
				case "_xlnm.Recorder": return GetInternalName(InternalNameRange.Recorder);
				case "_xlnm.Data_Form": return GetInternalName(InternalNameRange.Data_Form);
				case "_xlnm.Auto_Activate": return GetInternalName(InternalNameRange.Auto_Activate);
				case "_xlnm.Auto_Deactivate": return GetInternalName(InternalNameRange.Auto_Deactivate);
				case "_xlnm.Sheet_Title": return GetInternalName(InternalNameRange.Sheet_Title);
				case "_xlnm._FilterDatabase": return GetInternalName(InternalNameRange.Filter_DataBase);
				default:
					internalName = false;
					return name;
			}
		}


		internal static string ToBuiltInNameText(string value)
		{
			// Null and empty strings are returned as they are.
			if (value == null || value.Length == 0) return value;
			// A one-char name whose code is not in the switch falls through and is returned
			// unchanged.
			if (value.Length == 1 && value[0] <= '\r')
			{
				switch ((InternalNameRange)value[0])
				{
					case InternalNameRange.Consolidate_Area: return "_xlnm.Consolidate_Area";
					case InternalNameRange.Auto_Open: return "_xlnm.Auto_Open";
					case InternalNameRange.Auto_Close: return  "_xlnm.Auto_Close";
					case InternalNameRange.Extract: return  "_xlnm.Extract";
					case InternalNameRange.Database: return  "_xlnm.Database";
					case InternalNameRange.Criteria: return  "_xlnm.Criteria";
					case InternalNameRange.Print_Area: return  "_xlnm.Print_Area";
					case InternalNameRange.Print_Titles: return  "_xlnm.Print_Titles";
					case InternalNameRange.Recorder: return  "_xlnm.Recorder";
					case InternalNameRange.Data_Form: return  "_xlnm.Data_Form";
					case InternalNameRange.Auto_Activate: return  "_xlnm.Auto_Activate";
					case InternalNameRange.Auto_Deactivate: return  "_xlnm.Auto_Deactivate";
					case InternalNameRange.Sheet_Title: return  "_xlnm.Sheet_Title";
					case InternalNameRange.Filter_DataBase: return  "_xlnm._FilterDatabase";
				}
			}

			return value;
		}

		/// <summary>
		/// Slots 0 to 64 start out holding char codes 0 to 64. Each later overwrite takes that
		/// slot's own code out of the set and puts the assigned character in. The repeated '{'
		/// entries are harmless, because IndexOfAny only asks whether a char is present.
		/// </summary>
		static char[] GetInvalidRanges()
		{
			char[] ret = new char[130];
			for (int i = 0; i <= 64; i++)
			{
				ret[i] = (char)i;
			}

			ret[48] = '{';
			ret[49] = '/';
			ret[50] = '}';
			ret[51] = '[';
			ret[52] = ']';
			ret[53] = '~';
			ret[54] = '\xA0';
			ret[55] = '{';
			ret[56] = '{';
			ret[57] = '{';
			ret[63] = '{';
			ret[46] = '{';

			// Slots 65 to 128 receive codes 0x7F to 0xBF in order. Slot 129 is never written, so
			// it keeps char 0, which slot 0 already holds.
			for (int i = 0x7F; i < 0xC0; i++)
			{
				ret[65+i - 0x7F] = (char)i;  //A0-BF are not alowed too, (printable windows characters) but this way we can compare ints with chars
			}

			// This overwrite has to come after the loop above, since 0x77 falls inside the 65 to
			// 128 range that the loop fills.
			ret[0x77] = '{';

			return ret;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns the rangeformula of this <see cref="TXlsNamedRange"/>.
		/// </summary>
		internal ParsedTokens BuildFormulaTokens(ExcelFile xls, int minSupportedSheet)
		{
			// A non-null RangeFormula takes precedence, and the cell coordinates are then ignored.
			// A formula that is empty or only whitespace yields an empty token list.
			if (RangeFormula != null)
			{
				if (RangeFormula.Trim().Length == 0) return new ParsedTokens(new FormulaNode[0]);
				// A workbook-level name (NameSheetIndex 0) is parsed relative to the first sheet.
				// For example, with NameSheetIndex 3 and minSupportedSheet 1, index is 2 and the
				// sheet name comes from GetSheetName(3).
				int index = 0; if (NameSheetIndex > 0) index = NameSheetIndex - minSupportedSheet;
				string sheetName = xls.GetSheetName(index + 1);

				FormulaParser stack = new FormulaParser(xls, xls.ActiveSheet, true, RangeFormula, true, true, true, sheetName, TFmReturnType.Ref, false);
				stack.Parse();

				return stack.GetResult();
			}

			FormulaNode[] ft;

			// A single cell becomes a Ref3d token, and anything larger becomes an Area3d token.
			// Sheet, rows and columns are all shifted down by minSupportedSheet, so with 1 a cell
			// at row 5 becomes 4.
			if (Left == Right && Top == Bottom)
			{
				ft = new FormulaNode[1];
				ft[0] = new OffsetReference(FontIndex.Ref3d, xls.AddSheet(SheetIndex + 1 - minSupportedSheet), Top - minSupportedSheet, Left - minSupportedSheet, true, true);
				return new ParsedTokens(ft);
			}
			else
			{
				ft = new FormulaNode[1];
				ft[0] = new OffsetAreaReference(FontIndex.Area3d, xls.AddSheet(SheetIndex + 1 - minSupportedSheet), Top - minSupportedSheet, Left - minSupportedSheet, true, true, Bottom - minSupportedSheet, Right - minSupportedSheet, true, true);
				return new ParsedTokens(ft);
			}
		}

		internal TXlsCellRange[] GetCellRanges(ExcelFile xls)
		{
			// Passing 1 makes the tokens 0-based, and the + 1 below turns them back into 1-based
			// ranges.
			ParsedTokens fta = BuildFormulaTokens(xls, 1);
			if (fta == null || fta.Count < 0) return null;

			// Tokens are walked from the last to the first, so the ranges come out in reverse
			// token order. Error references are skipped.
			fta.RewindToEnd();
			List<TXlsCellRange> ret = new List<TXlsCellRange>();
			while (!fta.AtStart())
			{
				FormulaNode f = fta.MovePrevious();
				OffsetAreaReference ar3d = f as OffsetAreaReference;
				if (ar3d != null && !ar3d.IsErrorReference())
				{
					ret.Add(new TXlsCellRange(ar3d.firstRow + 1, ar3d.firstColumn + 1, ar3d.secondRow + 1, ar3d.secondColumn + 1));
				}
				OffsetReference ar = f as OffsetReference;
				if (ar != null && !ar.IsErrorReference())
				{
					ret.Add(new TXlsCellRange(ar.row + 1, ar.column + 1, ar.row + 1, ar.column + 1));
				}

			}
			// When no reference is found the result is null, not an empty array.
			if (ret.Count == 0) return null;
			return ret.ToArray();
		}
		#endregion

		#region Static Methods

		/// <summary>
		/// Checks that a name is valid to use as a range name.
		/// </summary>
		/// <param name="Name">Name to validate.</param>
		/// <param name="IsInternal">Returns true if the name has a special internal value.</param>
		/// <returns></returns>
		public static bool IsValidRangeName(string Name, out bool IsInternal)
		{
			IsInternal = false;

			//Name length doesn't have to be equal to nchar.
			if (Name == null || Name.Length < 1 || Name.Length > 254) return false;

			//do not check for null chars, as they are valid as long as the full string is not null, to allow for internal names,
			//and we will set the internal name in Name property first, BEFORE checking for validity.

			if (Name == "R" || Name == "r") return false;
			if (Name == "C" || Name == "c") return false;
			if (string.Equals(Name, "true", StringComparison.InvariantCultureIgnoreCase)) return false;
			if (string.Equals(Name, "false", StringComparison.InvariantCultureIgnoreCase)) return false;

			// This check has to run before IndexOfAny. InvalidRanges still holds codes 0 to 13, so
			// a one-char internal name would be rejected there otherwise.
			if (Name.Length == 1 && Name[0] <= '\r')
			{
				IsInternal = true;
				return true;
			}

			if (Name.IndexOfAny(InvalidRanges) >= 0) return false;
			// Any name whose first char sorts below 'A' is rejected, including names that start
			// with a digit.
			if (Name[0] < 'A') return false;
			if (Name[0] == '.' || Name[0] == '$' || Name[0] == '\u061F') return false;

			TCellAddress ca = new TCellAddress();
			// A name that parses as a cell reference is rejected, so a name can never shadow an
			// address.
			if (ca.TrySetCellRef(Name)) return false;

			return true;
		}
		#endregion
	}
}
