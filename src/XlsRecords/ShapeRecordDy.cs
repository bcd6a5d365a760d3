namespace XlsRecords
{
	/// <summary>
	/// An align rule (FAlignRule): it names no shapes.
	/// </summary>
	internal class ShapeRecordDy : ShapeRuleRecord
	{
		internal ShapeRecordDy(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
			: base(id, drawings, sheetParts, parent)
		{
		}
	}
}
