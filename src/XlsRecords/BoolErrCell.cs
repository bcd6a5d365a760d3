/*
 * Holds a cell whose value is either a boolean or an error code, stored as two bytes: the value
 * and a type code (0 for bool, 1 for error). It can be built from record data, from a bool, from
 * an error value or from raw bytes. WriteTo and WriteBiff append the same two bytes after the base
 * fields. GetValue and WriteXml turn the bytes back into a bool or an error value, and unknown
 * error codes become ErrNA.
 */
using System;
using FlexCel.Core;

namespace XlsRecords
{
    internal class BoolErrCell : CellRecord
    {
        internal byte BoolOrErrorCode; //value for bool or err
        internal byte ValueTypeCode; //0= bool, 1=err

        internal BoolErrCell(int id, byte[] data, SharedStringTable2 strings) : base(id, data, strings)
        {
            // The value byte comes before the type byte, the same order WriteTo writes them in.
            BoolOrErrorCode = data[6];
            ValueTypeCode = data[7];
        }

        internal BoolErrCell(int column, int xf, bool value) : base(517, column, xf)
        {
            ValueTypeCode = 0; //bool
            if (value) BoolOrErrorCode = 1;
            else BoolOrErrorCode = 0;
        }

        internal BoolErrCell(int column, int xf, TFlxFormulaErrorValue error) : base(517, column, xf)
        {
            ValueTypeCode = 1; //error
            this.BoolOrErrorCode = (byte)error;
        }

        internal BoolErrCell(int column, int xf, byte code, byte typeCode)
            : base(517, column, xf)
        {
            this.BoolOrErrorCode = code;
            this.ValueTypeCode = typeCode;
        }

        private static TFlxFormulaErrorValue ToErrorValue(int err)
        {
            // Codes outside the enum fall back to ErrNA, so callers always get a defined error
            // value.
            if (!Enum.IsDefined(typeof(TFlxFormulaErrorValue), err)) return TFlxFormulaErrorValue.ErrNA;
            return (TFlxFormulaErrorValue)err;
        }

        internal override object GetValue(ISheetAccess sheet)
        {
            if (this.ValueTypeCode == 0) //bool
            {
                // Any non-zero byte reads as true; only 0 is false.
                if (this.BoolOrErrorCode == 0) return false;
                return true;
            }

            // Every type code other than 0 is treated as an error.
            return ToErrorValue(this.BoolOrErrorCode);
        }

        protected override BiffRecord Clone(ObjectLinkInfo link)
        {
            BoolErrCell copy = (BoolErrCell)base.Clone(link);
            copy.ValueTypeCode = this.ValueTypeCode;
            copy.BoolOrErrorCode = this.BoolOrErrorCode;
            return copy;
        }

        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
        {
            base.WriteTo(writer, context, row);

            byte[] data = new byte[2];
            data[0] = BoolOrErrorCode;
            data[1] = ValueTypeCode;
            writer.Write(data, 2);
        }

        internal override void WriteBiff(BiffWriter writer, int row, WorkbookHelper workbook)
        {
            base.WriteBiff(writer, row, workbook);

            writer.WriteByteValue(0x5);
            writer.WriteUInt16((UInt16)row);
            writer.WriteByteValue((byte)this.ColumnIndex);
            writer.WriteUInt16(workbook.ClampSheetIndex(this.XfIndex));

            byte[] data = new byte[2];
            data[0] = BoolOrErrorCode;
            data[1] = ValueTypeCode;
            writer.Write(data, 0, 2);
        }

        internal override int GetDataLength()
        {
            // Adds two bytes for the value and type code that WriteTo appends.
            return base.GetDataLength() + 2;
        }

        internal override void WriteXml(ZipPackageWriter writer, int row, ChartFormatting formatting, bool extra)
        {
            if (this.ValueTypeCode == 0)//bool
            {
                writer.WriteAttr("t", "b");
                // Writes true only when the stored byte is exactly 1.
                writer.WriteElement("v", this.BoolOrErrorCode == 1);
            }
            else
            {
                writer.WriteAttr("t", "e");
                writer.WriteElement("v", TFormulaMessages.ErrString(ToErrorValue(this.BoolOrErrorCode)));
            }
        }
    }
}
