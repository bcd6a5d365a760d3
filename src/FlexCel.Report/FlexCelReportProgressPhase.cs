namespace FlexCel.Report
{
	/// <summary>
	/// The step FlexCelReport.Run is at.
	/// </summary>
	public enum FlexCelReportProgressPhase
	{
		/// <summary>The report is not running.</summary>
		NotRunning,
		/// <summary>The data tables are being read.</summary>
		FetchData,
		/// <summary>The template is being read and its tags parsed.</summary>
		ReadTemplate,
		/// <summary>The bands are being filled with the data.</summary>
		ProcessTemplate
	}
}
