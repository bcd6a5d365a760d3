/*
 * Named list of legend entries, with no members beyond List<LegendItem>.
 */
using System.Collections.Generic;

namespace App.Spreadsheets
{
	internal class LegendItemList : List<LegendItem>
	{
	}
}
