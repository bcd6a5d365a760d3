/*
 * Recursive-descent parser that reads a spreadsheet formula string left to right and reports each
 * operand and operator to a derived class through the abstract Push methods, always pushing an
 * operator after its operands. ParseFormula checks the opening tokens and calls ParseExpression.
 * From there, one method per precedence level, from comparison down to intersection and single
 * operands, gets its operands from the next tighter level. Each level converts those operands
 * through ConvertOperand before pushing the operator. All reading goes through the shared position
 * field with PeekChar and Advance, and many helpers save position and restore it so the same text
 * can be tried as a reference, a number, a boolean or a defined name. Whitespace skipped before a
 * token is kept on tokenStack until it is emitted, cleared or dropped, and ParseFormula throws if
 * any entry is left; names and user-defined functions are looked up in the workbook, which may be
 * null.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
    /// <summary>
    /// Base class of the formula parsers. Reads the formula text and reports what it finds through the abstract Push methods.
    /// </summary>
    internal abstract class FormulaParserBase
    {
        /// <summary>
        /// Error codes given to FlxMessages.ThrowException; most throw sites also pass the formula
        /// text, and the ErrUnexpectedChar sites pass the current character and position along with
        /// it.
        /// </summary>
        private const FlxErr ErrFormulaTooLong = (FlxErr)9;
        private const FlxErr ErrStringExpected = (FlxErr)10;
        private const FlxErr ErrUnterminatedString = (FlxErr)11;
        private const FlxErr ErrInvalidName = (FlxErr)12;
        private const FlxErr ErrUnexpectedChar = (FlxErr)13;
        private const FlxErr ErrMissingClose = (FlxErr)14;
        private const FlxErr ErrWrongArgumentCount = (FlxErr)15;
        private const FlxErr ErrUnexpectedEnd = (FlxErr)16;
        private const FlxErr ErrMissingStartFormula = (FlxErr)17;
        private const FlxErr ErrUnknownFunction = (FlxErr)19;
        private const FlxErr ErrInvalidCellReference = (FlxErr)21;
        private const FlxErr ErrArraySize = (FlxErr)86;

        /// <summary>
        /// Operator codes handed to PushBinaryOperatorCode; ParseIntersection and ParseUnionRange
        /// are their only users.
        /// </summary>
        private const byte IntersectToken = 15;
        private const byte UnionToken = 16;
        private const byte RangeToken = 17;

        /// <summary>
        /// Function index looked up in FunctionDataSource for every user-defined or unknown
        /// function that ParseFunction accepts; the function's name is pushed separately as its own
        /// name token.
        /// </summary>
        private const int UdfFunctionIndex = 255;

        /// <summary>
        /// The maximum length allowed for the formula.
        /// </summary>
        protected int maxLength;

        /// <summary>
        /// The position in the formula where we currently are.
        /// </summary>
        protected int position;

        /// <summary>
        /// The formula being analyzed.
        /// </summary>
        private string formula;

        /// <summary>
        /// Whitespace skipped before the tokens, waiting to be written.
        /// </summary>
        private TokenStack tokenStack;

        /// <summary>
        /// The expected return type of the formula.
        /// </summary>
        protected TFmReturnType returnType;

        /// <summary>
        /// The named ranges of the workbook. May be null.
        /// </summary>
        protected IIndexedItems names;

        /// <summary>
        /// Is this formula an array formula? -{1,2|2,3}
        /// </summary>
        internal bool inArray;

        /// <summary>
        /// Cached reference to the ExcelFile being parsed. May be null.
        /// </summary>
        protected ExcelFile workbook;

        /// <summary>
        /// When false, ParseFunction adds no names to the workbook and pushes no name token for an
        /// external user-defined function; an internal one still pushes a name, with index 0.
        /// </summary>
        protected bool emitOutput;

        /// <summary>
        /// Starting value of both absolute flags in ParseCellReference; in R1C1 mode it is also
        /// passed as keepAbsolute, so when it is true the R and C parts cannot make a reference
        /// relative.
        /// </summary>
        protected bool defaultAbsolute;

        /// <summary>
        /// Can the formula reference names that are not defined?
        /// </summary>
        protected bool allowUnknownNames;

        /// <summary>
        /// Passed as aSheet to the name lookups, so names whose sheet item plus one equals it take
        /// priority over global names.
        /// </summary>
        private int sheetIndex;

        /// <summary>
        /// Set in the constructor from the workbook's reference style; selects ParseR1C1Reference
        /// over ParseA1Reference and lets a lone row or lone column become a whole-row or
        /// whole-column area.
        /// </summary>
        protected bool isR1C1;

        /// <summary>
        /// rowBase and columnBase are the origins for relative R1C1 parts: ParseR1C1Part turns an
        /// offset into base + 1 + offset, a 1-based value.
        /// </summary>
        protected int rowBase;

        protected int columnBase;

        /// <summary>
        /// Output hooks implemented by the derived class. Operands are reported as soon as they are
        /// read and operators only after their operands, giving postfix order; rows and columns
        /// handed to these methods are already 0-based.
        /// </summary>
        protected abstract void PushInt(int value);
        protected abstract void PushValue(double value);
        protected abstract void PushValue(string value);
        protected abstract void PushValue(bool value);
        protected abstract void PushValue(TFlxFormulaErrorValue value);
        protected abstract void PushNameRange(int nameIndex);
        protected abstract void PushNameReference(int externSheet, int nameIndex);
        protected abstract void PushNameReference(string sheetName, string name);
        protected abstract void PushCellReference(int row, int column, bool absoluteRow, bool absoluteColumn);
        protected abstract void PushReferenceError();
        protected abstract void PushAreaReference(int firstRow, int lastRow, int firstColumn, int lastColumn,
            bool absoluteFirstRow, bool absoluteLastRow, bool absoluteFirstColumn, bool absoluteLastColumn);
        protected abstract void PushExternalCell(string sheetName, int row, int column, bool absoluteRow, bool absoluteColumn);
        protected abstract void PushUnknownName(string sheetName);
        protected abstract void PushExternalArea(string sheetName, int firstRow, int lastRow, int firstColumn, int lastColumn,
            bool absoluteFirstRow, bool absoluteLastRow, bool absoluteFirstColumn, bool absoluteLastColumn);
        /// <summary>
        /// Receives a count of up to 255 spaces or newlines and the kind of spot they stood in,
        /// from EmitPendingSpaces and EmitPendingSpacesAfter.
        /// </summary>
        protected abstract void PushWhitespace(byte count, CellAlignmentKind kind);
        protected abstract void PushParentheses();
        protected abstract void PushBinaryOperatorCode(byte code);
        protected abstract void PushOperator(TOperator op);
        protected abstract void PushFunctionCall(FunctionInfo function, byte argumentCount);
        protected abstract void PushMissingArgument();
        protected abstract void PushArray(object[,] values);
        /// <summary>
        /// Called once an operand is complete, with the type its consumer expects; isSpecial
        /// carries FunctionInfo.IsSpecial for function arguments.
        /// </summary>
        protected abstract void ConvertOperand(TFmReturnType expectedType, ParseContext context, bool isSpecial);
        /// <summary>
        /// Lets the derived class decide whether an intersection may appear here; IsIntersection
        /// asks before consuming anything.
        /// </summary>
        protected abstract bool CanIntersect();
        /// <summary>
        /// A null result sends ParseFunction to the user-defined function lookup.
        /// </summary>
        protected abstract FunctionInfo FindFunction(string name);

        /// <summary>
        /// Stores its inputs and reads the named-range list and reference style from the workbook;
        /// the parsing itself is done by ParseFormula. A null workbook leaves names null and isR1C1
        /// false, so no defined name is found and A1 style is used.
        /// </summary>
        protected FormulaParserBase(ExcelFile workbook, bool emitOutput, string formula, TFmReturnType returnType,
            bool allowUnknownNames, int sheetIndex)
        {
            maxLength = FlxConsts.Max_FormulaLen;

            this.formula = formula;
            position = 0;
            tokenStack = new TokenStack();
            this.returnType = returnType;
            this.workbook = workbook;
            this.emitOutput = emitOutput;
            this.allowUnknownNames = allowUnknownNames;
            this.sheetIndex = sheetIndex;

            names = workbook == null ? null : workbook.GetNamedRangeList();
            if (workbook != null) isR1C1 = (workbook.FormulaReferenceStyle == TReferenceStyle.R1C1);
        }

        /// <summary>
        /// Every syntax check below compares characters against these token characters and strings
        /// instead of literals.
        /// </summary>
        internal static char TokenChar(TFormulaToken token)
        {
            return TFormulaMessages.TokenChar(token);
        }

        internal static string TokenString(TFormulaToken token)
        {
            return TFormulaMessages.TokenString(token);
        }

        private static bool IsDigitChar(char c)
        {
            return char.IsDigit(c);
        }

        /// <summary>
        /// Steps a small state machine one character at a time to tell whether the text so far can
        /// still be a number. WasNumber keeps the verdict from before this character, which
        /// ParseIdentifier reads after its loop stops. Once IsNumber is false, this only reports
        /// digits and never sets it true again. Example with IsNumber true: 1 clears AtStart, E
        /// counts one exponent, + is taken because it follows the exponent, 5 is a digit, so 1E+5
        /// stays a number; in 1.2.3 the second dot sets IsNumber false.
        /// </summary>
        private static bool IsNumberChar(char c, ref NumberScanState state)
        {
            state.WasNumber = state.IsNumber;
            if (!state.IsNumber)
            {
                return IsDigitChar(c);
            }
            // A dot is accepted in first position, so text such as .5 can still be a number.
            if (state.AtStart && c == '.')
            {
                state.AtStart = false;
                state.DotCount++;
                state.AfterExponent = false;
                return true;
            }
            if (IsDigitChar(c))
            {
                state.AtStart = false;
                state.AfterExponent = false;
                return true;
            }
            // Any other first character, such as a letter, means the text is a name or a reference
            // rather than a number.
            if (state.AtStart)
            {
                state.IsNumber = false;
                return false;
            }
            state.AtStart = false;
            if (c == 'e' || c == 'E')
            {
                state.ExponentCount++;
                state.AfterExponent = true;
                if (state.ExponentCount > 1)
                {
                    state.IsNumber = false;
                    return false;
                }
                return true;
            }
            // A sign belongs to the number only right after the exponent letter; anywhere else it
            // falls through and ends the number.
            if (c == '+' || c == '-')
            {
                if (state.AfterExponent)
                {
                    state.AfterExponent = false;
                    return true;
                }
            }
            if (c == '.')
            {
                state.DotCount++;
                if (state.DotCount < 2)
                {
                    state.AfterExponent = false;
                    return true;
                }
            }
            state.IsNumber = false;
            return false;
        }

        /// <summary>
        /// Any Unicode letter counts as a name character, while IsColumnLetter below accepts only
        /// ASCII letters.
        /// </summary>
        private static bool IsNameChar(char c)
        {
            return char.IsLetter(c) || c == '_' || c == '\\';
        }

        private static bool IsColumnLetter(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        /// <summary>
        /// Maps A or a to 1 up to Z or z to 26, using 65 as the ASCII code of A.
        /// </summary>
        private static int ColumnLetterValue(char c)
        {
            return char.ToUpper(c, CultureInfo.InvariantCulture) - 65 + 1;
        }

        /// <summary>
        /// Advances one char in the formula.
        /// </summary>
        protected bool Advance()
        {
            // Returns false without moving at the end of the text, so loops can call it freely.
            // The formula is rejected as soon as position reaches maxLength, so at most maxLength
            // - 1 characters can be consumed.
            bool res = (position < formula.Length);
            if (res)
            {
                position++;
                if (position >= maxLength)
                {
                    FlxMessages.ThrowException(ErrFormulaTooLong, formula);
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the part of the formula that has not been read yet.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public string RemainingText()
        {
            if (position < formula.Length)
            {
                return formula.Substring(position);
            }
            return string.Empty;
        }

        /// <summary>
        /// Leaves c untouched at the end of the text, which is why callers start it with a
        /// placeholder character.
        /// </summary>
        private bool PeekChar(ref char c)
        {
            bool res = (position < formula.Length);
            if (res)
            {
                c = formula[position];
            }
            return res;
        }

        /// <summary>
        /// Looks one character past the current one; GetString and ParseQuotedSheet use it to spot
        /// a doubled quote.
        /// </summary>
        private bool PeekNextChar(ref char c)
        {
            bool res = (position + 1 < formula.Length);
            if (res)
            {
                c = formula[position + 1];
            }

            return res;
        }

        /// <summary>
        /// Looks past spaces, carriage returns and line feeds without moving or recording them, so
        /// the operator loops can test for an operator first and only then consume the whitespace
        /// through SkipWhitespace.
        /// </summary>
        private bool PeekNonSpaceChar(ref char c)
        {
            int fp = position;
            while (fp < formula.Length && (formula[fp] == ' ' || formula[fp] == '\n' || formula[fp] == '\r')) fp++;
            bool res = (fp < formula.Length);

            if (res) c = formula[fp];
            return res;
        }

        /// <summary>
        /// Reads a string literal starting at the quote token and pushes its text. Inside it, two
        /// quote tokens in a row stand for one quote character. The loop appends plain characters
        /// and collapses each doubled quote, and it stops at a single quote or at the end of the
        /// text. Example: a, two quotes, b is pushed as a, one quote, b.
        /// </summary>
        private void GetString()
        {
            StringBuilder s = new StringBuilder();
            SkipWhitespace();

            char currChar = ' ';
            if (!PeekChar(ref currChar) || currChar != TokenChar(TFormulaToken.fmStr))
            {
                FlxMessages.ThrowException(ErrStringExpected, formula);
            }

            Advance();

            bool Continue = false;
            do
            {
                Continue = false;
                if (PeekChar(ref currChar) && currChar != TokenChar(TFormulaToken.fmStr))
                {
                    s.Append(currChar);
                    Advance();
                    Continue = true;
                }
                else
                {
                    char currchar1 = ' ';
                    char currchar2 = ' ';
                    if (PeekChar(ref currchar1) && currchar1 == TokenChar(TFormulaToken.fmStr) && PeekNextChar(ref currchar2) && currchar2 == TokenChar(TFormulaToken.fmStr))
                    {
                        s.Append(TokenChar(TFormulaToken.fmStr));
                        Advance();
                        Advance();
                        Continue = true;
                    }

                }
            }
            while (Continue);

            // The loop also ends at the end of the text, so having no character here means the
            // closing quote is missing; otherwise the current character is the closing quote and
            // is skipped.
            if (!PeekChar(ref currChar))
            {
                FlxMessages.ThrowException(ErrUnterminatedString, formula);
            }
            Advance();
            PushValue(s.ToString());
        }

        /// <summary>
        /// Reads a run of identifier characters (letters, digits, number parts, dollar signs, dots,
        /// question marks and at most one colon) and decides what the run is. The order tried is: a
        /// function call, a sheet-qualified reference, a plain cell or area reference, a
        /// workbook-qualified reference, a number, a boolean, a defined name, and finally an
        /// unknown name when those are allowed. The order matters: text such as A1 must be tried as
        /// a reference before it can fall through to the name lookup.
        /// </summary>
        private void ParseIdentifier(ParseContext context)
        {
            SkipWhitespace();
            int lastTextP = position;

            char currChar = ' ';
            int ColonPosition = -1;
            NumberScanState numberState = NumberScanState.Create();
            while (PeekChar(ref currChar) && IsIdentifierChar(currChar, ColonPosition, ref numberState))
            {
                Advance();
                // ColonPosition is the index just after the colon, since Advance has already moved
                // past it.
                if (currChar == ':') ColonPosition = position;
            }

            string head = formula.Substring(lastTextP, position - lastTextP);
            string upperHead = head.ToUpper(CultureInfo.InvariantCulture);
            // Text before the colon. Example: for =A1:B2 the head starts at index 1 and
            // ColonPosition is 4, so this is Substring(1, 2), which is A1.
            string functionExpression = (ColonPosition < 0 ? head : formula.Substring(lastTextP, ColonPosition - lastTextP - 1));

            bool hasMore = PeekChar(ref currChar);
            if (hasMore)
            {
                // Only a head without a colon is taken as a function name.
                if (ColonPosition < 0 && currChar == TokenChar(TFormulaToken.fmOpenParen))
                {
                    ParseFunction(null, upperHead, context);
                    return;
                }

                // A head followed by the external reference token is a sheet name, and
                // ParseExternalReference reads what follows it.
                if (currChar == TokenChar(TFormulaToken.fmExternalRef))
                {
                    ParseExternalReference(upperHead, context);
                    return;
                }
            }
            // Reparses the same text from its start as a reference. This succeeds, and pushes,
            // only when the reference ends where the head ended or at a range separator.
            if (TryParseReferenceAt(lastTextP)) return;

            if (hasMore && currChar == TokenChar(TFormulaToken.fmWorkbookOpen))
            {
                ParseWorkbookReference(upperHead, context);
                return;
            }

            // WasNumber tells whether the head was still a valid number just before the character
            // that stopped the scan.
            if (numberState.WasNumber && ParseNumber(upperHead)) return;

            if (ParseBoolean(upperHead))
            {
                return;
            }

            // A head with a colon that is not a reference is cut back to the text before the
            // colon, and position moves to the colon so that ParseUnionRange handles it as a range
            // operator.
            if (ColonPosition >= 0)
            {
                position = ColonPosition - 1;
                upperHead = functionExpression.ToUpper(CultureInfo.InvariantCulture);
            }
            bool nameFlag;
            // Defined names are looked up exactly, and a name local to sheetIndex wins over a
            // global one.
            if (GetNamedRange(TXlsNamedRange.ConvertBuiltInName(functionExpression, out nameFlag), sheetIndex, true))
            {
                return;
            }
            bool isValidName = TXlsNamedRange.IsValidRangeName(upperHead, out nameFlag);
            // An undefined name throws unless allowUnknownNames is set and IsValidRangeName
            // accepts the name with nameFlag false.
            if (!allowUnknownNames || !isValidName || nameFlag)
            {
                FlxMessages.ThrowException(ErrInvalidName, upperHead, formula);
            }
            PushUnknownNamedRange(TXlsNamedRange.ConvertBuiltInName(functionExpression, out nameFlag));
        }

        /// <summary>
        /// Skips a bracketed part, counting nested open and close tokens until they balance, and
        /// pushes a reference error in its place. Example: an open token nested inside the first
        /// takes the depth to 1, 2, 1, 0, and the loop stops right after the final close token.
        /// </summary>
        private void ParseWorkbookReference(string name, ParseContext context)
        {
            char currChar = ' ';
            if (!PeekChar(ref currChar) || currChar != TokenChar(TFormulaToken.fmWorkbookOpen))
            {
                FlxMessages.ThrowException(ErrUnexpectedChar, currChar, position, formula);
            }
            int open = 1;
            Advance();
            while (PeekChar(ref currChar) && open > 0)
            {
                if (currChar == TokenChar(TFormulaToken.fmWorkbookOpen)) open++;
                if (currChar == TokenChar(TFormulaToken.fmWorkbookClose)) open--;
                Advance();
            }

            // Running out of text before the depth returns to zero means a bracket was left open.
            if (open > 0)
            {
                FlxMessages.ThrowException(ErrUnexpectedChar, currChar, position, formula);
            }
            PushReferenceError();
        }

        /// <summary>
        /// Registers the name in the workbook as an unknown name and pushes a name reference to the
        /// index the workbook returns.
        /// </summary>
        private void PushUnknownNamedRange(string name)
        {
            int index = workbook.AddUnknownName(name, 0);
            PushNameRange(index);
        }

        /// <summary>
        /// Accepts number characters, name characters, dollar signs and dots, the first colon only,
        /// and a question mark or the escaped character compared below. IsNumberChar runs first for
        /// every character, so the number state keeps pace even when a character is accepted for
        /// another reason.
        /// </summary>
        private static bool IsIdentifierChar(char c, int colonPosition, ref NumberScanState numberState)
        {
            bool isNumber = IsNumberChar(c, ref numberState);
            if (!isNumber && !IsNameChar(c) && c != '$' && c != '.')
            {
                if (c != ':' || colonPosition >= 0)
                {
                    if (c != '?') return c == '\u061F';
                }
            }
            return true;
        }

        /// <summary>
        /// Used for quoted elements of constant arrays. Every quote token found after the first
        /// character must be followed at once by another one, or the string counts as unterminated;
        /// the search then skips past the pair. Once the check passes, each doubled quote collapses
        /// to one.
        /// </summary>
        private static string UnescapeQuotes(string a)
        {
            for (int p = a.IndexOf(TokenChar(TFormulaToken.fmStr), 0); p > 0; p = a.IndexOf(TokenChar(TFormulaToken.fmStr), p + 2))
            {
                if (p + 1 >= a.Length || a[p + 1] != TokenChar(TFormulaToken.fmStr))
                {
                    FlxMessages.ThrowException(ErrUnterminatedString, a);
                }
                // Stops when the pair ends the string, so the next search never starts past its
                // end.
                if (p + 2 >= a.Length) break;
            }

            return a.Replace(TokenString(TFormulaToken.fmStr) + TokenString(TFormulaToken.fmStr), TokenString(TFormulaToken.fmStr));
        }

        /// <summary>
        /// Turns the raw text of one constant-array element into a value. Empty text gives null,
        /// quoted text gives an unescaped string, and the true and false tokens in any case give
        /// booleans. Text starting with the error token gives an error value, and anything else
        /// goes to StringToFloat.
        /// </summary>
        private static object ReadConstant(string a)
        {
            if (a.Length <= 0) return null;

            if (a[0] == TokenChar(TFormulaToken.fmStr))
            {
                if (a.Length <= 1 || a[a.Length - 1] != TokenChar(TFormulaToken.fmStr))
                {
                    FlxMessages.ThrowException(ErrUnterminatedString, a);
                }

                return UnescapeQuotes(a.Substring(1, a.Length - 2));
            }

            if (string.Equals(a, TokenString(TFormulaToken.fmTrue), StringComparison.InvariantCultureIgnoreCase)) return true;
            if (string.Equals(a, TokenString(TFormulaToken.fmFalse), StringComparison.InvariantCultureIgnoreCase)) return false;

            if (a[0] == TokenChar(TFormulaToken.fmErrStart))
            {
                return TFormulaMessages.StringToErrorValue(a, true);
            }

            return TFormulaMessages.StringToFloat(a);
        }

        /// <summary>
        /// Returns false, with nothing pushed, unless the text starts with a digit or a dot and
        /// parses with the invariant culture; this lets ParseIdentifier go on to try booleans and
        /// names.
        /// </summary>
        private bool ParseNumber(string a)
        {
            if (a == null || a.Length < 1 || !IsDigitChar(a[0]) && a[0] != '.') return false;

            double num = 0.0;
            if (!RuntimeCompat.TryParseNumber(a, CultureInfo.InvariantCulture, out num)) return false;

            // Whole values from 0 to UInt16.MaxValue are first converted to ushort; any other
            // value is pushed as the double it parsed to.
            if (Math.Floor(num) == num && num <= UInt16.MaxValue && num >= 0)
            {
                ushort res = Convert.ToUInt16(num);
                PushValue(res);
            }
            else
            {
                PushValue(num);
            }

            return true;
        }

        /// <summary>
        /// Parses a constant array between the array open and close tokens into a row-major
        /// object[,]. The text between separators is collected raw and converted by ReadConstant.
        /// The column count of the first row, saved at the first row separator, must match every
        /// later row, including the last. Example: two rows of three elements give currColumns 3,
        /// rows 2, cols 3 and six elements, filling vals[0,0..2] and then vals[1,0..2].
        /// </summary>
        private void ParseConstantArray()
        {
            List<object> arrayElements = new List<object>();
            SkipWhitespace();

            int rows = 1;
            int cols = 1;
            int currColumns = 0;

            char currChar = ' ';
            if (!PeekChar(ref currChar) || currChar != TokenChar(TFormulaToken.fmOpenArray))
            {
                FlxMessages.ThrowException(ErrUnexpectedChar, currChar, position, formula);
            }

            StringBuilder s = new StringBuilder();
            Advance();
            while (PeekChar(ref currChar) && currChar != TokenChar(TFormulaToken.fmCloseArray))
            {
                Advance();
                if (currChar == TokenChar(TFormulaToken.fmArrayRowSep))
                {
                    if (rows == 1)
                    {
                        // The first row fixes the width that every later row is checked against.
                        currColumns = cols;
                    }
                    else
                    {
                        if (cols != currColumns)
                        {
                            FlxMessages.ThrowException(ErrArraySize, formula);
                        }
                    }

                    rows++;
                    cols = 1;
                    arrayElements.Add(ReadConstant(s.ToString()));
                    s.Length = 0;
                }
                else if (currChar == TokenChar(TFormulaToken.fmArrayColSep))
                {
                    cols++;
                    arrayElements.Add(ReadConstant(s.ToString()));
                    s.Length = 0;
                }
                else
                {
                    s.Append(currChar);
                }
            }

            arrayElements.Add(ReadConstant(s.ToString()));

            if (rows > 1)
            {
                if (currColumns != cols)
                {
                    FlxMessages.ThrowException(ErrArraySize, formula);
                }
            }

            // Catches any remaining mismatch between the element count and the rows-by-columns
            // shape.
            if (arrayElements.Count != rows * cols)
            {
                FlxMessages.ThrowException(ErrArraySize, formula);
            }
            // The loop also stops at the end of the text, so having no character here means the
            // close token is missing.
            if (!PeekChar(ref currChar))
            {
                FlxMessages.ThrowException(ErrMissingClose, formula);
            }

            Advance();

            object[,] vals = new object[rows, cols];

            int n = 0;
            for (int x = 0; x < rows; x++)
            {
                for (int y = 0; y < cols; y++)
                {
                    vals[x, y] = arrayElements[n++];
                }
            }

            PushArray(vals);
        }

        /// <summary>
        /// Parses a function's argument list, starting at its open parenthesis, and leaves
        /// argumentCount at the number of arguments. An argument spot where ParseExpression
        /// consumes nothing is a missing argument if an earlier argument exists or a separator
        /// follows; otherwise the list is empty. Examples: F() gives 0, since the count drops to -1
        /// and the loop's increment brings it back to 0; F(,1) and F(1,) each give 2, including one
        /// missing-argument token.
        /// </summary>
        private void ParseArguments(FunctionInfo function, ref int argumentCount, ParseContext context)
        {
            Advance();

            char currChar = ' ';
            bool Continue = true;
            while (Continue)
            {
                int argumentStart = position;
                // Once any argument spot expects an array, IsArray stays set for the remaining
                // arguments of this call.
                if (!context.IsArray) context.IsArray = function.GetReturnTypeAt(argumentCount) == TFmReturnType.Array;
                ParseExpression(context.ForArgument());
                if (position == argumentStart)
                {
                    SkipWhitespace();
                    // Whitespace before a missing argument is dropped; for an empty list it is
                    // emitted, and the decrement cancels the increment at the end of the loop.
                    if (argumentCount > 0 || (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmFunctionSep)))
                    {
                        ClearPendingSpaces();
                        PushMissingArgument();
                    }
                    else
                    {
                        EmitPendingSpaces();
                        argumentCount--;
                    }
                }
                else
                {
                    // The argument is converted to the type the function expects at this spot
                    // before its trailing whitespace is handled.
                    ConvertOperand(function.GetReturnTypeAt(argumentCount), context, function.IsSpecial());
                    SkipWhitespace();
                    // Only whitespace that stands before a parenthesis is emitted here; whitespace
                    // of the before-expression kind, such as before a separator, is popped and
                    // discarded.
                    EmitPendingSpacesAfter();
                }

                if (PeekChar(ref currChar))
                {
                    if (currChar == TokenChar(TFormulaToken.fmFunctionSep))
                    {
                        Advance();
                        // A separator at the very end of the text is an unexpected end.
                        if (!PeekChar(ref currChar))
                        {
                            FlxMessages.ThrowException(ErrUnexpectedEnd, formula);
                        }
                    }
                    else if (currChar == TokenChar(TFormulaToken.fmCloseParen))
                    {
                        Continue = false;
                    }
                    else
                    {
                        FlxMessages.ThrowException(ErrUnexpectedChar, currChar, position, formula);
                    }
                }
                else
                {
                    FlxMessages.ThrowException(ErrUnexpectedEnd, formula);
                }
                argumentCount++;
            }

            if (!PeekChar(ref currChar))
            {
                FlxMessages.ThrowException(ErrMissingClose, formula);
            }
            Advance();

            // The argument count is checked only after the closing parenthesis, against the
            // function's MinArgCount and MaxArgCount.
            if (argumentCount < function.MinArgCount || argumentCount > function.MaxArgCount)
            {
                FlxMessages.ThrowException(ErrWrongArgumentCount, function.Name, function.MinArgCount, function.MaxArgCount, argumentCount);
            }
        }

        /// <summary>
        /// Resolves the function name and pushes the call after its arguments. Built-in names come
        /// from FindFunction. Failing that, if there is a workbook, a registered user-defined
        /// function, or any name when unknown names are allowed, uses the shared user-defined
        /// entry. Its name is pushed first as a separate token, and that token counts as one extra
        /// argument in PushFunctionCall. Example: a user-defined MYFUNC(1,2) is reported with an
        /// argument count of 3.
        /// </summary>
        private void ParseFunction(string sheetName, string functionName, ParseContext context)
        {
            int count = 0;
            int extraArguments = 0;

            // The _xlfn. prefix is stripped only when unknown names are allowed, so the bare name
            // is what gets looked up.
            if (allowUnknownNames && functionName.StartsWith("_xlfn.", StringComparison.InvariantCultureIgnoreCase))
            {
                functionName = functionName.Substring("_xlfn.".Length);
            }

            FunctionInfo data = FindFunction(functionName);

            if (workbook != null && data == null && functionName != null && functionName.Length > 0)
            {
                UdfRegistration udfDefinition = workbook.FindUdf(functionName);
                if (udfDefinition != null || allowUnknownNames)
                {
                    TUserDefinedFunctionLocation location = TUserDefinedFunctionLocation.External;
                    string internalNameOfUdf = functionName;

                    if (udfDefinition != null)
                    {
                        internalNameOfUdf = udfDefinition.Function.InternalName;
                        location = udfDefinition.Location;
                    }

                    data = FunctionDataSource.GetData(UdfFunctionIndex);
                    int externSheet = 0;
                    int nameIndex = 0;

                    // Internal functions are pushed as a defined name; with emitOutput false the
                    // index stays 0.
                    if (location == TUserDefinedFunctionLocation.Internal)
                    {
                        if (emitOutput) workbook.AddFunctionName(internalNameOfUdf, false, out nameIndex);
                        PushNameRange(nameIndex);
                    }
                    else if (emitOutput)
                    {
                        // An external function qualified by a sheet name is pushed by name;
                        // otherwise it is first added to the workbook's external names and pushed
                        // by sheet and index.
                        if (sheetName != null)
                        {
                            PushNameReference(sheetName, internalNameOfUdf);
                        }
                        else
                        {
                            workbook.AddExternalFunctionName(internalNameOfUdf, out externSheet, out nameIndex);
                            PushNameReference(externSheet, nameIndex);
                        }
                    }
                }
                // Set even when no user-defined function was found; in that case data is still
                // null and the next check throws.
                extraArguments = 1;
                SkipWhitespace();
            }

            if (data == null)
            {
                FlxMessages.ThrowException(ErrUnknownFunction, functionName, formula);
            }

            // Functions that need the _xlfn. form also get that name registered in the workbook.
            if (emitOutput && data.needsXlfnPrefix)
            {
                int xlfnIndex;
                workbook.AddFunctionName(data.GetXlfnName(), true, out xlfnIndex);
            }

            ParseArguments(data, ref count, context.Nested(true));

            PushFunctionCall(data, (byte)(count + extraArguments));
        }

        /// <summary>
        /// Matches the true and false tokens in any case and pushes the boolean; any other text
        /// returns false with nothing pushed.
        /// </summary>
        private bool ParseBoolean(string a)
        {
            if (string.Equals(a, TokenString(TFormulaToken.fmTrue), StringComparison.InvariantCultureIgnoreCase))
            {
                PushValue(true);
                return true;
            }

            if (string.Equals(a, TokenString(TFormulaToken.fmFalse), StringComparison.InvariantCultureIgnoreCase))
            {
                PushValue(false);
                return true;
            }

            return false;

        }

        /// <summary>
        /// Looks up a one-character internal name. On success it skips that character; otherwise it
        /// drops the whitespace entry saved by SkipWhitespace and goes back to where the name
        /// started.
        /// </summary>
        private void ParseInternalName(string a, int aSheet)
        {
            SkipWhitespace();
            int lastTextP = position;

            if (GetNamedRange(a, aSheet, true))
            {
                Advance();
            }
            else
            {
                RestorePosition(lastTextP);
            }
        }

        private bool GetNamedRange(string a, int aSheet, bool exact)
        {
            int nameIndex = FindNamedRange(a, aSheet, exact);
            if (nameIndex >= 0)
            {
                PushNameRange(nameIndex);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Searches the defined names case-insensitively with the current culture. A name whose
        /// sheet item plus one equals aSheet is returned at once. A name whose item plus one is
        /// zero is kept as the global match and returned only when exact is true. Example: with a
        /// Tax of item -1 at index 0 and a Tax of item 1 at index 3, aSheet 2 returns 3, and aSheet
        /// 5 with exact true returns 0.
        /// </summary>
        protected int FindNamedRange(string a, int aSheet, bool exact)
        {
            if (names == null) return -1;

            int nrCount = names.GetCount();

            int globalName = -1;
            for (int n = 0; n < nrCount; n++)
            {
                if (string.Equals(a, names.GetNameAt(n), StringComparison.CurrentCultureIgnoreCase))
                {
                    int sheet = names.GetItemAt(n) + 1;
                    if (sheet == aSheet) return n; //local nameranges has priority.
                    if (sheet == 0) globalName = n;

                }
            }
            if (exact && globalName >= 0) return globalName;
            return -1;
        }

        /// <summary>
        /// Compares the upper-cased text with the text of every error value. An exact match sets b
        /// and returns true. Otherwise c is set when the text is still the start of some error
        /// text, which tells ParseError whether reading more characters can help.
        /// </summary>
        private static bool TryParseErrorString(string a, ref TFlxFormulaErrorValue b, ref bool c)
        {
            a = a.ToUpper(CultureInfo.InvariantCulture);
            c = false;
            foreach (TFlxFormulaErrorValue cv in RuntimeCompat.GetEnumValues(typeof(TFlxFormulaErrorValue)))
            {
                string s = TFormulaMessages.ErrString(cv);
                bool beginsWith = a.Length <= s.Length && s.StartsWith(a);

                if (beginsWith && a.Length == s.Length)
                {
                    b = cv;
                    return true;
                }

                if (beginsWith) c = true;
            }
            return false;
        }

        /// <summary>
        /// Reads an error literal one character at a time and stops as soon as the text matches an
        /// error exactly or can no longer become one. Running out of text or of possible matches
        /// throws ErrInvalidName with the text read so far.
        /// </summary>
        private void ParseError()
        {
            SkipWhitespace();
            int lastTextP = position;

            char currChar = ' ';
            string posErr = string.Empty;
            TFlxFormulaErrorValue retVal;
            bool canBeError;
            while (PeekChar(ref currChar))
            {
                Advance();
                posErr = formula.Substring(lastTextP, position - lastTextP).ToUpper(CultureInfo.InvariantCulture);
                retVal = TFlxFormulaErrorValue.ErrNA;
                canBeError = false;
                if (TryParseErrorString(posErr, ref retVal, ref canBeError))
                {
                    if (retVal == TFlxFormulaErrorValue.ErrRef) //#REF! can also show as a ref.
                    {
                        PushReferenceError();
                        return;
                    }
                    PushValue(retVal);
                    return;
                }
                if (!canBeError) break;
            }
            FlxMessages.ThrowException(ErrInvalidName, posErr, formula);
        }

        /// <summary>
        /// Consumes characters while they match the ErrRef error text and returns true once all of
        /// it is read; a mismatch returns false but leaves the matched characters consumed.
        /// </summary>
        private bool ParseRefError()
        {
            char currChar = ' ';
            int i = 0;
            for (string s = TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrRef); PeekChar(ref currChar) && currChar == s[i]; i++)
            {
                Advance();
                if (i >= s.Length - 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a cell reference.
        /// </summary>
        /// <param name="absoluteRow">True if the row is absolute.</param>
        /// <param name="absoluteColumn">True if the column is absolute.</param>
        /// <param name="row">1 based row in the cell reference.</param>
        /// <param name="column">1 based column in the cell reference.</param>
        /// <param name="noColumn">True if the reference has no column part.</param>
        /// <param name="noRow">True if the reference has no row part.</param>
        /// <param name="refError">True if the reference is #REF!.</param>
        public void ParseCellReference(ref bool absoluteRow, ref bool absoluteColumn, ref int row, ref int column,
            out bool noColumn, out bool noRow, out bool refError)
        {
            // Both flags start from defaultAbsolute; the part parsers below may change them.
            absoluteRow = defaultAbsolute;
            absoluteColumn = defaultAbsolute;
            refError = false;
            noRow = true;
            noColumn = true;

            char currChar = ' ';
            // A leading error-start token is read as the ErrRef text; row and column become -1,
            // and both parts count as present.
            if (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmErrStart))
            {
                refError = ParseRefError();
                row = -1;
                column = -1;
                noColumn = false;
                noRow = false;
                return;
            }

            if (isR1C1)
            {
                // When neither an R part nor a C part is found, row and column become -1 and both
                // no flags stay true.
                if (!ParseR1C1Reference(defaultAbsolute, ref absoluteRow, ref absoluteColumn, out row, out column, ref noColumn, ref noRow))
                {
                    row = -1;
                    column = -1;
                    return;
                }
            }
            else
            {
                ParseA1Reference(ref absoluteRow, ref absoluteColumn, out row, out column, ref noColumn, ref noRow);
            }

            // A missing part is marked absolute. Example: a row-only reference has no column part,
            // so absoluteColumn becomes true.
            if (noRow) absoluteRow = true;
            if (noColumn) absoluteColumn = true;
        }

        /// <summary>
        /// Reads an optional R part, then an optional C part, and succeeds if either one is
        /// present. With keepAbsolute false, the absolute flags come from the parts, and the no
        /// flags report which part was missing. The limits passed are FlxConsts.Max_Rows + 1 and
        /// Max_Columns + 1.
        /// </summary>
        public bool ParseR1C1Reference(bool keepAbsolute, ref bool absoluteRow, ref bool absoluteColumn, out int row, out int column,
            ref bool noColumn, ref bool noRow)
        {
            row = -1;
            column = -1;
            bool rowAbsolute;
            bool rowFound = ParseR1C1Part(TokenChar(TFormulaToken.fmR1C1_R), ref row, FlxConsts.Max_Rows + 1, out rowAbsolute, rowBase);
            bool columnAbsolute;
            bool columnFound = ParseR1C1Part(TokenChar(TFormulaToken.fmR1C1_C), ref column, FlxConsts.Max_Columns + 1, out columnAbsolute, columnBase);
            if (!rowFound && !columnFound) return false;
            if (!keepAbsolute)
            {
                absoluteRow = rowAbsolute;
                absoluteColumn = columnAbsolute;
            }
            noColumn = !columnFound;
            noRow = !rowFound;

            return true;
        }

        /// <summary>
        /// Parses one R or C part. It takes the prefix letter, compared after upper-casing the
        /// current character, and then either digits for an absolute 1-based value, or the relative
        /// start token, an optional minus, digits and the relative end token. A prefix with no
        /// digits means offset 0. A relative value becomes baseOffset + 1 + offset and is wrapped
        /// into 1 to limit. Example: baseOffset 4 and offset -2 give 3; baseOffset 0 and offset -3
        /// give -2, which wraps by adding limit. On failure, the finally block restores position.
        /// </summary>
        private bool ParseR1C1Part(char prefix, ref int value, int limit, out bool absolute, int baseOffset)
        {
            int oldFP = position;
            bool res = false;
            try
            {
                char currChar = ' ';
                absolute = true;
                if (!PeekChar(ref currChar) || char.ToUpperInvariant(currChar) != prefix)
                {
                    return false;
                }
                Advance();

                bool negative = false;
                if (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmR1C1RelativeRefStart))
                {
                    absolute = false;
                    Advance();
                    if (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmMinus))
                    {
                        negative = true;
                        Advance();
                    }
                }

                value = 0;
                bool hasNumbers = false;
                // Digits stop being read once value passes limit, so an oversized number stops
                // growing just beyond limit.
                while (PeekChar(ref currChar) && IsDigitChar(currChar) && value <= limit)
                {
                    Advance();
                    hasNumbers = true;
                    value = value * 10 + (currChar - 48);
                }

                // A relative part must end with the relative end token; otherwise the whole part
                // fails.
                if (!absolute)
                {
                    if (currChar != TokenChar(TFormulaToken.fmR1C1RelativeRefEnd))
                        return false;

                    Advance();
                }

                // A part without digits, such as a bare prefix, is read as a relative offset of
                // zero.
                if (!hasNumbers) absolute = false;

                // Relative references are stored relative to the base row or column.
                if (!absolute)
                {
                    if (negative) value = -value;
                    value = baseOffset + 1 + value;

                    while (value <= 0) value += limit;
                    while (value > limit) value -= limit;
                }
                res = true;
                return true;
            }
            finally
            {
                if (!res) position = oldFP;
            }
        }

        /// <summary>
        /// Reads an optional absolute-reference token, column letters, another optional absolute
        /// token and row digits. Letters build a 1-based column in base 26, so AB gives 1 * 26 + 2
        /// = 28, and the digits build a 1-based row. Either part may be missing; this is reported
        /// through the no flags, which the caller sets true first.
        /// </summary>
        private void ParseA1Reference(ref bool absoluteRow, ref bool absoluteColumn, out int row, out int column, ref bool noColumn, ref bool noRow)
        {
            char currChar = ' ';
            if (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmAbsoluteRef))
            {
                absoluteColumn = true;
                Advance();
            }

            column = 0;
            // Reading stops once column passes Max_Columns + 1, leaving a value that the callers'
            // range checks reject.
            while (PeekChar(ref currChar) && IsColumnLetter(currChar) && column <= FlxConsts.Max_Columns + 1)
            {
                noColumn = false;
                Advance();
                column = column * ColumnLetterValue('Z') + ColumnLetterValue(currChar);
            }

            // A leading absolute token with no letters after it belongs to the row, so the flag
            // moves from the column to the row.
            if (absoluteColumn && noColumn != false)
            {
                absoluteColumn = false;
                absoluteRow = true;
            }
            else if (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmAbsoluteRef))
            {
                absoluteRow = true;
                Advance();
            }

            row = 0;
            while (PeekChar(ref currChar) && IsDigitChar(currChar) && row <= FlxConsts.Max_Rows + 1)
            {
                noRow = false;
                Advance();
                row = row * 10 + (currChar - 48);
            }
        }

        private void PushExternalName(string sheetName, string name)
        {
            PushNameReference(sheetName, name);
        }

        /// <summary>
        /// Consumes letters, digits, dots and colons, with no dollar sign and no limit on colons,
        /// and returns the text read.
        /// </summary>
        private string ReadIdentifier()
        {
            int s = position;
            char currChar = ' ';
            while (PeekChar(ref currChar) && (IsNameChar(currChar) || IsDigitChar(currChar) || currChar == '.' || currChar == ':')) Advance();
            return formula.Substring(s, position - s);
        }

        /// <summary>
        /// Parses what follows a sheet name and its external reference token. A name followed by an
        /// open parenthesis is a function call on that sheet. Otherwise the text is reread as a
        /// cell reference. If that is out of range or followed by a name character, position jumps
        /// to the end of the identifier and the identifier is pushed as an external name. A range
        /// separator tries a sheet-qualified area, and in R1C1 a lone row or column becomes a full
        /// area.
        /// </summary>
        private void ParseQualifiedTarget(string sheetName, ParseContext context)
        {
            bool absoluteRow = false;
            bool absoluteColumn = false;
            int row = 0;
            int column = 0;
            int start = position;
            string identifier = ReadIdentifier();
            string upperIdentifier = identifier.ToUpper(CultureInfo.InvariantCulture);
            int afterIdentifier = position;
            char currChar = ' ';
            if (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmOpenParen))
            {
                ParseFunction(sheetName, upperIdentifier, context);
                return;
            }

            // Rewinds so the same characters are reread as a reference.
            position = start;

            char nextChar = ' ';
            bool noColumn;
            bool noRow;
            bool refError;
            ParseCellReference(ref absoluteRow, ref absoluteColumn, ref row, ref column, out noColumn, out noRow, out refError);
            // ErrRef text after the sheet name goes to PushUnknownName with that sheet name.
            if (refError)
            {
                PushUnknownName(sheetName);
                return;
            }
            // Example: for Total, the column letters either grow past the limit or are followed by
            // more letters, so Total is pushed as an external name.
            if ((row <= 0 && !noRow) || (column <= 0 && !noColumn) || (row > FlxConsts.Max_Rows + 1 || column > FlxConsts.Max_Columns + 1) || (PeekChar(ref nextChar) && IsNameChar(nextChar)))
            {
                position = afterIdentifier;
                PushExternalName(sheetName, identifier);
                return;
            }
            if (!noColumn && !noRow)
            {
                if (row > FlxConsts.Max_Rows + 1 || row <= 0 || column <= 0 || column > FlxConsts.Max_Columns + 1)
                {
                    FlxMessages.ThrowException(ErrInvalidCellReference, row.ToString() + ", " + column.ToString());
                }
            }

            currChar = ' ';
            bool isRange = false;

            if (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmRangeSep))
            {
                isRange = ParseRangeEnd(sheetName, row, column, absoluteRow, absoluteColumn, noColumn, noRow, -1);
            }

            if (!isRange)
            {
                if (noRow || noColumn)
                {
                    // In R1C1, a reference missing exactly one part becomes a full area; a row
                    // alone spans 0-based columns 0 to Max_Columns.
                    if (isR1C1 && noRow ^ noColumn)
                    {
                        int firstRow = noRow ? 0 : row - 1;
                        int lastRow = noRow ? FlxConsts.Max_Rows : row - 1;
                        int firstColumn = noColumn ? 0 : column - 1;
                        int lastColumn = noColumn ? FlxConsts.Max_Columns : column - 1;
                        PushExternalArea(sheetName, firstRow, lastRow, firstColumn, lastColumn, absoluteRow, absoluteRow, absoluteColumn, absoluteColumn);
                        return;
                    }

                    // Outside that case, a reference missing a part with no range after it is not
                    // a cell, so the identifier is pushed as an external name.
                    position = afterIdentifier;
                    PushExternalName(sheetName, identifier);
                    return;
                }

                // Rows and columns become 0-based here.
                PushExternalCell(sheetName, row - 1, column - 1, absoluteRow, absoluteColumn);
            }
        }

        /// <summary>
        /// Called at a range separator after a first cell. It skips the separator, reads the end
        /// cell and pushes a 0-based area, qualified by sheet when sheetName is set. When both ends
        /// lack the column part, the columns span 1 to Max_Columns + 1 before the shift; when both
        /// lack the row part, the rows span the same way, so A:C covers every row of columns A to
        /// C. An out-of-range end, or an end lacking a part that the first cell has, restores
        /// position and returns false.
        /// </summary>
        private bool ParseRangeEnd(string sheetName, int firstRow, int firstColumn, bool absoluteFirstRow, bool absoluteFirstColumn,
            bool noFirstColumn, bool noFirstRow, int limit)
        {
            bool absoluteLastRow = false;
            bool absoluteLastColumn = false;
            int lastRow = 0;
            int lastColumn = 0;
            int oldFormulaP = position;
            Advance();

            bool noColumn;
            bool noRow;
            bool refError;
            ParseCellReference(ref absoluteLastRow, ref absoluteLastColumn, ref lastRow, ref lastColumn, out noColumn, out noRow, out refError);
            if (refError)
            {
                position = oldFormulaP;
                return false;
            }

            if (noFirstColumn)
            {
                if (noColumn)
                {
                    firstColumn = 1;
                    lastColumn = FlxConsts.Max_Columns + 1;
                }
            }
            if (noFirstRow)
            {
                if (noRow)
                {
                    firstRow = 1;
                    lastRow = FlxConsts.Max_Rows + 1;
                }
            }
            if (lastRow > FlxConsts.Max_Rows + 1 || lastRow <= 0 || lastColumn <= 0 || lastColumn > FlxConsts.Max_Columns + 1)
            {
                position = oldFormulaP;
                return false;
            }
            int o = firstRow - 1;
            int p = firstColumn - 1;
            int q = lastRow - 1;
            int n = lastColumn - 1;
            // The area is pushed only when the parse stopped at the allowed spot, but true is
            // returned either way.
            if (IsWithinLimit(limit))
            {
                if (sheetName != null)
                {
                    PushExternalArea(sheetName, o, q, p, n, absoluteFirstRow, absoluteLastRow, absoluteFirstColumn, absoluteLastColumn);
                }
                else PushAreaReference(o, q, p, n, absoluteFirstRow, absoluteLastRow, absoluteFirstColumn, absoluteLastColumn);
            }

            return true;
        }

        /// <summary>
        /// Rewinds to start and tries a reference that must end at the old position, which becomes
        /// the limit; on failure, position returns to where it was, with nothing pushed.
        /// </summary>
        private bool TryParseReferenceAt(int start)
        {
            int s = position;
            position = start;
            if (!ParseReference(false, s))
            {
                position = s;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A negative limit means no limit. Otherwise the end is accepted when position has reached
        /// limit, or when it stopped early at a range separator that ParseUnionRange will handle.
        /// Example: for =A1B the limit is 4, but after A1 the position is 3 and the next character
        /// is B, so this fails.
        /// </summary>
        private bool IsWithinLimit(int limit)
        {
            if (limit < 0) return true;
            if (position >= limit) return true;
            if (position < limit && formula[position] == TokenChar(TFormulaToken.fmRangeSep)) return true;
            return false;
        }

        /// <summary>
        /// An operand starting with the absolute token must be a reference; anything else throws
        /// ErrInvalidName with the text consumed.
        /// </summary>
        private void ParseAbsoluteReference()
        {
            int start = position;
            if (!ParseReference(true, -1))
            {
                FlxMessages.ThrowException(ErrInvalidName, formula.Substring(start, position - start).ToUpper(CultureInfo.InvariantCulture), formula);
            }
        }

        /// <summary>
        /// Reads one cell reference, or an area when a range separator follows, and pushes it only
        /// when IsWithinLimit accepts the end position. Out-of-range cells and references missing a
        /// part fail. With skipWhitespace true, a failure drops the whitespace entry and restores
        /// position. In R1C1 a lone row or column becomes a full area.
        /// </summary>
        private bool ParseReference(bool skipWhitespace, int limit)
        {
            int s = position;

            if (skipWhitespace) SkipWhitespace();
            bool absoluteRow = false;
            bool absoluteColumn = false;
            int row = 0;
            int column = 0;

            bool noColumn;
            bool noRow;
            bool refError;
            ParseCellReference(ref absoluteRow, ref absoluteColumn, ref row, ref column, out noColumn, out noRow, out refError);
            // Both callers start at a name character, digit, dot or absolute token, never at the
            // error start token, so refError here is treated as an internal error.
            if (refError) FlxMessages.ThrowException(FlxErr.ErrInternal);
            if (!noColumn && !noRow)
            {
                if (row > FlxConsts.Max_Rows + 1 || row <= 0 || column <= 0 || column > FlxConsts.Max_Columns + 1)
                {
                    if (skipWhitespace) RestorePosition(s);
                    return false;
                }
            }

            char currChar = ' ';
            if (isR1C1 && noRow ^ noColumn)
            {
                if (IsWithinLimit(limit))
                {
                    int firstRow = noRow ? 0 : row - 1;
                    int lastRow = noRow ? FlxConsts.Max_Rows : row - 1;
                    int firstColumn = noColumn ? 0 : column - 1;
                    int lastColumn = noColumn ? FlxConsts.Max_Columns : column - 1;
                    PushAreaReference(firstRow, lastRow, firstColumn, lastColumn, absoluteRow, absoluteRow, absoluteColumn, absoluteColumn);
                }
            }
            else
            {
                bool isRange = false;
                if (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmRangeSep))
                {
                    isRange = ParseRangeEnd(null, row, column, absoluteRow, absoluteColumn, noColumn, noRow, limit);
                }

                if (!isRange)
                {
                    if (noRow || noColumn)
                    {
                        if (skipWhitespace) RestorePosition(s);
                        return false;
                    }

                    int n = row - 1;
                    int o = column - 1;
                    if (IsWithinLimit(limit)) PushCellReference(n, o, absoluteRow, absoluteColumn);
                }
            }
            return IsWithinLimit(limit);
        }

        /// <summary>
        /// Expects the external reference token right after the sheet name and parses what follows
        /// it as a target on that sheet.
        /// </summary>
        private void ParseExternalReference(string sheetName, ParseContext context)
        {
            char currChar = ' ';
            if (!PeekChar(ref currChar) || currChar != TokenChar(TFormulaToken.fmExternalRef))
            {
                FlxMessages.ThrowException(ErrUnexpectedChar, currChar, position, formula);
            }
            Advance();

            ParseQualifiedTarget(sheetName, context);
        }

        /// <summary>
        /// Reads a sheet name between single-quote tokens, where a doubled quote stands for one,
        /// then continues as a sheet-qualified reference. Example: quote, O, two quotes, B, quote
        /// gives the name O, quote, B.
        /// </summary>
        private void ParseQuotedSheet(ParseContext context)
        {
            SkipWhitespace();
            StringBuilder s = new StringBuilder();
            char currChar = ' ';
            char quote = TokenChar(TFormulaToken.fmSingleQuote);

            if (!PeekChar(ref currChar) || currChar != quote)
            {
                FlxMessages.ThrowException(ErrUnexpectedChar, currChar, position, formula);
            }
            Advance();

            bool Continue = false;
            do
            {
                Continue = false;
                if (PeekChar(ref currChar) && currChar != quote)
                {
                    s.Append(currChar);
                    Advance();
                    Continue = true;
                }
                else
                {
                    char currchar1 = ' ';
                    char currchar2 = ' ';
                    if (PeekChar(ref currchar1) && currchar1 == quote && PeekNextChar(ref currchar2) && currchar2 == quote)
                    {
                        s.Append(quote);
                        Advance();
                        Advance();
                        Continue = true;
                    }
                }
            }
            while (Continue);

            if (!PeekChar(ref currChar) || currChar != quote)
            {
                FlxMessages.ThrowException(ErrUnterminatedString, formula);
            }
            Advance();

            ParseExternalReference(s.ToString(), context);
        }

        /// <summary>
        /// Collects a workbook part in brackets plus the sheet text up to the external reference
        /// token, keeping the brackets in the collected text, and passes the whole text as the
        /// sheet name. The external reference token is left in place for ParseExternalReference to
        /// consume.
        /// </summary>
        private void ParseBracketedSheet(ParseContext context)
        {
            SkipWhitespace();

            StringBuilder s = new StringBuilder();
            char currChar = ' ';

            char quote = TokenChar(TFormulaToken.fmWorkbookOpen);

            if (!PeekChar(ref currChar) || currChar != quote)
            {
                FlxMessages.ThrowException(ErrUnexpectedChar, currChar, position, formula);
            }
            Advance();
            s.Append(quote);
            quote = TokenChar(TFormulaToken.fmWorkbookClose);

            while (PeekChar(ref currChar) && currChar != quote)
            {
                s.Append(currChar);
                Advance();
            }

            if (!PeekChar(ref currChar) || currChar != quote)
            {
                FlxMessages.ThrowException(ErrUnterminatedString, formula);
            }
            Advance();
            s.Append(quote);

            quote = TokenChar(TFormulaToken.fmExternalRef);

            while (PeekChar(ref currChar) && currChar != quote)
            {
                s.Append(currChar);
                Advance();
            }

            if (!PeekChar(ref currChar) || currChar != quote)
            {
                FlxMessages.ThrowException(ErrUnterminatedString, formula);
            }

            ParseExternalReference(s.ToString(), context);
        }

        /// <summary>
        /// Picks the operand parser from the first non-space character: a parenthesized expression,
        /// a string, a constant array, an error literal, an identifier, an absolute reference, a
        /// quoted or bracketed sheet name, an internal name, or ParseUnknownToken for anything
        /// else. Only the end of the text throws here. With the base ParseUnknownToken, an
        /// unrecognized character returns with nothing consumed, which ParseArguments reads as an
        /// empty argument.
        /// </summary>
        private void ParseOperand(ParseContext context)
        {
            char currChar = ' ';
            if (PeekNonSpaceChar(ref currChar))
            {
                if (currChar == TokenChar(TFormulaToken.fmOpenParen))
                {
                    // Whitespace before the parenthesis is recorded before the parenthesis itself
                    // is consumed.
                    SkipWhitespace();
                    Advance();

                    ParseExpression(context.Nested(false));

                    if (!PeekNonSpaceChar(ref currChar) || currChar != TokenChar(TFormulaToken.fmCloseParen))
                    {
                        FlxMessages.ThrowException(ErrMissingClose, formula);
                    }
                    // The whitespace before the closing parenthesis is emitted right before
                    // PushParentheses.
                    SkipWhitespace();
                    Advance();
                    EmitPendingSpaces();
                    PushParentheses();
                    return;
                }
                else if (currChar == TokenChar(TFormulaToken.fmStr))
                {
                    GetString();
                    return;
                }
                else if (currChar == TokenChar(TFormulaToken.fmOpenArray))
                {
                    ParseConstantArray();
                    return;
                }
                else if (currChar == TokenChar(TFormulaToken.fmErrStart))
                {
                    ParseError();
                    return;
                }
                else if (IsNameChar(currChar) || IsDigitChar(currChar) || currChar == '.')
                {
                    ParseIdentifier(context);
                    return;
                }
                else if (currChar == TokenChar(TFormulaToken.fmAbsoluteRef))
                {
                    ParseAbsoluteReference();
                    return;
                }
                else if (currChar == TokenChar(TFormulaToken.fmSingleQuote))
                {
                    ParseQuotedSheet(context);
                    return;
                }
                else if (currChar == TokenChar(TFormulaToken.fmWorkbookOpen))
                {
                    ParseBracketedSheet(context);
                    return;
                }
                else if (IsInternalNameChar(currChar))
                {
                    ParseInternalName(Convert.ToString(currChar, CultureInfo.InvariantCulture), sheetIndex);
                    return;
                }
                else
                {
                    ParseUnknownToken(currChar);
                    return;
                }
            }
            FlxMessages.ThrowException(ErrUnexpectedEnd, formula);
        }

        /// <summary>
        /// Casts the character to InternalNameRange and checks that it is a declared member, so the
        /// enum's values decide which characters qualify.
        /// </summary>
        private static bool IsInternalNameChar(char c)
        {
            return Enum.IsDefined(typeof(InternalNameRange), (InternalNameRange)c);
        }

        /// <summary>
        /// A narrower test than ParseOperand: only name characters, digits, the error start, the
        /// single quote and the open parenthesis count, so an intersection cannot start with a
        /// string, an array or an absolute token.
        /// </summary>
        private bool CanStartOperand()
        {
            char currChar = ' ';
            if (!PeekNonSpaceChar(ref currChar))
            {
                return false;
            }
            return IsNameChar(currChar) || IsDigitChar(currChar) || currChar == TokenChar(TFormulaToken.fmErrStart) || currChar == TokenChar(TFormulaToken.fmSingleQuote) || currChar == TokenChar(TFormulaToken.fmOpenParen);
        }

        /// <summary>
        /// The intersection token must be the current character itself, with no whitespace skipped
        /// first; the derived class must also allow it, and an operand must follow.
        /// </summary>
        private bool IsIntersection()
        {
            char h = 'x';
            if (!PeekChar(ref h))
            {
                return false;
            }
            if (h != TokenChar(TFormulaToken.fmIntersect))
            {
                return false;
            }
            if (!CanIntersect())
            {
                return false;
            }
            if (!CanStartOperand())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tightest binary level: parses an operand, then, for each intersection that follows,
        /// converts both sides to references and pushes IntersectToken after the right operand.
        /// </summary>
        private void ParseIntersection(ParseContext context)
        {
            ParseOperand(context);
            char currChar = ' ';
            bool Continue = true;
            while (PeekNonSpaceChar(ref currChar) && IsIntersection())
            {
                // ConvertBeforeOperator converts the left operand only on the first pass; after
                // that the left side is the previous operator's result.
                ConvertBeforeOperator(TFmReturnType.Ref, context, ref Continue);
                Advance();
                SkipWhitespace();
                ParseOperand(context);
                ConvertOperand(TFmReturnType.Ref, context);
                PushBinaryOperatorCode(IntersectToken);
            }
        }

        /// <summary>
        /// Parses intersections joined by union or range separator tokens and pushes UnionToken or
        /// RangeToken after each right operand. The union token counts as an operator only when
        /// context.InFunction is false, while the range separator works everywhere.
        /// </summary>
        private void ParseUnionRange(ParseContext context)
        {
            ParseIntersection(context);
            char currChar = ' ';
            bool Continue = true;
            while (PeekNonSpaceChar(ref currChar) && ((currChar == TokenChar(TFormulaToken.fmUnion) && !context.InFunction) || currChar == TokenChar(TFormulaToken.fmRangeSep)))
            {
                ConvertBeforeOperator(TFmReturnType.Ref, context, ref Continue);
                SkipWhitespace();
                Advance();
                ParseIntersection(context);
                ConvertOperand(TFmReturnType.Ref, context);

                byte newToken = 0;
                if (currChar == TokenChar(TFormulaToken.fmUnion))
                {
                    newToken = UnionToken;
                }
                else
                {
                    newToken = RangeToken;
                }
                PushBinaryOperatorCode(newToken);

            }
        }

        /// <summary>
        /// Collects a run of leading plus and minus signs, parses the operand, converts it to a
        /// value and pushes the signs innermost first. Example: a minus then a plus before A1
        /// pushes UPlus and then Neg. Signs bind looser than union, range and intersection, because
        /// ParseUnionRange runs before any sign is pushed.
        /// </summary>
        private void ParseSigned(ParseContext context)
        {
            StringBuilder aTag = null;

            char currChar = ' ';
            while (PeekNonSpaceChar(ref currChar) && (currChar == TokenChar(TFormulaToken.fmMinus) || currChar == TokenChar(TFormulaToken.fmPlus)))
            {
                SkipWhitespace();
                Advance();
                if (aTag == null) aTag = new StringBuilder();
                aTag.Append(currChar);
            }

            ParseUnionRange(context);
            if (aTag != null)
            {
                ConvertOperand(TFmReturnType.Value, context);

                for (int n = aTag.Length - 1; n >= 0; n--)
                    if (aTag[n] == TokenChar(TFormulaToken.fmMinus))
                        PushOperator(TOperator.Neg);
                    else
                        PushOperator(TOperator.UPlus);
            }
        }

        /// <summary>
        /// Each trailing percent token pushes a Percent operator on the value just parsed, with no
        /// right operand.
        /// </summary>
        private void ParsePercent(ParseContext context)
        {
            ParseSigned(context);

            char currChar = ' ';
            bool Continue = true;
            while (PeekNonSpaceChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmPercent))
            {
                ConvertBeforeOperator(TFmReturnType.Value, context, ref Continue);
                SkipWhitespace();
                Advance();

                PushOperator(TOperator.Percent);
            }
        }

        /// <summary>
        /// The loop makes power left-associative: a chain 2, power, 3, power, 2 pushes 2, 3, Power,
        /// 2, Power, which computes (2 to the 3) to the 2.
        /// </summary>
        private void ParsePower(ParseContext context)
        {
            ParsePercent(context);

            char currChar = ' ';
            bool Continue = true;
            while (PeekNonSpaceChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmPower))
            {
                ConvertBeforeOperator(TFmReturnType.Value, context, ref Continue);
                SkipWhitespace();
                Advance();

                ParsePercent(context);
                ConvertOperand(TFmReturnType.Value, context);

                PushOperator(TOperator.Power);
            }
        }

        /// <summary>
        /// Multiplication and division share one level, left to right; the operator character read
        /// before the right operand picks Mul or Div after it. Example: 1 plus 2 times 3 produces
        /// the calls 1, 2, 3, Mul, Add across this level and ParseAddSub.
        /// </summary>
        private void ParseMulDiv(ParseContext context)
        {
            char currChar = ' ';
            ParsePower(context);

            bool Continue = true;
            while (PeekNonSpaceChar(ref currChar) && (currChar == TokenChar(TFormulaToken.fmMul) || currChar == TokenChar(TFormulaToken.fmDiv)))
            {
                ConvertBeforeOperator(TFmReturnType.Value, context, ref Continue);
                SkipWhitespace();
                Advance();

                ParsePower(context);
                ConvertOperand(TFmReturnType.Value, context);

                if (currChar == TokenChar(TFormulaToken.fmMul))
                {
                    PushOperator(TOperator.Mul);
                }
                else
                {
                    PushOperator(TOperator.Div);
                }
            }
        }

        /// <summary>
        /// Each side is a full ParseMulDiv, so addition and subtraction bind looser; a sign right
        /// after a binary operator is read by ParseSigned further down.
        /// </summary>
        private void ParseAddSub(ParseContext context)
        {
            char currChar = ' ';
            ParseMulDiv(context);

            bool Continue = true;
            while (PeekNonSpaceChar(ref currChar) && (currChar == TokenChar(TFormulaToken.fmPlus) || currChar == TokenChar(TFormulaToken.fmMinus)))
            {
                ConvertBeforeOperator(TFmReturnType.Value, context, ref Continue);
                SkipWhitespace();
                Advance();

                ParseMulDiv(context);
                ConvertOperand(TFmReturnType.Value, context);

                if (currChar == TokenChar(TFormulaToken.fmPlus))
                {
                    PushOperator(TOperator.Add);
                }
                else
                {
                    PushOperator(TOperator.Sub);
                }
            }
        }

        /// <summary>
        /// Concatenation of two value operands, looser than arithmetic and tighter than comparison.
        /// </summary>
        private void ParseConcat(ParseContext context)
        {
            char currChar = ' ';
            ParseAddSub(context);

            bool Continue = true;
            while (PeekNonSpaceChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmAnd))
            {
                ConvertBeforeOperator(TFmReturnType.Value, context, ref Continue);
                SkipWhitespace();
                Advance();

                ParseAddSub(context);
                ConvertOperand(TFmReturnType.Value, context);

                PushOperator(TOperator.Concat);
            }
        }

        /// <summary>
        /// Consumes a comparison operator if one comes next. After the first character, the pair
        /// formed with the next character is compared with the GE, LE and NE token strings, and on
        /// a match both characters are consumed. Otherwise the single character gives EQ, LT or GT,
        /// and the second character is left for the next operand.
        /// </summary>
        private bool TryReadComparison(ref TOperator a)
        {
            char currChar = ' ';
            bool res = PeekNonSpaceChar(ref currChar) && (currChar == TokenChar(TFormulaToken.fmEQ) || currChar == TokenChar(TFormulaToken.fmLT) || currChar == TokenChar(TFormulaToken.fmGT));
            if (res)
            {
                bool Increment = true;
                SkipWhitespace();
                Advance();

                char currChar2 = ' ';
                if (PeekChar(ref currChar2))
                {
                    if (currChar2 == TokenChar(TFormulaToken.fmEQ) || currChar2 == TokenChar(TFormulaToken.fmGT))
                    {
                        string s = currChar.ToString() + currChar2;
                        Increment = false;
                        if (string.Equals(s, TokenString(TFormulaToken.fmGE), StringComparison.InvariantCulture))
                        {
                            Advance();
                            a = TOperator.GE;
                        }
                        else if (string.Equals(s, TokenString(TFormulaToken.fmLE), StringComparison.InvariantCulture))
                        {
                            Advance();
                            a = TOperator.LE;
                        }
                        else if (string.Equals(s, TokenString(TFormulaToken.fmNE), StringComparison.InvariantCulture))
                        {
                            Advance();
                            a = TOperator.NE;
                        }
                        else Increment = true;
                    }
                }

                if (Increment)
                {
                    if (currChar == TokenChar(TFormulaToken.fmEQ))
                    {
                        a = TOperator.EQ;
                    }
                    else if (currChar == TokenChar(TFormulaToken.fmLT))
                    {
                        a = TOperator.LT;
                    }
                    else if (currChar == TokenChar(TFormulaToken.fmGT))
                    {
                        a = TOperator.GT;
                    }
                    else FlxMessages.ThrowException(FlxErr.ErrInternal);
                }
            }
            return res;
        }

        /// <summary>
        /// Loosest level; comparisons chain left to right, each pushed after its right operand.
        /// </summary>
        private void ParseComparison(ParseContext context)
        {
            char currChar = ' ';
            TOperator b = TOperator.Nop;
            ParseConcat(context);

            bool Continue = true;
            while (PeekNonSpaceChar(ref currChar) && TryReadComparison(ref b))
            {
                ConvertBeforeOperator(TFmReturnType.Value, context, ref Continue);
                ParseConcat(context);
                ConvertOperand(TFmReturnType.Value, context);

                PushOperator(b);
            }
        }

        /// <summary>
        /// Entry point of the precedence chain; each level takes its operands from the next tighter
        /// one.
        /// </summary>
        private void ParseExpression(ParseContext context)
        {
            ParseComparison(context);
        }

        /// <summary>
        /// Counts consumed spaces, capped at 255 since PushWhitespace takes a byte.
        /// </summary>
        private void SkipSpaces(PendingWhitespace pending, out char c)
        {
            c = 'x';
            while (PeekChar(ref c) && c == ' ')
            {
                Advance();
                if (pending.SpaceCount < 255) pending.SpaceCount++;
            }
        }

        /// <summary>
        /// Resets the space count first, so only spaces after the last line break are kept. A line
        /// feed counts only when the previous character was not a carriage return, so a CR LF pair
        /// is one line break. Example: two CR LF pairs count 2, and two lone line feeds also count
        /// 2.
        /// </summary>
        private void SkipNewLines(PendingWhitespace pending, out char c)
        {
            pending.SpaceCount = 0;
            c = 'x';
            char previous = c;
            while (PeekChar(ref c) && (c == '\n' || c == '\r'))
            {
                Advance();
                if (pending.NewLineCount < 255)
                {
                    if (c == '\r' || previous != '\r') pending.NewLineCount++;
                }
                previous = c;
            }
        }

        /// <summary>
        /// Skips spaces and newlines and keeps them so they can be written before the next token.
        /// </summary>
        protected void SkipWhitespace()
        {
            // Alternates newlines and spaces until neither follows. If text remains, the entry is
            // tagged by the next character (open parenthesis, close parenthesis or anything else)
            // and pushed onto tokenStack; at the end of the text nothing is pushed.
            char b = 'x';
            PendingWhitespace pending = new PendingWhitespace();
            do
            {
                SkipNewLines(pending, out b);
                SkipSpaces(pending, out b);
            }
            while (b == '\n' || b == '\r');

            if (position < formula.Length)
            {
                b = formula[position];
                if (b == TokenChar(TFormulaToken.fmOpenParen))
                {
                    pending.SpaceKind = CellAlignmentKind.SpaceBeforeOpenParen;
                    pending.NewLineKind = CellAlignmentKind.NewLineBeforeOpenParen;
                }
                else if (b == TokenChar(TFormulaToken.fmCloseParen))
                {
                    pending.SpaceKind = CellAlignmentKind.SpaceBeforeCloseParen;
                    pending.NewLineKind = CellAlignmentKind.NewLineBeforeCloseParen;
                }
                else
                {
                    pending.SpaceKind = CellAlignmentKind.SpaceBeforeExpression;
                    pending.NewLineKind = CellAlignmentKind.NewLineBeforeExpression;
                }

                tokenStack.Push(pending);
            }
        }

        /// <summary>
        /// Rewinds position and drops the entry pushed by the SkipWhitespace call that came before
        /// the attempt.
        /// </summary>
        protected void RestorePosition(int aPosition)
        {
            tokenStack.Pop();
            position = aPosition;
        }

        /// <summary>
        /// Pops the newest whitespace entry and sends its newlines, then its spaces, to
        /// PushWhitespace.
        /// </summary>
        protected void EmitPendingSpaces()
        {
            PendingWhitespace pending = tokenStack.Pop();
            if (pending.NewLineCount > 0)
            {
                PushWhitespace(pending.NewLineCount, pending.NewLineKind);
            }

            if (pending.SpaceCount > 0)
            {
                PushWhitespace(pending.SpaceCount, pending.SpaceKind);
            }
        }

        /// <summary>
        /// Like EmitPendingSpaces, but whitespace of the before-expression kind is dropped, so only
        /// whitespace before parentheses is written.
        /// </summary>
        protected void EmitPendingSpacesAfter()
        {
            PendingWhitespace pending = tokenStack.Pop();

            if (pending.NewLineCount > 0 && pending.NewLineKind != CellAlignmentKind.NewLineBeforeExpression)
            {
                PushWhitespace(pending.NewLineCount, pending.NewLineKind);
            }

            if (pending.SpaceCount > 0 && pending.SpaceKind != CellAlignmentKind.SpaceBeforeExpression)
            {
                PushWhitespace(pending.SpaceCount, pending.SpaceKind);
            }
        }

        /// <summary>
        /// Discards the newest entry without any output.
        /// </summary>
        protected void ClearPendingSpaces()
        {
            tokenStack.Drop();
        }

        protected void ConvertOperand(TFmReturnType expectedType, ParseContext context)
        {
            ConvertOperand(expectedType, context, false);
        }

        /// <summary>
        /// Converts only while first is true and then clears it, so an operator loop converts its
        /// left operand on the first pass only.
        /// </summary>
        protected void ConvertBeforeOperator(TFmReturnType expectedType, ParseContext context, ref bool first)
        {
            if (first) ConvertOperand(expectedType, context, false);
            first = false;
        }

        /// <summary>
        /// Can be overridden by inherited classes to recognize tokens that are specific to a file format.
        /// </summary>
        protected virtual bool ParseUnknownToken(char currentAt)
        {
            // The base version consumes nothing, and ParseOperand ignores the returned value.
            return false;
        }

        /// <summary>
        /// Parses the whole formula.
        /// </summary>
        protected void ParseFormula()
        {
            // An array formula starts with the array open token before the start token and must
            // end with the array close token. After the expression, the result is converted to
            // returnType, and any leftover text or any entry left on tokenStack is an error.
            inArray = false;

            char currChar = ' ';
            if (PeekChar(ref currChar) && currChar == TokenChar(TFormulaToken.fmOpenArray))
            {
                inArray = true;
                Advance();
            }

            if (!PeekChar(ref currChar) || currChar != TokenChar(TFormulaToken.fmStartFormula))
            {
                FlxMessages.ThrowException(ErrMissingStartFormula, formula);
            }
            Advance();

            ParseExpression(new ParseContext(inArray, 0, false));

            // The final conversion uses a fresh non-array context whatever inArray is.
            ConvertOperand(returnType, new ParseContext(false, 0, false));

            if (inArray)
            {
                if (!PeekChar(ref currChar))
                {
                    FlxMessages.ThrowException(ErrUnexpectedEnd, formula);
                }
                if (currChar != TokenChar(TFormulaToken.fmCloseArray))
                {
                    FlxMessages.ThrowException(ErrUnexpectedEnd, formula);
                }
                Advance();
            }

            if (PeekChar(ref currChar))
            {
                FlxMessages.ThrowException(ErrUnexpectedChar, currChar, position, formula);
            }
            // Every whitespace entry must have been emitted, cleared or dropped by this point.
            if (tokenStack.Count != 0)
            {
                FlxMessages.ThrowException(FlxErr.ErrInternal);
            }
        }
    }
}
