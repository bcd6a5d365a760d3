/*
 * Turns a parsed token list into the byte form that xls files use for formulas. Serialize makes a
 * single pass over the tokens. Add writes each token's type byte and fixed data to one stream, and
 * array constants and memarea lists to a second stream. Jump and memarea fields cannot be known
 * during that pass, so Add writes them as zero words and records their byte positions in a map.
 * Once the pass ends, InsertAddInNames inserts a name token before each add-in call and shifts the
 * recorded offsets, then FixJumpOffsets writes the real distances. The result is the token bytes
 * followed by the extra bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
    using CellReference = Support.CellReference;
    /// <summary>
    /// Converts a list of parsed formula tokens into the binary representation used in xls files.
    /// </summary>
    internal static class FormulaSerializer
    {
        /// <summary>
        /// Byte size of one inserted name token: a type byte, a word name index and a zero word,
        /// the same layout the Name case in Add writes. Every offset after an insertion moves by
        /// this amount.
        /// </summary>
        private const int NameTokenSize = 5;

        /// <summary>
        /// Serializes the tokens. The returned array holds the token data followed by the extra data (arrays, memareas).
        /// </summary>
        /// <param name="Names">Names in the file, used to find the add-in functions.</param>
        /// <param name="Tokens">Parsed tokens to serialize.</param>
        /// <param name="Kind">Kind of formula. Tokens not allowed in this kind are written as #N/A.</param>
        /// <param name="FormulaLength">Length of the token data, without the extra data.</param>
        internal static byte[] Serialize(NamedRangeList Names, ParsedTokens Tokens, ChartKind Kind, out int FormulaLength)
        {
            // Data holds the token stream. Its length before Extra is appended becomes
            // FormulaLength.
            using (MemoryStream Data = new MemoryStream())
            {
                // Extra collects array constants and memarea lists, which go after all tokens.
                using (MemoryStream Extra = new MemoryStream())
                {
                    // Maps token index (as GetPosition reports it after MoveNext) to that token's
                    // byte offset in Data. The extra last slot holds the end offset, so a jump can
                    // target the point just past the final token.
                    int[] TokenOffsets = new int[Tokens.Count + 1];
                    // Keys are byte positions of placeholder words in Data. Values are the token
                    // indexes whose data decides what gets written there.
                    IndexMap Jumps = new IndexMap();
                    // Token indexes of add-in calls, filled by TryWriteAddInFunction and consumed
                    // by InsertAddInNames.
                    IntList AddInFunctions = new IntList();

                    Tokens.SeekBeforeStart();
                    while (!Tokens.Eof())
                    {
                        FormulaNode Token = Tokens.MoveNext();
                        // The offset has to be recorded before Add writes anything, so that it
                        // points at the token's type byte.
                        TokenOffsets[Tokens.GetPosition()] = (int)Data.Position;
                        FontIndex TokenClass = Token.GetTokenClass();
                        Add(Data, Extra, Token, TokenClass, Tokens, Jumps, Kind, AddInFunctions);
                    }
                    // End offset, taken after the last token has been written.
                    TokenOffsets[Tokens.Count] = (int)Data.Position;

                    // Must run before FixJumpOffsets. Inserting name tokens moves bytes, and the
                    // jump distances are only valid once TokenOffsets and the Jumps keys reflect
                    // those insertions. Jumps is passed by ref because it is rebuilt with shifted
                    // keys.
                    InsertAddInNames(Names, AddInFunctions, Tokens, Data, TokenOffsets, ref Jumps);
                    FixJumpOffsets(Tokens, Data, TokenOffsets, Jumps);

                    Extra.Position = 0;
                    // FixJumpOffsets leaves Position inside the data. Moving to the end makes the
                    // extra bytes append after the tokens rather than overwrite them.
                    Data.Position = Data.Length;
                    // Counts only the token bytes. The caller gets the extra data's size as the
                    // array length minus this value.
                    FormulaLength = (int)Data.Length;
                    Extra.WriteTo(Data);
                    return Data.ToArray();
                }
            }
        }

        /// <summary>
        /// Add-in functions need a name token before their arguments. We insert it here and move all offsets after it.
        /// </summary>
        private static void InsertAddInNames(NamedRangeList Names, IntList AddInFunctions, ParsedTokens Tokens, MemoryStream Data, int[] TokenOffsets, ref IndexMap Jumps)
        {
            // With no add-in calls nothing moves, and Data keeps the bytes already written.
            if (AddInFunctions.Count == 0) return;

            // Insertions are done on a byte list and written back into Data only once, at the end.
            // Each insertion sees the bytes and offsets shifted by the earlier ones.
            List<byte> Bytes = new List<byte>(Data.ToArray());
            for (int i = 0; i < AddInFunctions.Count; i++)
            {
                // AddInFunctions holds token indexes, not byte offsets, so these stay valid while
                // bytes are inserted.
                Tokens.SeekTo(AddInFunctions[i]);
                DependentFunction Func = (DependentFunction)Tokens.ItemAt(AddInFunctions[i]);
                // ExecuteLast is called once per argument. After that, GetPosition gives the token
                // index from which the backward scan for the call's first token starts.
                for (int k = 0; k < Func.ArgumentCount; k++)
                {
                    Tokens.ExecuteLast();
                }

                int FirstToken = Tokens.GetPosition();
                // Steps back over operand tokens directly before that point, stopping at index 0,
                // at a non-operand or at a constant. The name token goes before the earliest token
                // reached.
                while (FirstToken > 0)
                {
                    FormulaNode Prev = Tokens.ItemAt(FirstToken - 1);
                    if (!(Prev is OperandBase) || Prev is ConstantBase) break;
                    FirstToken--;
                }

                // TokenOffsets already includes shifts from earlier insertions, so this byte
                // position is current in Bytes.
                int InsertPos = TokenOffsets[FirstToken];
                InsertNameToken(Bytes, InsertPos, FindAddInNameIndex(Names, Func.GetLocation().GetXlfnName()));
                // Starts after FirstToken, so FirstToken's own offset now points at the inserted
                // name token. A jump aimed at that token lands on the name token. Example:
                // FirstToken 3 at byte 12 keeps 12, and token 4 moves from 15 to 20.
                for (int k = FirstToken + 1; k < TokenOffsets.Length; k++)
                {
                    TokenOffsets[k] += NameTokenSize;
                }

                IndexMap NewJumps = new IndexMap();
                // Placeholders at or after the insertion point move by 5 bytes, and their token
                // indexes stay the same. Example: a key of 20 with InsertPos 12 becomes 25, while
                // a key of 8 is unchanged.
                foreach (int Pos in Jumps.GetKeys())
                {
                    int NewPos = Pos;
                    if (NewPos >= InsertPos) NewPos += NameTokenSize;
                    NewJumps.Add(NewPos, Jumps[Pos]);
                }
                Jumps = NewJumps;
            }

            // Replaces the stream contents with the enlarged bytes. Position ends at the new
            // length.
            Data.SetLength(0);
            Data.Write(Bytes.ToArray(), 0, Bytes.Count);
        }

        /// <summary>
        /// Returns the 1-based index of the add-in name, or 0 if there are no names.
        /// </summary>
        private static int FindAddInNameIndex(NamedRangeList Names, string FunctionName)
        {
            // Without a name list the index written is 0.
            if (Names == null) return 0;

            for (int i = 0; i < Names.Count; i++)
            {
                // Matches the name case-insensitively under the current culture, and only names
                // flagged as add-in functions count. The first match wins, and its zero-based
                // position plus one is returned, so the fourth name gives 4.
                if (string.Equals(FunctionName, Names[i].get_Name(), StringComparison.CurrentCultureIgnoreCase) && Names[i].IsAddInFunction())
                {
                    return i + 1;
                }
            }

            // No matching add-in name raises ErrAddInFunctionNotFound through FlxMessages with the
            // function's name.
            FlxMessages.ThrowException(FlxErr.ErrAddInFunctionNotFound, FunctionName);
            return -1;
        }

        private static void InsertNameToken(List<byte> Bytes, int Position, int NameIndex)
        {
            // The last two bytes stay zero, matching the zero word written for Name tokens in Add.
            byte[] Token = new byte[NameTokenSize];
            Token[0] = 0x23;
            // Name index stored low byte first. Indexes above 65535 lose their upper bits.
            Token[1] = (byte)(NameIndex & 0xFF);
            Token[2] = (byte)((NameIndex >> 8) & 0xFF);
            Bytes.InsertRange(Position, Token);
        }

        /// <summary>
        /// Now that we know where every token is, write the real offsets of the jumps.
        /// </summary>
        private static void FixJumpOffsets(ParsedTokens Tokens, MemoryStream Data, int[] TokenOffsets, IndexMap Jumps)
        {
            // Each key is a placeholder position in Data. The token the key maps to decides how
            // the distance is computed.
            foreach (int Pos in Jumps.GetKeys())
            {
                FormulaNode Token = Tokens.ItemAt(Jumps[Pos]);
                Data.Position = Pos;

                SmallIntegerConstant IfJump = Token as SmallIntegerConstant;
                if (IfJump != null)
                {
                    // Distance counted from the end of the 2-byte field. Example: field at 10 and
                    // target token at 20 gives 20 - 12 = 8.
                    WriteWord(Data, TokenOffsets[IfJump.Value] - (Pos + 2));
                    continue;
                }

                IntegerArrayConstant ChooseJump = Token as IntegerArrayConstant;
                if (ChooseJump != null)
                {
                    // Writes one word per entry, in order, over the consecutive placeholders that
                    // WriteAttr reserved. Each distance is measured from the start of the table at
                    // Pos, not from the end of the field.
                    for (int i = 0; i < ChooseJump.Values.Length; i++)
                    {
                        WriteWord(Data, TokenOffsets[ChooseJump.Values[i]] - Pos);
                    }
                    continue;
                }

                IntegerConstant GotoJump = Token as IntegerConstant;
                if (GotoJump != null)
                {
                    // Same as the if case, less one more byte. Field at 10 and target at 20 gives
                    // 7.
                    WriteWord(Data, TokenOffsets[GotoJump.Value] - (Pos + 2) - 1);
                    continue;
                }

                IndexedOperand MemToken = Token as IndexedOperand;
                if (MemToken != null)
                {
                    // The memarea size field holds the distance from the end of the field to the
                    // token at MemToken.Index.
                    WriteWord(Data, TokenOffsets[MemToken.Index] - (Pos + 2));
                }
            }
        }

        /// <summary>
        /// Writes the type byte, then whatever fixed data the token class needs. Placeholders are
        /// recorded in Jumps, and out-of-line data goes to Extra.
        /// </summary>
        private static void Add(Stream Data, Stream Extra, FormulaNode Token, FontIndex TokenClass, ParsedTokens Tokens, IndexMap Jumps, ChartKind Kind, IntList AddInFunctions)
        {
            // A token the formula kind does not allow is replaced by a 2-byte substitute, and its
            // own type byte is never written. Any jump that points to it still resolves through
            // TokenOffsets.
            if (IsUnsupported(TokenClass, Kind))
            {
                //Write an error token with #N/A.
                Data.WriteByte(0x1C);
                Data.WriteByte(0x2A);
                return;
            }

            // Every supported token starts with its type byte. The cases below add only the bytes
            // after it.
            Data.WriteByte((byte)Token.GetTokenType());
            switch (TokenClass)
            {
                case FontIndex.Exp:
                    WriteExp(Data, Token);
                    return;

                case FontIndex.Tbl:
                    WriteTable(Data, Token);
                    return;

                case FontIndex.Str:
                    WriteString(Data, Token);
                    return;

                case FontIndex.Attr:
                    // The token index, not the byte position, is passed so that FixJumpOffsets can
                    // look the token up again.
                    WriteAttr(Data, Token, Jumps, Tokens.GetPosition());
                    return;

                case FontIndex.Err:
                    Data.WriteByte((byte)((ErrorNode)Token).GetData());
                    return;

                case FontIndex.Bool:
                    Data.WriteByte(((BooleanNode)Token).GetData() ? (byte)1 : (byte)0);
                    return;

                case FontIndex.Int:
                    // Only 16 bits are written, so the value is cast to ushort first.
                    ushort IntValue = (ushort)((IntegerNode)Token).GetData();
                    WriteWord(Data, IntValue);
                    return;

                case FontIndex.Num:
                    double NumValue = ((NumberNode)Token).GetData();
                    // Eight bytes of the double in BitConverter's byte order.
                    Data.Write(BitConverter.GetBytes(NumValue), 0, 8);
                    return;

                case FontIndex.Array:
                    WriteArray(Data, Extra, Token);
                    return;

                case FontIndex.Func:
                    WriteFunc(Data, Token);
                    return;

                case FontIndex.FuncVar:
                    WriteFuncVar(Data, Token, Tokens, AddInFunctions);
                    return;

                case FontIndex.Name:
                    // Name index word followed by a zero word.
                    WriteWord(Data, ((NamedReferenceBase)Token).NameIndex);
                    WriteWord(Data, 0);
                    return;

                case FontIndex.Ref:
                case FontIndex.RefErr:
                case FontIndex.RefN:
                    WriteRef(Data, Token);
                    return;

                case FontIndex.Area:
                case FontIndex.AreaErr:
                case FontIndex.AreaN:
                    WriteArea(Data, Token);
                    return;

                case FontIndex.MemArea:
                    WriteMemArea(Data, Extra, Token, Tokens, Jumps);
                    return;

                // Two zero words, then a size placeholder that FixJumpOffsets resolves.
                case FontIndex.MemErr:
                case FontIndex.MemNoMem:
                    WriteWord(Data, 0);
                    WriteWord(Data, 0);
                    Jumps.Add((int)Data.Position, Tokens.GetPosition());
                    WriteWord(Data, 0);
                    return;

                // These forms consist of the size placeholder alone.
                case FontIndex.MemFunc:
                case FontIndex.MemAreaN:
                case FontIndex.MemNoMemN:
                    Jumps.Add((int)Data.Position, Tokens.GetPosition());
                    WriteWord(Data, 0);
                    return;

                case FontIndex.NameX:
                    WriteNameX(Data, Token);
                    return;

                case FontIndex.Ref3d:
                case FontIndex.RefErr3d:
                    WriteRef3d(Data, Token);
                    return;

                case FontIndex.Area3d:
                case FontIndex.AreaErr3d:
                    WriteArea3d(Data, Token);
                    return;

                //Operators have no data.
                case FontIndex.Add:
                case FontIndex.Sub:
                case FontIndex.Mul:
                case FontIndex.Div:
                case FontIndex.Power:
                case FontIndex.Concat:
                case FontIndex.Lt:
                case FontIndex.Le:
                case FontIndex.Eq:
                case FontIndex.Ge:
                case FontIndex.Gt:
                case FontIndex.Ne:
                case FontIndex.Isect:
                case FontIndex.Union:
                case FontIndex.Range:
                case FontIndex.Uplus:
                case FontIndex.Uminus:
                case FontIndex.Percent:
                case FontIndex.Paren:
                case FontIndex.MissArg:
                    break;

                default:
                    ErrorHandler.ThrowException(XlsErr.ErrInternal);
                    break;
            }
        }

        private static void WriteArea3d(Stream Data, FormulaNode Token)
        {
            OffsetAreaReference Area = (OffsetAreaReference)Token;
            // The 3d area starts with a word from SecondArgumentIndex, followed by the same
            // address layout used by WriteArea.
            WriteWord(Data, Area.SecondArgumentIndex);
            WriteAreaAddress(Data, Area.IsRange(), Area.firstRow, Area.firstRowRelative, Area.firstColumn, Area.firstColumnRelative,
                Area.secondRow, Area.secondRowRelative, Area.secondColumn, Area.secondColumnRelative);
        }

        private static void WriteRef3d(Stream Data, FormulaNode Token)
        {
            OffsetReference Cell = (OffsetReference)Token;
            // A word from ArgumentIndex, then the cell address.
            WriteWord(Data, Cell.ArgumentIndex);
            WriteCellAddress(Data, Cell.IsRange(), Cell.row, Cell.rowRelative, Cell.column, Cell.columnRelative);
        }

        private static void WriteNameX(Stream Data, FormulaNode Token)
        {
            SheetNamedReference Name = (SheetNamedReference)Token;
            // Sheet index word, name index word, then a zero word.
            WriteWord(Data, Name.SheetIndex);
            WriteWord(Data, Name.NameIndex);
            WriteWord(Data, 0);
        }

        private static void WriteMemArea(Stream Data, Stream Extra, FormulaNode Token, ParsedTokens Tokens, IndexMap Jumps)
        {
            // Two zero words and a size placeholder in Data. The list of rectangles goes to Extra.
            WriteWord(Data, 0);
            WriteWord(Data, 0);
            Jumps.Add((int)Data.Position, Tokens.GetPosition());
            WriteWord(Data, 0);

            CellBounds[] Items = ((ArrayOperand)Token).Items;
            // Extra gets a word count, then four words per rectangle. Each coordinate is
            // normalized, which keeps it inside the row or column limits.
            WriteWord(Extra, Items.Length);
            foreach (CellBounds Item in Items)
            {
                int FirstRow = IndexLimits.NormalizeRowIndex(Item.Left);
                int LastRow = IndexLimits.NormalizeRowIndex(Item.Right);
                int FirstCol = IndexLimits.NormalizeColIndex(Item.Top);
                int LastCol = IndexLimits.NormalizeColIndex(Item.Bottom);
                WriteWord(Extra, FirstRow);
                WriteWord(Extra, LastRow);
                WriteWord(Extra, FirstCol);
                WriteWord(Extra, LastCol);
            }
        }

        private static void WriteArea(Stream Data, FormulaNode Token)
        {
            AreaReference Area = (AreaReference)Token;
            WriteAreaAddress(Data, Area.IsRange(), Area.firstRow, Area.firstRowRelative, Area.firstColumn, Area.firstColumnRelative,
                Area.secondRow, Area.secondRowRelative, Area.secondColumn, Area.secondColumnRelative);
        }

        private static void WriteRef(Stream Data, FormulaNode Token)
        {
            CellReference Cell = (CellReference)Token;
            WriteCellAddress(Data, Cell.IsRange(), Cell.row, Cell.rowRelative, Cell.column, Cell.columnRelative);
        }

        private static void WriteFuncVar(Stream Data, FormulaNode Token, ParsedTokens Tokens, IntList AddInFunctions)
        {
            DependentFunction Func = (DependentFunction)Token;
            FunctionInfo Info = Func.GetLocation();
            // A function with an xlfn name is written as an add-in call. Any other function writes
            // its argument count byte and its index word.
            if (!TryWriteAddInFunction(Data, Tokens, AddInFunctions, Func, Info))
            {
                Data.WriteByte((byte)Func.ArgumentCount);
                WriteWord(Data, Info.Index);
            }
        }

        private static void WriteFunc(Stream Data, FormulaNode Token)
        {
            DependentFunction Func = (DependentFunction)Token;
            FunctionInfo Info = Func.GetLocation();
            // Fixed-argument functions write only the function index word, because the argument
            // count is implied.
            WriteWord(Data, Info.Index);
        }

        private static void WriteArray(Stream Data, Stream Extra, FormulaNode Token)
        {
            // Seven zero bytes reserve the token's fixed data. The actual values go to Extra.
            Data.Write(new byte[7], 0, 7);

            object[,] Values = ((ArrayNode)Token).GetArrayValues();
            int LastCol = Values.GetLength(1) - 1;
            // Columns are stored as their last index in one byte, so 1 to 256 columns are allowed.
            // A zero-column array gives -1 and throws.
            if (LastCol < 0 || LastCol > 255)
            {
                FlxMessages.ThrowException(FlxErr.ErrArrayTooManyColumns, LastCol, 256);
            }
            Extra.WriteByte((byte)LastCol);

            // Rows are stored as their last index in a word. Example: a 2x3 array writes LastCol 2
            // and LastRow 1, then six values.
            int LastRow = Values.GetLength(0) - 1;
            if (LastRow < 0 || LastRow > FlxConsts.Max_Rows)
            {
                FlxMessages.ThrowException(FlxErr.ErrArrayTooManyRows, LastRow, FlxConsts.Max_Rows + 1);
            }
            WriteWord(Extra, LastRow);

            // Values are written row by row, with the column changing fastest.
            for (int r = 0; r <= LastRow; r++)
            {
                for (int c = 0; c <= LastCol; c++)
                {
                    WriteArrayValue(Extra, Values[r, c]);
                }
            }
        }

        private static void WriteString(Stream Data, FormulaNode Token)
        {
            StringNode StrToken = Token as StringNode;
            string s = StrToken.GetData();
            // Strings longer than Max_FormulaStringConstant throw before any bytes are written, so
            // the stream is not left half-written.
            if (s.Length > FlxConsts.Max_FormulaStringConstant)
            {
                FlxMessages.ThrowException(FlxErr.ErrStringConstantInFormulaTooLong, s, string.Empty);
            }

            // Uses the ByteLength kind here, while array strings in WriteArrayValue use
            // WordLength.
            XlsString Str = new XlsString(ScopeKind.ByteLength, s, null, false);
            byte[] StrData = new byte[Str.GetByteCount()];
            Str.WriteTo(StrData, 0);
            Data.Write(StrData, 0, StrData.Length);
        }

        private static void WriteTable(Stream Data, FormulaNode Token)
        {
            // An error reference writes its stored row and column without the limit checks applied
            // below.
            ConstantErrorReference ErrRef = Token as ConstantErrorReference;
            if (ErrRef != null)
            {
                WriteWord(Data, ErrRef.RowIndex);
                WriteWord(Data, ErrRef.ColumnIndex);
                return;
            }

            WhatIfTableReference Table = (WhatIfTableReference)Token;
            // Both offsets are checked against row and column limits before being written as
            // words.
            IndexLimits.CheckRowIndex(Table.RowOffset);
            IndexLimits.CheckColIndex(Table.ColumnOffset);
            WriteWord(Data, Table.RowOffset);
            WriteWord(Data, Table.ColumnOffset);
        }

        private static void WriteExp(Stream Data, FormulaNode Token)
        {
            IntegerPairOperand Exp = (IntegerPairOperand)Token;
            // FirstIndex is checked as a row and SecondIndex as a column, and both are written in
            // that order.
            IndexLimits.CheckRowIndex(Exp.FirstIndex);
            IndexLimits.CheckColIndex(Exp.SecondIndex);
            WriteWord(Data, Exp.FirstIndex);
            WriteWord(Data, Exp.SecondIndex);
        }

        /// <summary>
        /// Add-in functions are written as a call to function 255 with one more argument (the name, inserted later).
        /// </summary>
        private static bool TryWriteAddInFunction(Stream Data, ParsedTokens Tokens, IntList AddInFunctions, DependentFunction Func, FunctionInfo Info)
        {
            string XlfnName = Info.GetXlfnName();
            // Returns false for functions without an xlfn name so that WriteFuncVar writes them
            // normally.
            if (XlfnName == null) return false;

            // The count includes the name token that InsertAddInNames adds later. Example: an
            // add-in with 2 arguments writes 3.
            Data.WriteByte((byte)(Func.ArgumentCount + 1));
            WriteWord(Data, 255);
            // GetPosition is still on this token, so InsertAddInNames can go back to it.
            AddInFunctions.Add(Tokens.GetPosition());
            return true;
        }

        /// <summary>
        /// Returns true if the token can't be used in this kind of formula.
        /// </summary>
        private static bool IsUnsupported(FontIndex TokenClass, ChartKind Kind)
        {
            // Formula allows every token. The other kinds list what they reject, except Chart,
            // which lists the few it accepts. Any other kind rejects nothing.
            switch (Kind)
            {
                case ChartKind.Formula:
                    return false;

                case ChartKind.Name:
                    // In names, the plain and relative Ref and Area forms and the table and Exp
                    // tokens are rejected. The 3d forms pass.
                    return TokenClass == FontIndex.Tbl || TokenClass == FontIndex.Exp
                        || TokenClass == FontIndex.Ref || TokenClass == FontIndex.RefN || TokenClass == FontIndex.RefErr
                        || TokenClass == FontIndex.Area || TokenClass == FontIndex.AreaN || TokenClass == FontIndex.AreaErr;

                case ChartKind.ConditionalFormat:
                    return TokenClass == FontIndex.Tbl || TokenClass == FontIndex.Exp
                        || TokenClass == FontIndex.Isect || TokenClass == FontIndex.Union || TokenClass == FontIndex.Array
                        || TokenClass == FontIndex.Ref3d || TokenClass == FontIndex.Area3d
                        || TokenClass == FontIndex.RefErr3d || TokenClass == FontIndex.AreaErr3d
                        || TokenClass == FontIndex.NameX || TokenClass == FontIndex.MemArea || TokenClass == FontIndex.MemNoMem;

                case ChartKind.DataValidation:
                    return TokenClass == FontIndex.Tbl || TokenClass == FontIndex.Exp
                        || TokenClass == FontIndex.Isect || TokenClass == FontIndex.Union || TokenClass == FontIndex.Array
                        || TokenClass == FontIndex.Ref3d || TokenClass == FontIndex.RefErr3d
                        || TokenClass == FontIndex.Area3d || TokenClass == FontIndex.AreaErr3d
                        || TokenClass == FontIndex.NameX || TokenClass == FontIndex.MemArea || TokenClass == FontIndex.MemNoMem;

                case ChartKind.Chart:
                    return TokenClass != FontIndex.Paren && TokenClass != FontIndex.Union
                        && TokenClass != FontIndex.Ref3d && TokenClass != FontIndex.RefErr3d
                        && TokenClass != FontIndex.Area3d && TokenClass != FontIndex.AreaErr3d
                        && TokenClass != FontIndex.NameX && TokenClass != FontIndex.MemFunc;

                default:
                    return false;
            }
        }

        private static void WriteWord(Stream Data, int Value)
        {
            // Little-endian, keeping only the low 16 bits. 0x1234 writes 0x34 then 0x12, and -1
            // writes 0xFF twice, so negative jump distances come out as two's complement words.
            Data.WriteByte((byte)Value);
            Data.WriteByte((byte)(Value >> 8));
        }

        private static void WriteArrayValue(Stream Data, object Value)
        {
            // Every non-string entry takes 9 bytes. Null entries are written as nine zero bytes.
            if (Value == null)
            {
                Data.Write(new byte[9], 0, 9);
                return;
            }

            if (Value is double)
            {
                Data.WriteByte(0x01);
                byte[] NumData = BitConverter.GetBytes((double)Value);
                Data.Write(NumData, 0, NumData.Length);
                return;
            }

            string s = Value as string;
            if (s != null)
            {
                // Strings are cut to 255 characters, so "a" repeated 300 times keeps its first
                // 255.
                if (s.Length > 255) s = s.Substring(0, 255);
                XlsString Str = new XlsString(ScopeKind.WordLength, s, null, false);
                Data.WriteByte(0x02);
                byte[] StrData = new byte[Str.GetByteCount()];
                Str.WriteTo(StrData, 0);
                Data.Write(StrData, 0, StrData.Length);
                return;
            }

            if (Value is bool)
            {
                Data.WriteByte(0x04);
                Data.WriteByte((bool)Value ? (byte)1 : (byte)0);
                byte[] Padding = new byte[7];
                Data.Write(Padding, 0, Padding.Length);
                return;
            }

            if (Value is TFlxFormulaErrorValue)
            {
                Data.WriteByte(0x10);
                Data.WriteByte((byte)(TFlxFormulaErrorValue)Value);
                byte[] Padding = new byte[7];
                Data.Write(Padding, 0, Padding.Length);
                return;
            }

            // Any other value type throws ErrUnexpectedType with the type's name.
            ErrorHandler.ThrowException(XlsErr.ErrUnexpectedType, Convert.ToString(Value.GetType()));
        }

        private static void WriteRow(Stream Data, bool IsRange, int Row, bool RowRelative)
        {
            // An absolute row inside a range is only range-checked to fit a word. Every other row
            // is normalized.
            if (IsRange && !RowRelative)
            {
                Row = IndexLimits.CheckWordRange(Row);
            }
            else
            {
                Row = IndexLimits.NormalizeRowIndex(Row);
            }
            WriteWord(Data, Row);
        }

        private static void WriteCol(Stream Data, bool IsRange, bool RowRelative, int Col, bool ColRelative)
        {
            // An absolute column inside a range is checked to fit a byte. Otherwise the column is
            // normalized.
            if (IsRange && !ColRelative)
            {
                Col = IndexLimits.CheckByteRange(Col);
            }
            else
            {
                Col = IndexLimits.NormalizeColIndex(Col);
            }

            // The row's relative flag is stored in the column word. An absolute row sets 0x8000
            // and an absolute column sets 0x4000, so absolute column 3 with an absolute row writes
            // 0xC003.
            if (!RowRelative) Col |= 0x8000;
            if (!ColRelative) Col |= 0x4000;
            WriteWord(Data, Col);
        }

        private static void WriteCellAddress(Stream Data, bool IsRange, int Row, bool RowRelative, int Col, bool ColRelative)
        {
            WriteRow(Data, IsRange, Row, RowRelative);
            WriteCol(Data, IsRange, RowRelative, Col, ColRelative);
        }

        private static void WriteAreaAddress(Stream Data, bool IsRange, int Row1, bool Row1Relative, int Col1, bool Col1Relative, int Row2, bool Row2Relative, int Col2, bool Col2Relative)
        {
            // Both rows are written first, then both columns, and each column word carries the
            // relative flag of its own row.
            WriteRow(Data, IsRange, Row1, Row1Relative);
            WriteRow(Data, IsRange, Row2, Row2Relative);
            WriteCol(Data, IsRange, Row1Relative, Col1, Col1Relative);
            WriteCol(Data, IsRange, Row2Relative, Col2, Col2Relative);
        }

        /// <summary>
        /// Writes the data of an attribute token. Jump offsets are written as 0 and fixed later.
        /// </summary>
        private static void WriteAttr(Stream Data, FormulaNode Token, IndexMap Jumps, int TokenPos)
        {
            // Every form writes a flag byte, then a word, a table or two bytes. Jump forms record
            // the position right after the flag byte, so FixJumpOffsets writes there.
            if (Token is NullConstant)
            {
                Data.WriteByte(0x01);
                WriteWord(Data, 0);
                return;
            }

            if (Token is WildcardOperand)
            {
                Data.WriteByte(0x10);
                WriteWord(Data, 0);
                return;
            }

            ConstantReference Space = Token as ConstantReference;
            if (Space != null)
            {
                // Flag 0x40 is used, with 0x01 added when negated. Source and Offset follow as one
                // byte each, so values above 255 keep only their low byte.
                int Flags = 0x40;
                if (Space.IsNegated) Flags |= 0x01;
                Data.WriteByte((byte)Flags);
                Data.WriteByte((byte)Space.Source);
                Data.WriteByte((byte)Space.Offset);
                return;
            }

            SmallIntegerConstant IfJump = Token as SmallIntegerConstant;
            if (IfJump != null)
            {
                Data.WriteByte(0x02);
                Jumps.Add((int)Data.Position, TokenPos);
                WriteWord(Data, 0);
                return;
            }

            IntegerArrayConstant ChooseJump = Token as IntegerArrayConstant;
            if (ChooseJump != null)
            {
                Data.WriteByte(0x04);
                // The count word holds the number of entries less one. One placeholder word per
                // entry follows, and only the start of the table is recorded.
                WriteWord(Data, ChooseJump.Values.Length - 1);
                Jumps.Add((int)Data.Position, TokenPos);
                for (int i = 0; i < ChooseJump.Values.Length; i++)
                {
                    WriteWord(Data, 0);
                }
                return;
            }

            IntegerConstant GotoJump = Token as IntegerConstant;
            if (GotoJump != null)
            {
                Data.WriteByte(0x08);
                Jumps.Add((int)Data.Position, TokenPos);
                WriteWord(Data, 0);
                return;
            }

            // Any other attribute token type raises ErrInternal.
            ErrorHandler.ThrowException(XlsErr.ErrInternal);
        }
    }
}
