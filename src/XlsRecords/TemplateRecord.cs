namespace XlsRecords
{
	/// <summary>
	/// TEMPLATE record: the workbook is a template (xlt). It has no data.
	/// </summary>
	internal class TemplateRecord : BiffRecord2
	{
		internal TemplateRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static long GetSize(bool isTemplate)
		{
			// A template writes a 4 byte header with no data. A workbook that is not a template
			// writes nothing.
			return isTemplate ? 4 : 0;
		}

		internal static void Write(IBinaryWriter writer)
		{
			writer.WriteKeyedPair(96, 0);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.set_IsXltTemplate(true);
		}
	}
}
