using System.Drawing;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// PALETTE record: the 56 colors of the workbook, as a count and R, G, B, 0 for each color.
	/// </summary>
	internal class PaletteRecord : BiffRecord2
	{
		/// <summary>The palette Excel uses when the file has none.</summary>
		internal static readonly PaletteRecord Standard = CreateStandard();

		internal PaletteRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.Palette = this;
		}

		internal static PaletteRecord CreateStandard()
		{
			int[] colors = TExcelColor.DefaultPalette;
			// For n colors: a 2-byte count, then 4 bytes each, so 56 colors take 226 bytes.
			byte[] data = new byte[2 + colors.Length * 4];
			data[0] = (byte)colors.Length;
			for (int i = 0; i < colors.Length; i++)
			{
				// Each entry is R, G, B taken from 0xRRGGBB; 0x102030 gives 0x10, 0x20, 0x30, 0.
				data[2 + i * 4] = (byte)(colors[i] >> 16);
				data[3 + i * 4] = (byte)(colors[i] >> 8);
				data[4 + i * 4] = (byte)colors[i];
			}
			return new PaletteRecord(0x92, data);
		}

		/// <summary>The color as stored: R + G * 256 + B * 65536.</summary>
		internal long GetColor(int index)
		{
			// The mask drops the fourth byte, which SetColor always writes as 0.
			return GetCardinal(2 + index * 4) & 0xFFFFFF;
		}

		internal Color GetSystemColor(int index)
		{
			int pos = 2 + index * 4;
			// No alpha is stored, so colors always come back opaque.
			return Color.FromArgb(0xFF, fData[pos], fData[pos + 1], fData[pos + 2]);
		}

		internal TLabColor GetLabColor(int index)
		{
			return TLabColor.FromColor(GetSystemColor(index));
		}

		internal void SetColor(int index, Color value)
		{
			int pos = 2 + index * 4;
			fData[pos] = value.R;
			fData[pos + 1] = value.G;
			fData[pos + 2] = value.B;
			fData[pos + 3] = 0;
		}

		/// <summary>True if one of the colors is value (alpha left aside).</summary>
		internal bool ContainsColor(Color value)
		{
			int count = GetWord(0);
			for (int i = 0; i < count; i++)
			{
				Color c = GetSystemColor(i);
				if (c.R == value.R && c.G == value.G && c.B == value.B) return true;
			}
			return false;
		}
	}
}
