namespace XlsRecords
{
	/// <summary>
	/// The paper size a sheet view prints on.
	/// </summary>
	internal enum ShapeType
	{
		/// <summary>No paper size saved.</summary>
		NotSet = -1,
		/// <summary>The printer's own paper size.</summary>
		Default = 0
	}
}
