/*
 * Holds four font-name strings for one font, all set together through the constructor.
 */
using System.Text;

namespace XlsRecords
{
	struct FontNameSet
	{
		public string Name;
		public string Ascii;
		public string HAnsi;
		public string Cs;
		public FontNameSet(string name, string ascii, string hAnsi, string cs)
		{
			this.Name = name;
			this.Ascii = ascii;
			this.HAnsi = hAnsi;
			this.Cs = cs;
		}
	}
}
