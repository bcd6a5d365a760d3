namespace XlsRecords
{
	/// <summary>
	/// What the last Escher record read stands in (a comment's shape sets Wrapped).
	/// </summary>
	internal enum WrapKind
	{
		Wrapped = 1
	}
}
