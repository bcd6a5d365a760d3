/*
 * Records a font that applies from a given character position onward in rich text being read.
 */
using FlexCel.Core;

namespace XlsRecords
{
	class FontRun 
	{
		internal int FirstChar;
		internal TFlxFont Font;
	}
}
