/*
 * Keeps the body of an Escher record as a raw array of fDataSize bytes. One or more ReadRecord
 * calls fill the array, and it is written back unchanged. GetDataSize, the split in ShiftPosition
 * and the bytes written in WriteTo all use fDataSize, so they agree.
 */
using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	/// <summary>
	/// An Escher record that keeps its data after the header as it is.
	/// </summary>
	internal class GenericShapeRecord : EscherRecord
	{
		internal byte[] data;

		internal GenericShapeRecord(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
			: base(id, drawings, sheetParts, parent)
		{
			data = new byte[fDataSize];
		}

		internal byte[] Data { get { return data; } set { data = value; } }

		internal override void ReadRecord(ref BiffRecord2 stm, ref int filepos, bool copy, bool isFirstRecord)
		{
			// Each call copies the smaller of what stm still holds from filepos and what the body
			// still lacks, advancing fDataPosition toward fDataSize. Example: fDataSize 100,
			// fDataPosition 60 and 70 bytes left in stm copy 40. If no bytes are left in stm,
			// ErrLoadingEscher is raised.
			if (fDataSize == 0) return;

			int length = stm.DataLength() - filepos;
			if (length <= 0) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);
			if (fDataSize - fDataPosition < length) length = fDataSize - fDataPosition;
			ByteBufferHelper.CopyRecordChain(ref stm, ref filepos, data, fDataPosition, length);
			fDataPosition += length;
		}

		protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
		{
			GenericShapeRecord Result = (GenericShapeRecord)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
			// The byte array is cloned, so changes to the copy's data do not alter this record.
			if (data != null) Result.data = (byte[])data.Clone();
			return Result;
		}

		internal override long GetDataSize()
		{
			return base.GetDataSize() + fDataSize;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
		{
			base.WriteTo(writer, context, breaks);
			if (fDataSize > 0) WriteSplit(writer, context, breaks, data, fDataSize);
		}

		internal override void ShiftPosition(ref int recordPos, ref int streamPos, ref int clientRecords, ShapeContext breaks, int maxRecordSize, int maxContinueSize)
		{
			base.ShiftPosition(ref recordPos, ref streamPos, ref clientRecords, breaks, maxRecordSize, maxContinueSize);
			AddSplitData(ref recordPos, fDataSize, ref streamPos, breaks, maxRecordSize, maxContinueSize);
		}
	}
}
