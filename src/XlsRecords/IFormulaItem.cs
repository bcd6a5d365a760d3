namespace XlsRecords
{
	/// <summary>
	/// A rule of the solver container: it names shapes by their id.
	/// </summary>
	internal interface IFormulaItem
	{
		/// <summary>True if the rule names the shape.</summary>
		bool __nfabce3991b88aaf2af9bd089(DrawingShape shape);

		/// <summary>Finds again the shapes the rule names.</summary>
		void __n282be458bde079b4136e6d28();

		/// <summary>Points the rule at the copies of its shapes after the drawing was copied.</summary>
		void __na9e00b3b9f9aa7eec5946d2a(int row, int count, ObjectLinkInfo links);
	}
}
