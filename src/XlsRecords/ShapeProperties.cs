namespace XlsRecords
{
	/// <summary>
	/// The BIFF record a client data Escher record stands for (the OBJ of a shape).
	/// </summary>
	internal interface ShapeProperties
	{
		/// <summary>True if the shape is not saved.</summary>
		bool __n10b29f592d32eab5867f30fe();

		/// <summary>Moves the formulas of the object to the sheet it was copied to.</summary>
		void __nf796e952159d479d44839300(ObjectLinkInfo links);

		/// <summary>Updates the formulas of the object after a change in the workbook.</summary>
		void __n83a4c74fc40b2df11980046d(ChangeNotice notice);
	}
}
