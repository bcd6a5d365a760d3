namespace XlsRecords
{
	/// <summary>
	/// A connector rule (FConnectorRule): it names the shapes at both ends and the connector.
	/// </summary>
	internal class ShapeRecordDx : ShapeRuleRecord
	{
		internal ShapeRecordDx(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
			: base(id, drawings, sheetParts, parent, 4, 8, 12)
		{
		}
	}
}
