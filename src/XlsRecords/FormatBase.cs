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

		protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
		{
			FormatBase Result = (FormatBase)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
			BiffRecord record = comment as BiffRecord;
			if (record != null) Result.comment = (ShapeProperties)BiffRecord.Clone(record, links);
			return Result;
		}
	}
}
