using System.Collections.Generic;

namespace XlsRecords
{
	/// <summary>
	/// The STYLE records of the workbook: the name of each cell style and the style format it uses.
	/// </summary>
	internal class StyleNameList : ItemList<BiffRecord2>
	{
		private const int BuiltInFlag = 0x8000;

		private static string GetName(BiffRecord2 style)
		{
			// With bit 15 set, the style is built in and is named by its id (byte 2) and level
			// (byte 3). Otherwise a string follows the first word.
			if ((style.GetWord(0) & BuiltInFlag) != 0) return BuiltInStyleNames.GetName(style.Data[2], style.Data[3]);
			BiffRecord2 rec = style;
			int pos = 2;
			return new XlsString(ScopeKind.String16Bit, ref rec, ref pos).Text;
		}

		private int IndexOf(string name)
		{
			for (int i = 0; i < Count; i++)
			{
				// Names compare ignoring case, and the first match wins.
				if (string.Equals(GetName(this[i]), name, System.StringComparison.OrdinalIgnoreCase)) return i;
			}
			return -1;
		}

		/// <summary>The style format the style uses, or -1 when there is no style with that name.</summary>
		internal int GetStyle(string name)
		{
			int i = IndexOf(name);
			if (i < 0) return -1;
			// The low 12 bits of the first word are the style format. The high bits hold the
			// built-in flag.
			return this[i].GetWord(0) & 0xFFF;
		}

		internal bool HasStyle(string name)
		{
			return IndexOf(name) >= 0;
		}

		/// <summary>The name of the style that uses a style format, or null.</summary>
		internal string GetStyleName(int xf)
		{
			for (int i = 0; i < Count; i++)
			{
				if ((this[i].GetWord(0) & 0xFFF) == xf) return GetName(this[i]);
			}
			return null;
		}

		internal void SetStyle(string name, int xf)
		{
			int i = IndexOf(name);
			if (i >= 0)
			{
				// Keep the high bits, including the built-in flag, and replace only the format.
				this[i].SetWord(0, (this[i].GetWord(0) & ~0xFFF) | (xf & 0xFFF));
				return;
			}
			// Built-in names are tried first, so a known name is written as a built-in style. Ids
			// go up until GetName returns null.
			for (byte id = 0; BuiltInStyleNames.GetName(id, 0) != null; id++)
			{
				for (int level = 0; level < 7; level++)
				{
					if (!string.Equals(BuiltInStyleNames.GetName(id, level), name, System.StringComparison.OrdinalIgnoreCase)) continue;
					// Byte 1 holds format bits 8-11 plus 0x80, the built-in flag. For example, xf
					// 0x123 gives 0x23, 0x81. Only ids 1 and 2 keep a level; the others write
					// 0xFF.
					Add(new BiffRecord2(659, new byte[] { (byte)xf, (byte)(((xf >> 8) & 0xF) | 0x80), id, (byte)(id == 1 || id == 2 ? level : 0xFF) }));
					return;
				}
			}
			XlsString text = new XlsString(ScopeKind.String16Bit, name, null, false);
			byte[] data = new byte[2 + text.GetByteCount()];
			ByteBufferHelper.WriteUInt16(data, 0, (ushort)(xf & 0xFFF));
			text.WriteTo(data, 2);
			Add(new BiffRecord2(659, data));
		}

		/// <summary>Drops the STYLE records whose name stands again later in the list: the last one is the style.</summary>
		internal void RemoveDuplicates()
		{
			HashSet<string> seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
			// Walk from the end so that the last record with each name is the one kept. A null
			// name counts as empty.
			for (int i = Count - 1; i >= 0; i--)
			{
				if (!seen.Add(GetName(this[i]) ?? string.Empty)) RemoveAt(i);
			}
		}
	}
}
