/*
 * Maps formula tokens and error values to their English text, and reads error values and numbers
 * back. StringToErrorValue finds an error by comparing the text with ErrString of each known
 * error, so both directions use the same table. Numbers are read with the invariant culture,
 * whatever the current culture is.
 */
using System;
using System.Globalization;

namespace FlexCel.Core
{
	/// <summary>
	/// The text of the formula tokens and of the error values, as Excel writes them in English.
	/// </summary>
	public static class TFormulaMessages
	{
		public static string TokenString(TFormulaToken token)
		{
			switch (token)
			{
				case TFormulaToken.fmStartFormula: return "=";
				case TFormulaToken.fmOpenParen: return "(";
				case TFormulaToken.fmCloseParen: return ")";
				case TFormulaToken.fmOpenArray: return "{";
				case TFormulaToken.fmCloseArray: return "}";
				// The array column separator, the function argument separator and the union all
				// write a comma, so the text alone can't tell which token it came from.
				case TFormulaToken.fmArrayColSep: return ",";
				case TFormulaToken.fmArrayRowSep: return ";";
				case TFormulaToken.fmFunctionSep: return ",";
				case TFormulaToken.fmUnion: return ",";
				case TFormulaToken.fmIntersect: return " ";
				case TFormulaToken.fmRangeSep: return ":";
				case TFormulaToken.fmExternalRef: return "!";
				case TFormulaToken.fmWorkbookOpen: return "[";
				case TFormulaToken.fmWorkbookClose: return "]";
				case TFormulaToken.fmSingleQuote: return "'";
				case TFormulaToken.fmStr: return "\"";
				case TFormulaToken.fmErrStart: return "#";
				case TFormulaToken.fmAbsoluteRef: return "$";
				case TFormulaToken.fmTrue: return "TRUE";
				case TFormulaToken.fmFalse: return "FALSE";
				case TFormulaToken.fmPlus: return "+";
				case TFormulaToken.fmMinus: return "-";
				case TFormulaToken.fmMul: return "*";
				case TFormulaToken.fmDiv: return "/";
				case TFormulaToken.fmPower: return "^";
				case TFormulaToken.fmPercent: return "%";
				case TFormulaToken.fmAnd: return "&";
				// Shares its text with fmStartFormula; fmWorkbookOpen and fmR1C1RelativeRefStart
				// also share "[".
				case TFormulaToken.fmEQ: return "=";
				case TFormulaToken.fmNE: return "<>";
				case TFormulaToken.fmLT: return "<";
				case TFormulaToken.fmLE: return "<=";
				case TFormulaToken.fmGT: return ">";
				case TFormulaToken.fmGE: return ">=";
				case TFormulaToken.fmR1C1_R: return "R";
				case TFormulaToken.fmR1C1_C: return "C";
				case TFormulaToken.fmR1C1RelativeRefStart: return "[";
				case TFormulaToken.fmR1C1RelativeRefEnd: return "]";
			}
			// Every member of TFormulaToken has a case, so only a value outside the enum gets the
			// empty string.
			return String.Empty;
		}

		public static char TokenChar(TFormulaToken token)
		{
			// Gives only the first char of a token with longer text, such as "<>" or "TRUE". A
			// value with empty text makes the index throw IndexOutOfRangeException.
			return TokenString(token)[0];
		}

		public static string ErrString(TFlxFormulaErrorValue error)
		{
			switch (error)
			{
				case TFlxFormulaErrorValue.ErrNull: return "#NULL!";
				case TFlxFormulaErrorValue.ErrDiv0: return "#DIV/0!";
				case TFlxFormulaErrorValue.ErrValue: return "#VALUE!";
				case TFlxFormulaErrorValue.ErrRef: return "#REF!";
				case TFlxFormulaErrorValue.ErrName: return "#NAME?";
				case TFlxFormulaErrorValue.ErrNum: return "#NUM!";
				case TFlxFormulaErrorValue.ErrNA: return "#N/A";
			}
			return String.Empty;
		}

		/// <summary>
		/// The error value written as text ("#N/A"...). When it isn't one, throws if throwOnError, else returns ErrNA.
		/// </summary>
		public static TFlxFormulaErrorValue StringToErrorValue(string text, bool throwOnError)
		{
			foreach (TFlxFormulaErrorValue error in new TFlxFormulaErrorValue[] { TFlxFormulaErrorValue.ErrNull, TFlxFormulaErrorValue.ErrDiv0, TFlxFormulaErrorValue.ErrValue,
				TFlxFormulaErrorValue.ErrRef, TFlxFormulaErrorValue.ErrName, TFlxFormulaErrorValue.ErrNum, TFlxFormulaErrorValue.ErrNA })
			{
				// Matching ignores case with the invariant culture, so "#n/a" gives ErrNA. A null
				// text matches nothing.
				if (String.Equals(ErrString(error), text, StringComparison.InvariantCultureIgnoreCase)) return error;
			}
			if (throwOnError) FlxMessages.ThrowException(FlxErr.ErrFormulaInvalid, text);
			// Without throwOnError, unknown text comes back as ErrNA, the same value real "#N/A"
			// text gives.
			return TFlxFormulaErrorValue.ErrNA;
		}

		/// <summary>
		/// A number written in a formula, which always uses the invariant culture.
		/// </summary>
		public static double StringToFloat(string text)
		{
			// Float allows surrounding white space, a sign, a decimal point and an exponent, but
			// no thousands separators. So "1.5E3" gives 1500, while "1,5" throws FormatException.
			return Double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
