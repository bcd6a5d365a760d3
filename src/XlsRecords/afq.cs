namespace XlsRecords
{
	/// <summary>
	/// FNGROUPNAME, BUILTINFNGROUPCOUNT and FNGRP12 records: the function groups of the workbook.
	/// </summary>
	internal class afq : BiffRecord2
	{
		internal afq(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
