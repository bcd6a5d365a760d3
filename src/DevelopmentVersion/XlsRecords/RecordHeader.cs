using FlexCel.XlsAdapter;
namespace XlsRecords
{
	internal class RecordHeader
	{
		private byte[] data;
		internal RecordHeader()
		{
			this.data = new byte[4];
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal byte[] get_Data()
		{
			return this.data;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_Id()
		{
			return (int)(this.data[0] + (this.data[1] << 8));
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_Id(int value)
		{
			ByteBufferHelper.WriteUInt16(this.data, 0, value);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal long get_Size()
		{
			int size = (int)(this.data[2] + (this.data[3] << 8));
			if (size > 8233)
			{
				ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid, new object[0]);
			}
			return (long)size;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_Size(long value)
		{
			ByteBufferHelper.WriteUInt16(this.data, 2, (int)value);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_Len()
		{
			return this.data.Length;
		}
	}
}
