namespace XlsRecords
{
	/// <summary>
	/// An arc rule (FArcRule): it names the arc.
	/// </summary>
	internal class ShapeRecordDz : ShapeRuleRecord
	{
		internal ShapeRecordDz(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
			: base(id, drawings, sheetParts, parent, 4)
		{
		}
	}
}
