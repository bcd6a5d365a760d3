namespace XlsRecords
{
	/// <summary>
	/// The BIFF record a client data Escher record stands for (the OBJ of a shape).
	/// </summary>
	internal interface ShapeProperties
	{
		/// <summary>True if the shape is not saved.</summary>
		bool IsNotSaved();

		/// <summary>Moves the formulas of the object to the sheet it was copied to.</summary>
		void MoveFormulasToCopiedSheet(ObjectLinkInfo links);

		/// <summary>Updates the formulas of the object after a change in the workbook.</summary>
		void UpdateFormulas(ChangeNotice notice);
	}
}
