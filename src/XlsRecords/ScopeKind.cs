namespace XlsRecords
{
	/// <summary>
	/// Size in bytes of the length field in front of an XLUnicodeString (its value is the byte count).
	/// </summary>
	internal enum ScopeKind
	{
		UnicodeNoCch = 2,
		String8Bit = 1,
		OneByte = 1,
		ByteLength = 1,
		ShortString = 1,
		ShortLength = 1,
		String16Bit = 2,
		TwoByte = 2,
		TwoBytes = 2,
		WordLength = 2,
		Is16Bits = 2
	}
}
