using FlexCel.Core;
using FlexCel.XlsAdapter;
namespace XlsRecords
{
	internal class StringRecord : BiffRecord2
	{
		internal StringRecord(int recordId, byte[] data) : base(recordId, data)
		{
		}
		internal StringRecord(string text) : base(519, null)
		{
			XlsString xlsString = new XlsString(ScopeKind.TwoByte, text, null, false);
			this.Data = new byte[xlsString.GetByteCount()];
			xlsString.WriteTo(this.Data, 0, true);
		}
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
		}
		protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
		{
			return null;
		}
		internal override int GetRecordSize()
		{
			return 0;
		}
		internal override int GetDataSize()
		{
			return 0;
		}
		internal string GetText()
		{
			BiffRecord2 record = this;
			int position = 0;
			XlsString xlsString = new XlsString(ScopeKind.TwoByte, ref record, ref position);
			return xlsString.Text;
		}
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			if (entry.Layout == null)
			{
				ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid, new object[0]);
			}
			entry.Layout.SetStringValue(this);
		}
	}
}
