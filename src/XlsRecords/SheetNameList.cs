/*
 * Sheet list whose visibility is stored in the low two bits of each sheet's option flags: 1 is
 * hidden, 2 is very hidden, and 0 or 3 read as visible.
 */
using FlexCel.Core;

namespace XlsRecords
{
	internal class SheetNameList: ItemList<SheetInfo>
	{
		internal string GetSheetName(int i)
		{
			return this[i].SheetName;
		}

		internal void SetSheetName(int i, string name)
		{
			this[i].SheetName = name;
		}

		internal TXlsSheetVisible GetSheetVisibility(int i)
		{
			switch(this[i].OptionFlags & 0x3)
			{
				case 1:
					return TXlsSheetVisible.Hidden;
				case 2:
					return TXlsSheetVisible.VeryHidden;
				default:
					return TXlsSheetVisible.Visible;
			}
		}

		/// <summary>
		/// Clears bits 0 and 1 and then sets 1 or 2, keeping the other bits. For example, 0x05 set
		/// to Visible becomes 0x04.
		/// </summary>
		internal void SetSheetVisibility(int i, TXlsSheetVisible visible)
		{
			byte flags = (this[i]).GetOptionByte();
			flags &= 0xFC;
			switch(visible)
			{
				case TXlsSheetVisible.Hidden:
					flags |= 0x1;
					break;
				case TXlsSheetVisible.VeryHidden:
					flags |= 0x2;
					break;
			}
			this[i].SetOptionByte(flags);
		}
	}
}
