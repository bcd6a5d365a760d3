/*
 * Represents a cell that points at an entry of the shared string table instead of holding its own
 * text. Each cell holds one reference to its SharedString: Attach, SetText and SetRichText take it
 * through AddRef or GetOrAdd, replacing an entry releases the old one, Clone adds a reference for
 * the copy, and Release gives it back. The table's reference counts therefore follow the live
 * cells. Binary output stores the entry's Index, and XML output writes the same Index.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;
using System;

namespace XlsRecords
{
    internal class SharedStringCell : CellRecord
    {
        private SharedString sharedString;
        private SharedStringTable table;
        private IFlexCelFontList fontList;

        internal override object GetValue(ISheetAccess sheet)
        {
            // Rich text is returned only when the entry has at least one run; otherwise the plain
            // string is returned.
            if (sharedString != null && sharedString.RichTextRuns != null && sharedString.RichTextRuns.Length > 0)
            {
                return GetRichText();
            }
            return Text;
        }

        protected override BiffRecord Clone(ObjectLinkInfo links)
        {
            SharedStringCell bs = (SharedStringCell)base.Clone(links);
            bs.table = table;
            bs.fontList = fontList;
            // The clone shares the same entry, so it needs its own reference; without this AddRef,
            // releasing either cell would leave the count one too low.
            bs.sharedString = this.sharedString;
            this.sharedString.AddRef();
            return bs;
        }

        internal SharedStringCell(int id, byte[] data, SharedStringTable aTable, IFlexCelFontList aFontList, SharedStringTable2 sst)
            : base(id, data, sst)
        {
            // The 32-bit value at byte 6 is the position in the table's Strings list.
            Attach(ByteBufferHelper.ReadUInt32(data, 6), aTable, aFontList);
        }

        internal SharedStringCell(int col, int xf, long index, SharedStringTable aTable, IFlexCelFontList aFontList)
            : base(253, col, xf)
        {
            Attach(index, aTable, aFontList);
        }

        internal SharedStringCell(int col, int xf, SharedStringTable aTable, IFlexCelFontList aFontList, object value)
            : base(253, col, xf)
        {
            table = aTable;
            fontList = aFontList;
            sharedString = null;
            SetText(ValueConverter.FormatValue(value));
        }

        internal SharedStringCell(int col, int xf, SharedStringTable aTable, IFlexCelFontList aFontList, TRichString value)
            : base(253, col, xf)
        {
            table = aTable;
            fontList = aFontList;
            sharedString = null;
            SetRichText(value);
        }

        internal static SharedStringCell Create(int col, int xf, SharedStringTable aTable, IFlexCelFontList aFontList, object value)
        {
            TRichString rich = value as TRichString;
            if (rich != null && rich.RTFRunCount > 0)
            {
                return new SharedStringCell(col, xf, aTable, aFontList, rich);
            }
            // Values without runs, including rich strings with zero runs, are formatted and go
            // through the rich-text constructor, where BuildRuns yields an empty run array.
            return new SharedStringCell(col, xf, aTable, aFontList, (TRichString)ValueConverter.FormatValue(value));
        }

        internal override void Release()
        {
            sharedString.Release();
            base.Release();
        }

        private void Attach(long index, SharedStringTable aTable, IFlexCelFontList aFontList)
        {
            // A null table or font list, or an index past the loaded strings, is reported as an
            // invalid file.
            if (aTable == null || aFontList == null || index >= aTable.Strings.Count)
            {
                ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
            }
            table = aTable;
            sharedString = table.Strings[(int)index];
            sharedString.AddRef();
            fontList = aFontList;
        }

        private uint SstIndex
        {
            get
            {
                return sharedString.Index;
            }
        }

        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
        {
            base.WriteTo(writer, context, row);
            writer.WriteUInt32(sharedString.Index);
        }

        internal override int GetDataLength()
        {
            return base.GetDataLength() + 4;
        }

        internal string Text
        {
            get
            {
                return sharedString.Text;
            }
        }

        internal void SetText(string value)
        {
            // The new entry is taken before the old one is released. When the text is unchanged,
            // GetOrAdd raises the count of the same entry before Release lowers it, so the entry
            // never drops to zero.
            SharedString old = sharedString;
            sharedString = table.GetOrAdd(value, null);
            if (old != null)
            {
                old.Release();
            }
        }

        internal TRTFRun[] BuildRuns(TRichString value)
        {
            if (value == null || value.RTFRunCount == 0)
            {
                return new TRTFRun[0];
            }
            TRTFRun[] runs = new TRTFRun[value.RTFRunCount];
            for (int i = 0; i < value.RTFRunCount; i++)
            {
                runs[i].FirstChar = value.RTFRun(i).FirstChar;
                // Each font is registered again in this cell's font list, so the stored indices
                // refer to fontList and not to the fonts of the source string.
                runs[i].FontIndex = fontList.AddFont(value.GetFont(value.RTFRun(i).FontIndex));
            }
            return runs;
        }

        internal TRichString GetRichText()
        {
            return new TRichString(sharedString.Text, sharedString.RichTextRuns, fontList);
        }

        internal void SetRichText(TRichString value)
        {
            SharedString old = sharedString;
            sharedString = table.GetOrAdd(value.Value, BuildRuns(value));
            if (old != null)
            {
                old.Release();
            }
        }

        internal static void WriteLabelRecord(BiffWriter writer, int row, int col, int xf, string text, WorkbookHelper helper)
        {
            // The record has a leading byte 4, a 16-bit row, a one-byte column, a 16-bit format
            // index from the helper, and then the text. The column is cut to a byte and the text
            // to 255 characters, so a 300-character string loses its last 45.
            writer.WriteByteValue(4);
            writer.WriteUInt16((ushort)row);
            writer.WriteByteValue((byte)col);
            writer.WriteUInt16(helper.ClampSheetIndex(xf));
            if (text == null)
            {
                text = string.Empty;
            }
            if (text.Length > 255)
            {
                text = text.Substring(0, 255);
            }
            writer.WriteUnicodeString(text);
        }

        internal override void WriteBiff(BiffWriter writer, int row, WorkbookHelper helper)
        {
            base.WriteFormats(writer, row, helper);
            // Formats are written even when CanWrite then skips the cell itself.
            if (!CanWrite(row))
            {
                return;
            }
            WriteLabelRecord(writer, row, Col, XF, Text, helper);
        }

        internal override void WriteXml(ZipPackageWriter writer, int row, ChartFormatting formatting, bool isSparse)
        {
            // The cell refers to its entry by its current Index, the same value WriteTo stores, so
            // indices must already be assigned, as the table's PrepareForWrite does.
            writer.WriteAttributeString("t", "s");
            writer.WriteElementString("v", SstIndex);
        }
    }

}
