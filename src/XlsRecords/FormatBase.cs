using System;

namespace XlsRecords
{
	/// <summary>
	/// An Escher client data record (of a shape or of its text box): the record itself is empty, the data is the
	/// BIFF record that follows it in the file (OBJ or TXO), kept here once read.
	/// </summary>
	internal abstract class FormatBase : GenericShapeRecord
	{
		internal ShapeProperties comment;

		internal FormatBase(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
			: base(id, drawings, sheetParts, parent)
		{
		}

		/// <summary>True while the record that holds the client data has not been read; says which record it is.</summary>
		internal override bool TryReadNext(ref WrapKind clientType)
		{
			clientType = default(WrapKind);
			return comment == null;
		}

		internal override void ApplyProperties(ShapeProperties clientData, bool copied)
		{
			comment = clientData;
		}

		/// <summary>The OBJ or TXO record follows the client data in a record of its own.</summary>
		internal override void ShiftPosition(ref int recordPos, ref int streamPos, ref int clientRecords, ShapeContext breaks, int maxRecordSize, int maxContinueSize)
		{
			base.ShiftPosition(ref recordPos, ref streamPos, ref clientRecords, breaks, maxRecordSize, maxContinueSize);
			breaks.Add(recordPos, false);
			recordPos = 0;
			clientRecords++;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
		{
			base.WriteTo(writer, context, breaks);
			BiffRecord record = comment as BiffRecord;
			if (record != null) record.WriteTo(writer, context, 0);
		}

		protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
		{
			FormatBase Result = (FormatBase)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
			BiffRecord record = comment as BiffRecord;
			if (record != null) Result.comment = (ShapeProperties)BiffRecord.Clone(record, links);
			return Result;
		}
	}
}
