using System;

namespace FlexCel.Core
{
	/// <summary>
	/// The characters and words formulas are written with. TFormulaMessages gives the text of each.
	/// </summary>
	public enum TFormulaToken
	{
		fmStartFormula,
		fmOpenParen,
		fmCloseParen,
		fmOpenArray,
		fmCloseArray,
		fmArrayColSep,
		fmArrayRowSep,
		fmFunctionSep,
		fmUnion,
		fmIntersect,
		fmRangeSep,
		fmExternalRef,
		fmWorkbookOpen,
		fmWorkbookClose,
		fmSingleQuote,
		fmStr,
		fmErrStart,
		fmAbsoluteRef,
		fmTrue,
		fmFalse,
		fmPlus,
		fmMinus,
		fmMul,
		fmDiv,
		fmPower,
		fmPercent,
		fmAnd,
		fmEQ,
		fmNE,
		fmLT,
		fmLE,
		fmGT,
		fmGE,
		fmR1C1_R,
		fmR1C1_C,
		fmR1C1RelativeRefStart,
		fmR1C1RelativeRefEnd
	}
}
