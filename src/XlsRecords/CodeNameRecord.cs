/*
 * Holds the workbook's code name as a string with a 16-bit length, built from a name with record
 * id 442 or read from a file. get_SheetName reads it back from offset 0, and AddTo places the
 * record on the workbook.
 */
namespace XlsRecords
{
	/// <summary>
	/// CODENAME record: the name the VBA code knows the workbook by.
	/// </summary>
	internal class CodeNameRecord : BiffRecord2
	{
		internal CodeNameRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal CodeNameRecord(string name) : base(442, ToData(name))
		{
		}

		private static byte[] ToData(string name)
		{
			XlsString text = new XlsString(ScopeKind.String16Bit, name, null, false);
			// The buffer is sized to exactly the string's byte count, so the record holds nothing
			// else.
			byte[] data = new byte[text.GetByteCount()];
			text.WriteTo(data, 0);
			return data;
		}

		internal string get_SheetName()
		{
			BiffRecord2 rec = this;
			int pos = 0;
			return new XlsString(ScopeKind.String16Bit, ref rec, ref pos).Text;
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.CodeName = this;
		}
	}
}
