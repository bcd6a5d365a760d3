/*
 * Wraps a 4-byte record header: a little-endian id in bytes 0-1 and the data size in bytes 2-3.
 * Reading a size above 8233 throws ErrExcelInvalid.
 */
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
		internal byte[] Data
		{
			get { return this.data; }
		}
		internal int Id
		{
			get { return this.data[0] + (this.data[1] << 8); }
			set { ByteBufferHelper.WriteUInt16(this.data, 0, value); }
		}
		internal long Size
		{
			get
			{
				int size = this.data[2] + (this.data[3] << 8);
				if (size > 8233)
				{
					ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid, new object[0]);
				}
				return size;
			}
			set { ByteBufferHelper.WriteUInt16(this.data, 2, (int)value); }
		}
		internal int Len
		{
			get { return this.data.Length; }
		}
	}
}
