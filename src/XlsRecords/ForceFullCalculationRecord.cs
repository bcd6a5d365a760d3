namespace XlsRecords
{
	/// <summary>
	/// FORCEFULLCALCULATION record (0x08A3): every formula is calculated on each recalculation.
	/// </summary>
	internal class ForceFullCalculationRecord : WordValueRecord
	{
		/// <summary>
		/// Builds the record from the bytes read from the file.
		/// </summary>
		internal ForceFullCalculationRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>
		/// 2211 is the 0x08A3 of the summary; the new record holds the value 0.
		/// </summary>
		internal ForceFullCalculationRecord() : base(2211, 0)
		{
		}

		internal bool GetForceFullCalculation()
		{
			return GetFlag();
		}

		internal void SetForceFullCalculation(bool value)
		{
			SetFlag(value);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			// Replaces any earlier record, so the workbook keeps only the last one.
			workbook.ForceFullCalculation = this;
		}
	}
}
