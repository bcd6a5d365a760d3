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
			eoq = new byte[eoc];
		}

		internal byte[] Data { get { return eoq; } set { eoq = value; } }

		internal override void ReadRecord(ref BiffRecord2 stm, ref int filepos, bool copy, bool isFirstRecord)
		{
			if (eoc == 0) return;

			int length = stm.enl() - filepos;
			if (length <= 0) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);
			if (eoc - eod < length) length = eoc - eod;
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
			return base.GetDataSize() + eoc;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
		{
			base.WriteTo(writer, context, breaks);
			if (eoc > 0) WriteSplit(writer, context, breaks, eoq, eoc);
		}

		internal override void ShiftPosition(ref int recordPos, ref int streamPos, ref int clientRecords, ShapeContext breaks, int maxRecordSize, int maxContinueSize)
		{
			base.ShiftPosition(ref recordPos, ref streamPos, ref clientRecords, breaks, maxRecordSize, maxContinueSize);
			eoi(ref recordPos, eoc, ref streamPos, breaks, maxRecordSize, maxContinueSize);
		}
	}
}
