/*
 * Lists the error codes of the xls/xlsx engine, together with the exception raised for a formula
 * token that can't be handled. Every member has an explicit number, so its value does not depend
 * on where it is declared.
 */
using System;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// Errors of the xls/xlsx engine. The message is made from the name, see XlsRecords.ErrorHandler.
	/// </summary>
	public enum XlsErr
	{
		ErrBStoreDuplicated = 0,
		ErrBadToken = 1,
		ErrCantDeleteSheetWithMacros = 2,
		ErrCantMovePartOfArrayFormula = 3,
		ErrCantMovePartOfTable = 4,
		ErrDgDuplicated = 5,
		ErrDggDuplicated = 6,
		ErrEndOfStreamReached = 7,
		/// <summary>
		/// The values jump from 7 to 10 because ErrInvalidFormula and ErrInvalidName, declared
		/// further down, hold 8 and 9.
		/// </summary>
		ErrEofReached = 10,
		ErrExcelInvalid = 11,
		ErrFileIsNotSupported = 12,
		ErrFileIsNotXLS = 13,
		ErrFileIsPasswordProtected = 14,
		ErrIndexOutOfBounds = 15,
		ErrInsertingColsOutOfRange = 16,
		ErrInternal = 17,
		ErrInvalidCF = 18,
		ErrInvalidChart = 19,
		ErrInvalidCol = 20,
		ErrInvalidContinue = 21,
		ErrInvalidExpression = 22,
		ErrInvalidIndex = 23,
		ErrInvalidNamedRange = 24,
		ErrInvalidPassword = 25,
		ErrInvalidPath = 26,
		ErrInvalidPropertySector = 27,
		ErrInvalidRow = 28,
		ErrInvalidStringRecord = 29,
		ErrLoadingEscher = 30,
		ErrNotSupportedEncryption = 31,
		ErrPasswordTooLong = 32,
		ErrPxlIsInvalid = 33,
		ErrPxlIsInvalidToken = 34,
		ErrReadOnlyStream = 35,
		ErrReadingRecord = 36,
		ErrSameName = 37,
		ErrSectionNotLoaded = 38,
		ErrSolverDuplicated = 39,
		ErrTooManyColumns = 40,
		ErrTooManyEntries = 41,
		ErrTooManyPageBreaks = 42,
		ErrTooManyRows = 43,
		ErrTooManySheets = 44,
		ErrTooManyXFDefs = 45,
		ErrUnexpectedType = 46,
		ErrUnknownArrayElement = 47,
		RecoveryInvalidFmla = 48,
		RecoveryInvalidName = 49,
		ErrInvalidFormula = 8,
		ErrInvalidName = 9,
		/// <summary>
		/// After 49 the next value is 59, so 50 to 58 are not used.
		/// </summary>
		ErrPathTooLong = 59,
		ErrInvalidLinkTarget = 60,
	}

	/// <summary>
	/// A formula token that can't be read or written.
	/// </summary>
	public class ETokenException : Exception
	{
		public int Token;

		/// <summary>
		/// The message includes the token, so token 5 gives "Invalid token: 5".
		/// </summary>
		public ETokenException(int aToken) : base("Invalid token: " + aToken.ToString())
		{
			Token = aToken;
		}
	}
}
