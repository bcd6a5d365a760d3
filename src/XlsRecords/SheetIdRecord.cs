using System;

namespace XlsRecords
{
	/// <summary>
	/// USERSVIEWBEGIN record: starts the custom view of a sheet; its first 16 bytes are the id of the view.
	/// </summary>
	internal class SheetIdRecord : BiffRecord2
	{
		internal SheetIdRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal Guid GetGuid()
		{
			byte[] id = new byte[16];
			Array.Copy(Data, 0, id, 0, id.Length);
			return new Guid(id);
		}
	}
}
