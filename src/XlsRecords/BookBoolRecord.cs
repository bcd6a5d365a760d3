/*
 * Wraps the BOOKBOOL record's option word at data offset 0 with flag getters and setters, and
 * hands itself to the workbook when the globals are applied.
 */
namespace XlsRecords
{
	/// <summary>
	/// BOOKBOOL record: workbook options, and how external links are updated.
	/// </summary>
	internal class BookBoolRecord : WordValueRecord
	{
		internal BookBoolRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal BookBoolRecord() : base(218, 0)
		{
		}

		/// <summary>True while no option is set.</summary>
		internal bool IsEmpty()
		{
			return GetWord(0) == 0;
		}

		internal void SetNoSaveSupportingData(bool value)
		{
			SetOption(OptionFlags.NoSaveSupportingData, value);
		}

		internal bool GetOption(OptionFlags flag)
		{
			return (GetWord(0) & (int)flag) != 0;
		}

		internal void SetOption(OptionFlags flag, bool value)
		{
			// Sets or clears only the bits of the given flag and keeps the others.
			SetWord(0, value ? GetWord(0) | (int)flag : GetWord(0) & ~(int)flag);
		}

		internal ValidationKind GetUpdateLinks()
		{
			// Bits 5 and 6 hold the update-links setting; a word of 0x40 gives (0x40 >> 5) & 3 =
			// 2.
			return (ValidationKind)((GetWord(0) >> 5) & 3);
		}

		internal void SetUpdateLinks(ValidationKind value)
		{
			// Clears bits 5 and 6 with mask 0x60 and writes the low two bits of the value there.
			SetWord(0, (GetWord(0) & ~0x60) | (((int)value & 3) << 5));
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.BookBool = this;
		}
	}
}
