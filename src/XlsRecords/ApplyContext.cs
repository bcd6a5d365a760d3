namespace XlsRecords
{
	/// <summary>
	/// What the global records of a workbook hand on to each other while they are added to the workbook.
	/// </summary>
	internal class ApplyContext
	{
		/// <summary>The reader the records come from.</summary>
		internal XlsWriterBase Globals;
		/// <summary>The extended cell formats, applied once all the cell formats are loaded.</summary>
		internal ExtendedFormatRecordList ExtendedFormats;
		/// <summary>Checksum of the cell formats the extended formats were written for.</summary>
		internal uint XfChecksum;
		/// <summary>Count of the cell formats the extended formats were written for.</summary>
		internal int XfChecksumCount;

		/// <summary>
		/// Another name for Globals; both read the same field.
		/// </summary>
		internal XlsWriterBase Reader
		{
			get { return Globals; }
		}

		internal ApplyContext(XlsWriterBase reader)
		{
			Globals = reader;
			// Starts empty, so records can add extended formats without checking for null.
			ExtendedFormats = new ExtendedFormatRecordList();
		}
	}
}
