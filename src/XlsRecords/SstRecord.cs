using System;
using FlexCel.Core;

namespace XlsRecords
{
	internal class SstRecord : BiffRecord2
	{
		internal SstRecord(int id, byte[] b)
			: base(id, b)
		{
		}

		#region Properties
		/// <summary>
		/// Count of references to this Shared String table
		/// </summary>
		internal long Count
		{
			get
			{
				// Unsigned 32 bit value at offset 4. The data must hold at least 8 bytes.
				return ByteBufferHelper.ReadUInt32(Data, 4);
			}
		}
		#endregion

		#region Internal Methods
		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			// The global config loads the strings from this record.
			context.Globals.config.Load(this);
		}
		#endregion

	}
}
