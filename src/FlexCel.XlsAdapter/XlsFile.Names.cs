using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// The defined names that refer to a range of cells (the report reads its bands from them).
	/// </summary>
	public partial class XlsFile
	{
		/// <summary>
		/// Only names that refer to cells are counted, so these indexes differ from those of all
		/// defined names.
		/// </summary>
		public override int NamedRangeCount { get { return DefinedRanges().Count; } }

		public override TXlsNamedRange GetNamedRange(int index)
		{
			List<TXlsNamedRange> ranges = DefinedRanges();
			if (index < 1 || index > ranges.Count) return base.GetNamedRange(index);
			return ranges[index - 1];
		}

		public override int HyperLinkCount { get { return Active.HyperLinks.Count; } }

		/// <summary>The cells of the HLINK record: first and last row, then first and last column.</summary>
		public override TXlsCellRange GetHyperLinkCellRange(int index)
		{
			XlsRecords.HyperLinkReader link = Active.HyperLinks[index - 1];
			// Words are 0 based in the record; TXlsCellRange takes top, left, bottom, right.
			return new TXlsCellRange(link.GetWord(0) + 1, link.GetWord(4) + 1, link.GetWord(2) + 1, link.GetWord(6) + 1);
		}

		public override THyperLink GetHyperLink(int index)
		{
			return Active.HyperLinks[index - 1].GetHyperLink();
		}

		/// <summary>Names whose formula is a cell or a range of one sheet ("=Sheet1!$A$1:$B$2").</summary>
		private List<TXlsNamedRange> DefinedRanges()
		{
			List<TXlsNamedRange> result = new List<TXlsNamedRange>();
			foreach (Tuple<string, int, string> n in GetDefinedNames())
			{
				// Splitting at the last sheet separator lets a sheet name that holds one still
				// work, and quotes around the name are dropped. Names with no sheet, an unknown
				// sheet or more than one range separator are skipped.
				string f = n.Item3.TrimStart(TFormulaMessages.TokenChar(TFormulaToken.fmStartFormula));
				int bang = f.LastIndexOf(TFormulaMessages.TokenChar(TFormulaToken.fmExternalRef));
				if (bang < 0) continue;
				int sheet = GetSheetIndex(f.Substring(0, bang).Trim('\''), false);
				string[] cells = f.Substring(bang + 1).Split(TFormulaMessages.TokenChar(TFormulaToken.fmRangeSep));
				if (sheet < 1 || cells.Length > 2) continue;
				TCellAddress first, last;
				try
				{
					first = new TCellAddress(cells[0]);
					last = new TCellAddress(cells[cells.Length - 1]);
				}
				catch (Exception)
				{
					// Names whose parts are not cell addresses are left out.
					continue;
				}
				result.Add(new TXlsNamedRange(n.Item1, n.Item2, sheet, first.Row, first.Col, last.Row, last.Col, 0, n.Item3));
			}
			return result;
		}
	}
}
