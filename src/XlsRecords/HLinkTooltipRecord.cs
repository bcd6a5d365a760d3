namespace XlsRecords
{
	/// <summary>
	/// HLINKTOOLTIP record: the tooltip of the hyperlink (HLINK record) before it.
	/// </summary>
	internal class HLinkTooltipRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read; this class parses nothing.
		/// </summary>
		internal HLinkTooltipRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static BiffRecord Read(int aId, byte[] aData)
		{
			return new HLinkTooltipRecord(aId, aData);
		}
	}
}
