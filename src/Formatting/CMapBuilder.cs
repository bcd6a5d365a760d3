using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FlexCel.Pdf;

namespace Formatting
{
	class IntList : List<int>
	{
		internal IntList(System.Collections.Generic.ICollection<int> items) : base(items) { }
	}

	/// <summary>
	/// Maps unicode to indices in the font. uses a dictionary as all main fonts are not contiguous.
	/// It can accept values of .notdef, that is not directly mapped to a unicode, so idx 0 maps to 0 (see PDF 1.7 spec section 9-7-7)
	/// </summary>
	class CMapBuilder
	{
		private Dictionary<int, int> unicodeToIndex;

		public CMapBuilder()
		{
			unicodeToIndex = new Dictionary<int, int>();
		}

		public void Add(int unicode, int idx)
		{
			if (unicode == 0) //idx of .notdef is always 0 see PDF 1.7 ref section 9-7-7
			{
				unicodeToIndex[0] = 0;
				return;
			}
			// A repeated code keeps the index it was first added with.
			if (unicodeToIndex.ContainsKey(unicode)) return;
			
			unicodeToIndex[unicode] = idx;
        }

		private static string HexCode(int value)
		{
			return string.Format(CultureInfo.InvariantCulture, "<{0:X4}>", value);
		}

		public string GetData()
		{
			StringBuilder singleList = new StringBuilder();
			StringBuilder rangeList = new StringBuilder();

			IntList sortedKeys = new IntList(unicodeToIndex.Keys);
			sortedKeys.Sort();

			// An empty map returns an empty string, with no bfchar or bfrange section.
			if (sortedKeys.Count <= 0) return string.Empty;

			int rangeCount = 0;
			int singleCount = 0;

			int lastIndex = Convert.ToInt32(sortedKeys[0], CultureInfo.InvariantCulture);
			int firstIndex = lastIndex;
			int firstValue = unicodeToIndex[lastIndex];
			int last = lastIndex;
			bool firstIsSimple = true;
			// The extra pass with i equal to Count reuses the last code as index, so last + 1
			// never equals it and the pending run is always flushed.
			for (int i = 1; i <= sortedKeys.Count; i++)
			{
				int index = (i == sortedKeys.Count) ? last : sortedKeys[i];
				int value =  (i == sortedKeys.Count) ? 0 : unicodeToIndex[index];
				
				//can contain 1..255 references
				bool isSimple = ((value == firstValue + 1) && ((value & 0xFF) != 0) && ((index & 0xFF) != 0));

				// A run is simple while each value is one above the previous and neither low byte
				// is zero. For example, codes 0041..0043 mapping to 5, 6, 7 give
				// <0041><0043><0005>.
				if (last + 1 == index)
				{
					//A consecutive index keeps extending the current range, unless a simple range of at least 3 values would stop being simple.
					if (!firstIsSimple || ((index - firstIndex) < 3) || isSimple)
					{
						//We can keep adding to the current output range
						last = index;
						if (firstIsSimple) firstIsSimple = isSimple;
						firstValue = value;
						continue;
					}
				}

				if (firstIndex < last)
				{
					rangeList.Append(HexCode(firstIndex));
					rangeList.Append(HexCode(last));
					// Otherwise every value from firstIndex to last is listed in an array.
					if (firstIsSimple) 
						rangeList.Append(HexCode(unicodeToIndex[firstIndex]));
					else
					{
						rangeList.Append(PdfNames.GetString(TPdfToken.OpenArray));
						for (int j = firstIndex; j <= last; j++)
						{
							rangeList.Append(HexCode(unicodeToIndex[j]));
						}

                        rangeList.Append(PdfNames.GetString(TPdfToken.CloseArray));
					}
					rangeList.Append("\n");
					rangeCount++;
				}
				else
				{
					singleList.Append(HexCode(firstIndex));
					singleList.Append(HexCode(unicodeToIndex[firstIndex]));
					singleList.Append("\n");
					singleCount++;
				}

				last = index;
				firstIndex = index;
				firstIsSimple = true;
				firstValue = value;
			}

			string result = string.Empty;

			if (singleCount > 0)
				result += singleCount.ToString(CultureInfo.InvariantCulture) + " " + PdfNames.GetString(TPdfToken.beginbfchar) + "\n" + singleList.ToString() + PdfNames.GetString(TPdfToken.endbfchar) + "\n";
			
            if (rangeCount > 0)
                result += rangeCount.ToString(CultureInfo.InvariantCulture) + " " + PdfNames.GetString(TPdfToken.beginbfrange) + "\n" + rangeList.ToString() + PdfNames.GetString(TPdfToken.endbfrange) + "\n";

			return result;
		}
	}
}
