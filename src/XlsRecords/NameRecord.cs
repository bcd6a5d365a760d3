/*
 * Represents a defined name: its text, formula tokens, option flags and sheet scope, plus optional
 * menu, description, help, status and comment strings. It is created by parsing record bytes, from
 * a named range of the public model, or through small factory methods. AddTo then registers it
 * with the workbook's defined-name list. The formula adjustment methods forward sheet edits to the
 * shared formula tools and wrap token errors with the name text. The single-reference getters
 * inspect the formula's last token to give the bounds of a name that points at one cell or area.
 * WriteTo emits the fixed header, the name, the formula and the optional strings, then a separate
 * comment record when a comment is present.
 */
namespace XlsRecords
{
    internal class NameRecord : XlsRecords.BiffRecord
    {
        /// <summary>
        /// Written back as is; the range-based constructor and the factories use 0x18.
        /// </summary>
        internal int RecordId;
        internal Support.ParsedTokens Formula;
        private string name;
        /// <summary>
        /// Flag word read from and written to the first two bytes; bit 8 marks a procedure, and
        /// bits 2 and 8 together mark an add-in function.
        /// </summary>
        private int optionFlags;
        internal string ShortcutKey;
        /// <summary>
        /// Zero-based sheet scope; the stored value is this plus one, so a stored 0 reads as -1.
        /// </summary>
        internal int SheetIndex;
        internal string MenuText;
        internal string Description;
        internal string HelpTopic;
        internal string StatusText;
        /// <summary>
        /// Not part of the main record; WriteTo emits it as a trailing record of its own.
        /// </summary>
        internal string Comment;
        private NameRecord(XlsRecords.NamedRangeList names, int recordId, byte[] data, Support.FormulaOptions options)
        {
            RecordId = recordId;

            // Fixed 14-byte header: flags at 0, shortcut byte at 2, name length at 3, formula
            // length at 4, sheet at 8, optional string lengths at 10 to 13; the name starts at 14.
            optionFlags = ByteBufferHelper.ReadUInt16(data,0);

            if (data[2] != 0)
            {
                // A nonzero byte becomes a one-character shortcut string; zero leaves it null.
                ShortcutKey = System.Convert.ToString((char)data[2]);
            }

            // offset counts the bytes consumed after the 14-byte header; bytesRead keeps its value
            // across reads, so a missing name adds 0.
            long bytesRead = 0L;
            int offset = 0;

            if (data[3] > 0)
                XlsRecords.XlsStringCodec.ReadXlsString(false, data,14,true,data[3],ref name, ref bytesRead);

            offset += (int) bytesRead;

            // A record that ends right after the name yields an empty token list instead of
            // reading past the end.
            if ((14 + offset) >= data.Length)
            {
                Formula = new Support.ParsedTokens(null);
            }
            else
            {
                bool firstFlag,secondFlag;
                Formula = XlsRecords.FormulaTools.TokenizeFormula(names, -1, -1, data, 14 + offset, ByteBufferHelper.ReadUInt16(data,4), true, options, out firstFlag, out secondFlag);
            }

            // The header's formula length is added even when no formula was parsed, so the
            // optional strings are looked for after that many bytes.
            offset += ByteBufferHelper.ReadUInt16(data,4);
            SheetIndex = ByteBufferHelper.ReadUInt16(data,8) - 1;

            // Each optional string is read only while bytes remain and its length byte is nonzero;
            // with a menu length of 0 the description is read right after the formula.
            if (((14 + offset) < data.Length) && (data[10] > 0))
            {
                XlsRecords.XlsStringCodec.ReadXlsString(false, data,14+offset,true,data[10],ref MenuText, ref bytesRead);
                offset += (int) bytesRead;
            }

            if (((14 + offset) < data.Length) && (data[11] > 0))
            {
                XlsRecords.XlsStringCodec.ReadXlsString(false, data,14+offset,true,data[11],ref Description, ref bytesRead);
                offset += (int) bytesRead;
            }

            if (((14 + offset) < data.Length) && (data[12] > 0))
            {
                XlsRecords.XlsStringCodec.ReadXlsString(false, data,14+offset,true,data[12],ref HelpTopic, ref bytesRead);
                offset += (int) bytesRead;
            }

            if (((14 + offset) < data.Length) && (data[13] > 0))
            {
                XlsRecords.XlsStringCodec.ReadXlsString(false, data,14+offset,true,data[13],ref StatusText, ref bytesRead);
                offset += (int) bytesRead;
            }
        }

        internal static NameRecord FromBytes(XlsRecords.NamedRangeList names, int recordId, byte[] data, Support.FormulaOptions options)
        {
            return new XlsRecords.NameRecord(names, recordId, data, options);
        }

        internal NameRecord(FlexCel.Core.TXlsNamedRange range, FlexCel.Core.ExcelFile file, XlsRecords.WorkbookModel model)
        {
            // Builds from a named range of the public model; the shortcut, menu, description, help
            // and status texts stay null.
            RecordId = 0x18;
            Formula = range.BuildFormulaTokens(file,0);
            optionFlags = range.OptionFlags;
            SheetIndex = range.NameSheetIndex;
            name = range.Name;
            Comment = range.Comment;
        }

        internal NameRecord(int recordId, Support.ParsedTokens formula, int options, string nameText, string shortcutKey, int sheetIndex, string menuText, string description, string helpTopic, string statusText, string comment)
        {
            RecordId=recordId;
            Formula=formula;
            optionFlags=options;
            name=nameText;
            ShortcutKey=shortcutKey;
            SheetIndex=sheetIndex;
            MenuText=menuText;
            Description=description;
            HelpTopic=helpTopic;
            StatusText=statusText;
            Comment = comment;
        }

        internal static XlsRecords.NameRecord CreateNamed(string nameText, int sheetIndex)
        {
            // An empty token list gives a name without a formula, so get_HasFormula reports false.
            Support.ParsedTokens tokens = new Support.ParsedTokens(null);
            return new XlsRecords.NameRecord(0x18,tokens,0,nameText,null,sheetIndex,null,null,null,null,null);
        }

        internal static XlsRecords.NameRecord CreateNamedWithError(string nameText, bool withError)
        {
            // The option values 14 and 11 are used as given; the error variant holds a single
            // #NAME? token, and both variants have scope -1.
            int options = 14;
            Support.ParsedTokens tokens;
            if (withError)
            {
                Support.FormulaNode[] nodes = new Support.FormulaNode[1];
                nodes[0] = new Support.ErrorNode(FlexCel.Core.TFlxFormulaErrorValue.ErrName);
                tokens = new Support.ParsedTokens(nodes);
                options = 11;
            }
            else
            {
                tokens = new Support.ParsedTokens(null);
            }

            return new XlsRecords.NameRecord(0x18, tokens, options, nameText, null, -1, null, null, null, null, null);
        }

        internal override int GetRecordId()
        {
            return RecordId;
        }

        internal void ShiftSheetIndex(int firstSheet, int sheetCount)
        {
            // An index of 65535 is left alone; any other index at or after firstSheet moves by
            // sheetCount, e.g. 3 with firstSheet 2 and sheetCount 4 becomes 7.
            if ((this.SheetIndex != 65535) && (this.SheetIndex >= firstSheet))
            {
                this.SheetIndex = this.SheetIndex + sheetCount;
                // A moved index past 65531 raises an error carrying the index and that limit.
                if (this.SheetIndex > 65531)
                {
                    XlsRecords.ErrorHandler.ThrowException((FlexCel.XlsAdapter.XlsErr)50, new object[] { this.SheetIndex, 65531 });
                }
            }
        }

        private void AdjustFormula(FlexCel.Core.TXlsCellRange range, int rowCount, int colCount, int rowOffset, int colOffset, XlsRecords.ObjectLinkInfo link)
        {
            try
            {
                XlsRecords.FormulaTools.AdjustRangeForInsert(this.Formula, range, -1, -1, rowCount, colCount, rowOffset, colOffset, link, true, null);
            }
            catch (FlexCel.XlsAdapter.ETokenException exception)
            {
                // Token errors are rethrown with the name text, so the message points at the
                // defined name rather than a cell.
                XlsRecords.ErrorHandler.ThrowException((FlexCel.XlsAdapter.XlsErr)9, new object[] { this.get_Name(), exception.Token });
            }
        }

        internal void ApplyFormula(FlexCel.Core.TXlsCellRange range, int rowCount, int colCount, XlsRecords.ObjectLinkInfo link)
        {
            this.AdjustFormula(range, rowCount, colCount, 0, 0, link);
        }

        internal void ApplyFormulaOffset(int rowOffset, int colOffset, XlsRecords.ObjectLinkInfo link)
        {
            // Zero counts with the placeholder range (0, 0, -1, -1) leave the two offsets as the
            // only nonzero shift.
            this.AdjustFormula(new FlexCel.Core.TXlsCellRange(0, 0, -1, -1), 0, 0, rowOffset, colOffset, link);
        }

        private void AdjustFormulaForDelete(FlexCel.Core.TXlsCellRange range, int rowCount, int colCount, XlsRecords.ObjectLinkInfo link)
        {
            try
            {
                XlsRecords.FormulaTools.AdjustRangeForDelete(this.Formula, range, -1, -1, rowCount, colCount, link, null);
            }
            catch (FlexCel.XlsAdapter.ETokenException exception)
            {
                XlsRecords.ErrorHandler.ThrowException((FlexCel.XlsAdapter.XlsErr)9, new object[] { this.get_Name(), exception.Token });
            }
        }

        internal void ApplyFormulaUnchecked(FlexCel.Core.TXlsCellRange range, int rowCount, int colCount, XlsRecords.ObjectLinkInfo link)
        {
            this.AdjustFormulaForDelete(range, rowCount, colCount, link);
        }

        internal void ApplyFormulaVisitor(XlsRecords.ChangeNotice change)
        {
            try
            {
                // Adjustment driven by a change notice, with the same error wrapping as the other
                // adjust methods.
                XlsRecords.FormulaTools.ShiftFormulaRows(this.Formula, change);
            }
            catch (FlexCel.XlsAdapter.ETokenException exception)
            {
                XlsRecords.ErrorHandler.ThrowException((FlexCel.XlsAdapter.XlsErr)9, new object[] { this.get_Name(), exception.Token });
            }
        }

        internal XlsRecords.NameRecord CopyTo(int sheetIndex, int rowOffset, int colOffset, XlsRecords.ObjectLinkInfo link)
        {
            // Clone builds a new token list, so offsetting the copy's formula leaves this record
            // unchanged.
            XlsRecords.NameRecord copy = (XlsRecords.NameRecord)XlsRecords.BiffRecord.Clone(this, link);
            copy.SheetIndex = sheetIndex;
            copy.ApplyFormulaOffset(rowOffset, colOffset, link);
            return copy;
        }

        internal override void WriteBiff(XlsRecords.BiffWriter writer, int position, XlsRecords.WorkbookHelper helper)
        {
            // After the base part, this writes an extra block when the formula, converted against
            // the workbook references, yields null. The block holds id 0x18, the low flag bit, the
            // name length, the converted size, the sheet, the name bytes and the converted
            // formula.
            base.WriteBiff(writer, position, helper);
            XlsRecords.RecordCipher encoder = new XlsRecords.RecordCipher();
            int formulaLength;
            if (encoder.ConvertToPxl(XlsRecords.FormulaSerializer.Serialize(helper.Workbook.GetDefinedNames(), this.Formula, XlsRecords.ChartKind.Stream, out formulaLength), 0, helper.Workbook.GetReferences()) == null)
            {
                byte[] nameBytes;
                writer.WriteByteValue(0x18);
                writer.WriteUInt16((ushort)(this.get_OptionFlags() & 1));
                nameBytes = new System.Text.UnicodeEncoding().GetBytes(this.get_Name());
                // UnicodeEncoding writes two bytes per character, so half the byte count is the
                // character count.
                writer.WriteByteValue((byte)(nameBytes.Length / 2));
                int size = encoder.get_Size();
                writer.WriteUInt16((ushort)size);
                // Scope is stored plus one; -1 gives 0, which is written here as 0xffff.
                ushort sheet = (ushort)(this.SheetIndex + 1);
                if (sheet == 0)
                {
                    sheet = 0xffff;
                }
                writer.WriteUInt16(sheet);
                writer.Write(nameBytes, 0, nameBytes.Length);
                byte[] encoded = new byte[size];
                encoder.CopyTo(encoded, 0);
                writer.Write(encoded, 0, size);
            }
        }

        internal string get_Name()
        {
            // A null name reads as empty, so the length and comparison code never sees null.
            if (this.name == null)
            {
                return string.Empty;
            }
            return this.name;
        }

        internal void set_Name(string value)
        {
            // A case-insensitive match keeps the current text, so renaming "Total" to "TOTAL"
            // still leaves "Total".
            if (string.Equals(this.get_Name(), value, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            this.name = value;
        }

        internal string get_Comment()
        {
            return this.Comment;
        }

        internal void set_Comment(string value)
        {
            this.Comment = value;
        }

        internal int get_NameLength()
        {
            return this.get_Name().Length;
        }

        internal int get_OptionFlags()
        {
            return this.optionFlags;
        }

        internal bool get_IsProcedure()
        {
            return ((this.get_OptionFlags() & 8) != 0);
        }

        /// <summary>
        /// Both bits must be set: flags 0x0E give true, flags 0x08 give false.
        /// </summary>
        internal bool IsAddInFunction()
        {
            return ((this.get_OptionFlags() & 0x0A) == 0x0A);
        }

        internal Support.ParsedTokens get_Formula()
        {
            return this.Formula;
        }

        internal void set_Formula(Support.ParsedTokens value)
        {
            this.Formula = value;
        }

        internal bool get_HasFormula()
        {
            return (this.Formula.Count > 0);
        }

        internal XlsRecords.NameRecord Duplicate()
        {
            // Copies every attribute except the formula, which starts empty.
            return new XlsRecords.NameRecord(this.RecordId, new Support.ParsedTokens(null), this.get_OptionFlags(), this.get_Name(), this.ShortcutKey, this.SheetIndex, this.MenuText, this.Description, this.HelpTopic, this.StatusText, this.Comment);
        }

        internal XlsRecords.NameRecord ApplyFormulaContext(XlsRecords.ObjectLinkInfo link)
        {
            try
            {
                // Adjusts every reference for the link; the scope then moves to the link's object
                // id.
                XlsRecords.FormulaTools.AdjustAllFormulasForSheet(this.Formula, link);
            }
            catch (FlexCel.XlsAdapter.ETokenException exception)
            {
                XlsRecords.ErrorHandler.ThrowException((FlexCel.XlsAdapter.XlsErr)9, new object[] { this.get_Name(), exception.Token });
            }
            this.SheetIndex = link.ObjectId;
            return this;
        }

        internal int get_SingleRowStart()
        {
            // Only a one-token formula can be a single reference; anything else gives -1.
            if (this.Formula.Count != 1)
            {
                return -1;
            }
            // Rewinding to the end and stepping back once reaches the only token.
            this.Formula.RewindToEnd();
            Support.FormulaNode token = this.Formula.MovePrevious();
            Support.OffsetAreaReference area = token as Support.OffsetAreaReference;
            // An area gives its first row and a cell its row, both resolved with base 0; an error
            // reference or any other token gives -1.
            if ((area != null) && !area.IsErrorReference())
            {
                return area.ResolveFirstRow(0);
            }

            Support.OffsetReference cell = token as Support.OffsetReference;
            if ((cell != null) && !cell.IsErrorReference())
            {
                return cell.ResolveRow(0);
            }
            return -1;
        }

        internal int get_SingleRowEnd()
        {
            if (this.Formula.Count != 1)
            {
                return -1;
            }

            this.Formula.RewindToEnd();
            var token = this.Formula.MovePrevious();
            Support.OffsetAreaReference area = token as Support.OffsetAreaReference;
            if ((area != null) && !area.IsErrorReference())
            {
                // Same checks as get_SingleRowStart, but an area gives its last row; a single cell
                // gives the same row for start and end.
                return area.ResolveSecondRow(0);
            }

            Support.OffsetReference cell = token as Support.OffsetReference;
            if ((cell != null) && !cell.IsErrorReference())
            {
                return cell.ResolveRow(0);
            }
            return -1;
        }

        internal int get_SingleColStart()
        {
            if (this.Formula.Count != 1)
            {
                return -1;
            }

            this.Formula.RewindToEnd();
            var token = this.Formula.MovePrevious();
            Support.OffsetAreaReference area = token as Support.OffsetAreaReference;
            if ((area != null) && !area.IsErrorReference())
            {
                // Column counterpart: an area gives its first column, a cell its own column.
                return area.ResolveFirstColumn(0);
            }

            Support.OffsetReference cell = token as Support.OffsetReference;
            if ((cell != null) && !cell.IsErrorReference())
            {
                return cell.ResolveColumn(0);
            }
            return -1;
        }

        internal int get_SingleColEnd()
        {
            if (this.Formula.Count != 1)
            {
                return -1;
            }

            this.Formula.RewindToEnd();
            var token = this.Formula.MovePrevious();
            Support.OffsetAreaReference area = token as Support.OffsetAreaReference;
            if ((area != null) && !area.IsErrorReference())
            {
                // An area gives its last column; a single cell gives the same column for start and
                // end.
                return area.ResolveSecondColumn(0);
            }

            Support.OffsetReference cell = token as Support.OffsetReference;
            if ((cell != null) && !cell.IsErrorReference())
            {
                return cell.ResolveColumn(0);
            }
            return -1;
        }

        internal int MapSingleRefIndex(XlsRecords.ExternSheetTable sheets)
        {
            if (this.Formula.Count != 1)
            {
                return -1;
            }

            this.Formula.RewindToEnd();
            var token = this.Formula.MovePrevious();
            Support.OffsetAreaReference area = token as Support.OffsetAreaReference;
            if ((area != null) && !area.IsErrorReference())
            {
                // The token's sheet argument is mapped through the extern sheet table; areas use
                // SecondArgumentIndex, cells use ArgumentIndex.
                return sheets.GetSingleSheetIndex(area.SecondArgumentIndex);
            }

            Support.OffsetReference cell = token as Support.OffsetReference;
            if ((cell != null) && !cell.IsErrorReference())
            {
                return sheets.GetSingleSheetIndex(cell.ArgumentIndex);
            }
            return -1;
        }

        internal bool UsesMappedRefs(XlsRecords.ExternSheetTable sheets)
        {
            return XlsRecords.FormulaTools.HasRefsToSheets(this.Formula, sheets);
        }

        internal override int GetRecordSize()
        {
            // Data plus the 4-byte header, plus the trailing comment record when a comment exists.
            return (this.GetDataSize() + 4) + this.GetCommentRecordSize();
        }

        internal override int GetDataSize()
        {
            // 14 header bytes plus the serialized formula and the five one-byte strings; null or
            // empty strings add nothing.
            int size = (((((14 + XlsRecords.FormulaTools.GetFormulaSize(this.Formula, XlsRecords.ChartKind.Stream)) + this.GetOneByteStringSize(this.name)) + this.GetOneByteStringSize(this.MenuText)) + this.GetOneByteStringSize(this.Description)) + this.GetOneByteStringSize(this.HelpTopic)) + this.GetOneByteStringSize(this.StatusText);
            return size;
        }

        private int GetCommentRecordSize()
        {
            if ((this.Comment == null) || (this.Comment.Length == 0))
            {
                return 0;
            }
            // A 4-byte record header plus the body; no comment means no record at all.
            return (4 + this.GetCommentBodySize());
        }

        private int GetCommentBodySize()
        {
            if ((this.Comment == null) || (this.Comment.Length == 0))
            {
                return 0;
            }
            // 16 fixed bytes plus the comment, cut to 255 characters, and the name, both sized as
            // strings with a two-byte length prefix.
            return ((0x10 + this.GetTwoByteStringSize(TruncateComment(this.Comment))) + this.GetTwoByteStringSize(this.name));
        }

        private static string TruncateComment(string text)
        {
            // Keeps at most the first 255 characters; shorter or null text passes through
            // unchanged.
            if ((text == null) || (text.Length <= 0xff))
            {
                return text;
            }
            return text.Substring(0, 0xff);
        }

        private int GetOneByteStringSize(string text)
        {
            if ((text == null) || (text.Length == 0))
            {
                return 0;
            }
            XlsString value = new XlsString(ScopeKind.OneByte, text, null, false);
            // The byte count minus the one-byte length prefix, since the lengths are carried in
            // the header instead.
            return (value.GetByteCount() - 1);
        }

        private int GetTwoByteStringSize(string text)
        {
            if ((text == null) || (text.Length == 0))
            {
                return 0;
            }
            XlsString value = new XlsString(ScopeKind.TwoBytes, text, null, false);
            // Same as GetOneByteStringSize but removes a two-byte prefix.
            return (value.GetByteCount() - 2);
        }

        private void AddLength(ref uint lengths, string text, int shift)
        {
            if ((text != null) && (text.Length != 0))
            {
                // More than 255 characters cannot fit in a length byte, so an error is raised.
                if (text.Length > 0xff)
                {
                    FlexCel.Core.FlxMessages.ThrowException((FlexCel.Core.FlxErr)0x88, new object[] { 0xff });
                }
                // Each length occupies the byte chosen by shift: menu length 3 at shift 0 and
                // description length 5 at shift 8 give 0x0503.
                lengths += (uint)(text.Length << (shift & 0x1f));
            }
        }

        private static void WriteOneByteString(XlsRecords.IBinaryWriter writer, string text)
        {
            if ((text == null) || (text.Length == 0))
            {
                return;
            }
            XlsString value = new XlsString(ScopeKind.OneByte, text, null, false);
            // The buffer leaves out the length prefix, which the header already carries.
            byte[] buffer = new byte[value.GetByteCount() - 1];
            value.WriteTo(buffer, 0, false);
            writer.Write(buffer, buffer.Length);
        }

        internal override void WriteTo(XlsRecords.IBinaryWriter writer, XlsRecords.RecordWriteContext context, int position)
        {
            writer.WriteKeyedPair((ushort)this.RecordId, (ushort)this.GetDataSize());
            writer.WriteUInt16((ushort)this.optionFlags);

            // The name length is written into a single byte, so names longer than 255 characters
            // are rejected.
            if (this.get_NameLength() > 255)
            {
                FlexCel.Core.FlxMessages.ThrowException((FlexCel.Core.FlxErr)0x88, new object[] { 0xff });
            }
            byte shortcut = 0;

            // Only a single ASCII letter becomes a shortcut byte; anything else writes 0.
            if ((this.ShortcutKey != null) && (this.ShortcutKey.Length == 1))
            {
                char ch;
                ch = this.ShortcutKey[0];
                if (((ch >= 'A') && (ch <= 'Z')) || ((ch >= 'a') && (ch <= 'z')))
                {
                    shortcut = (byte)ch;
                }
            }

            // Shortcut in the low byte and name length in the high byte: 'K' with a 5-character
            // name gives 75 + (5 << 8) = 1355.
            writer.WriteUInt16((ushort)(shortcut + (((ushort)this.get_NameLength()) << 8)));
            int formulaLength;
            // Serialized before the header is finished because the header needs the formula
            // length.
            byte[] formulaBytes = XlsRecords.FormulaSerializer.Serialize(context.fWorkbook.GetDefinedNames(), this.Formula, XlsRecords.ChartKind.Stream, out formulaLength);
            
            writer.WriteUInt16((ushort) formulaLength);
            writer.WriteUInt16(0);
            // Scope is stored plus one, so global scope -1 writes 0.
            writer.WriteUInt16((ushort)(this.SheetIndex+1));
            
            // Packs the four optional string lengths into one 32-bit word, one byte each, matching
            // the order of the body.
            uint lengths = 0;
            this.AddLength(ref lengths, MenuText, 0);
            this.AddLength(ref lengths, Description, 8);
            this.AddLength(ref lengths, HelpTopic, 0x10);
            this.AddLength(ref lengths, StatusText, 0x18);

            writer.WriteUInt32(lengths);

            // Body order must match the header: name, formula, then menu, description, help and
            // status.
            XlsRecords.NameRecord.WriteOneByteString(writer, this.get_Name());
            writer.Write(formulaBytes, formulaBytes.Length);
            XlsRecords.NameRecord.WriteOneByteString(writer, this.MenuText);
            XlsRecords.NameRecord.WriteOneByteString(writer, this.Description);
            XlsRecords.NameRecord.WriteOneByteString(writer, this.HelpTopic);
            XlsRecords.NameRecord.WriteOneByteString(writer, this.StatusText);
            if ((this.Comment != null) && (this.Comment.Length > 0))
            {
                // The comment travels in its own record with id 0x894. The body repeats that id,
                // then ten zero bytes, packed name and comment lengths, and the two strings.
                writer.WriteKeyedPair(0x894, (ushort)this.GetCommentBodySize());
                writer.WriteUInt16(0x894);
                writer.Write(new byte[10], 10);

                lengths = 0;
                this.AddLength(ref lengths, this.name, 0);
                this.AddLength(ref lengths, this.Comment, 0x10);

                writer.WriteUInt32(lengths);

                XlsRecords.NameRecord.WriteOneByteString(writer, this.get_Name());
                XlsRecords.NameRecord.WriteOneByteString(writer, this.Comment);
            }
        }

        protected override XlsRecords.BiffRecord Clone(XlsRecords.ObjectLinkInfo link)
        {
            // Builds a new record with a cloned token list, so formula edits on the copy stay
            // independent of this record.
            return new XlsRecords.NameRecord(this.RecordId, this.Formula.Clone(), this.get_OptionFlags(), this.get_Name(), this.ShortcutKey, this.SheetIndex, this.MenuText, this.Description, this.HelpTopic, this.StatusText, this.Comment);
        }

        internal override void AddTo(XlsRecords.WorkbookModel model, XlsRecords.ApplyContext context)
        {
            model.GetDefinedNames().Add(this);
        }
    }

}
