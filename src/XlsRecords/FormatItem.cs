using System;

namespace XlsRecords
{
	/// <summary>
	/// An xml element FlexCel doesn't read (an extension list, say), kept as it was so it is written back.
	/// </summary>
	internal class FormatItem
	{
		internal string Data;

		internal FormatItem(string aData)
		{
			Data = aData;
		}

		public override bool Equals(object obj)
		{
			FormatItem o = obj as FormatItem;
			if (o == null) return false;
			return Data == o.Data;
		}

		public override int GetHashCode()
		{
			return Data == null ? 0 : Data.GetHashCode();
		}
	}
}
