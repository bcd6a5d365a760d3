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
		internal byte[] eoq;

		internal GenericShapeRecord(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
			: base(id, drawings, sheetParts, parent)
		{
			eoq = new byte[fDataSize];
		}

		internal byte[] Data { get { return eoq; } set { eoq = value; } }

		internal override void ReadRecord(ref BiffRecord2 stm, ref int filepos, bool copy, bool isFirstRecord)
		{
			if (fDataSize == 0) return;

			int length = stm.DataLength() - filepos;
			if (length <= 0) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);
			if (fDataSize - eod < length) length = fDataSize - eod;
			ByteBufferHelper.CopyRecordChain(ref stm, ref filepos, eoq, eod, length);
			eod += length;
		}

		protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
		{
			GenericShapeRecord Result = (GenericShapeRecord)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
			if (eoq != null) Result.eoq = (byte[])eoq.Clone();
			return Result;
		}

		internal override long GetDataSize()
		{
			return base.GetDataSize() + fDataSize;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
		{
			base.WriteTo(writer, context, breaks);
			if (fDataSize > 0) WriteSplit(writer, context, breaks, eoq, fDataSize);
		}

		internal override void ShiftPosition(ref int recordPos, ref int streamPos, ref int clientRecords, ShapeContext breaks, int maxRecordSize, int maxContinueSize)
		{
			base.ShiftPosition(ref recordPos, ref streamPos, ref clientRecords, breaks, maxRecordSize, maxContinueSize);
			AddSplitData(ref recordPos, fDataSize, ref streamPos, breaks, maxRecordSize, maxContinueSize);
		}
	}
}
