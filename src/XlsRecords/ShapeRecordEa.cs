namespace XlsRecords
{
	/// <summary>
	/// A callout rule (FCalloutRule): it names the callout.
	/// </summary>
	internal class ShapeRecordEa : ShapeRuleRecord
	{
		internal ShapeRecordEa(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
			: base(id, drawings, sheetParts, parent, 4)
		{
		}
	}
}
