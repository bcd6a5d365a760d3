using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Formatting
{
	/// <summary>
	/// Numbers the objects of a PDF file and keeps their offsets, to write the cross reference table.
	/// </summary>
	internal class PdfDrawContext
	{
		private readonly List<long> offsets = new List<long>();

		internal PdfDrawContext()
		{
			offsets.Add(0); //object 0 is the head of the free list.
		}

		internal int Count
		{
			get { return offsets.Count; }
		}

		internal int NewObjectNumber(PdfWriter2 writer)
		{
			offsets.Add(-1);
			return offsets.Count - 1;
		}

		internal int RegisterObject(PdfWriter2 writer)
		{
			int result = NewObjectNumber(writer);
			SetObjectOffset(result, writer);
			return result;
		}

		internal void SetObjectOffset(int objectNumber, PdfWriter2 writer)
		{
			offsets[objectNumber] = writer.Position;
		}

		internal void WriteXRef(PdfWriter2 writer)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("xref\n0 ").Append(offsets.Count.ToString(CultureInfo.InvariantCulture)).Append("\n");
			sb.Append("0000000000 65535 f\r\n");
			for (int i = 1; i < offsets.Count; i++)
			{
				sb.Append(offsets[i].ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n\r\n");
			}
			writer.Write(sb.ToString());
		}
	}
}
