namespace XlsRecords
{
	/// <summary>
	/// A rule of the solver container: it names shapes by their id.
	/// </summary>
	internal interface IFormulaItem
	{
		/// <summary>True if the rule names the shape.</summary>
		bool NamesShape(DrawingShape shape);

		/// <summary>Finds again the shapes the rule names.</summary>
		void FindShapes();

		/// <summary>Points the rule at the copies of its shapes after the drawing was copied.</summary>
		void PointAtCopiedShapes(int row, int count, ObjectLinkInfo links);
	}
}
