namespace XlsRecords
{
	/// <summary>
	/// FNGROUPNAME, BUILTINFNGROUPCOUNT and FNGRP12 records: the function groups of the workbook.
	/// </summary>
	internal class FunctionGroupRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read; this class parses nothing.
		/// </summary>
		internal FunctionGroupRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
