/*
 * Links formula records into a doubly linked chain so that sheet-wide events reach each of them.
 * Add puts new records at the last end. First is the oldest record, and every walk starts there
 * and follows Prev toward newer ones. Recalc evaluates each formula once. When the workbook allows
 * circular references, it then repeats the formulas that had one until their values settle or the
 * iteration limit is reached.
 */
namespace XlsRecords
{
    internal class FormulaChain
	{
		private FormulaRecord first;
		private FormulaRecord last;

		internal FormulaChain()
		{
			first = null;
			last = null;
		}

		/// <summary>
		/// Next points to the older neighbour and Prev to the newer one, so the new record gets
		/// Next = the old last and Prev = null.
		/// </summary>
		public void Add(FormulaRecord aDefinedName)
		{
			aDefinedName.Next = last;
            aDefinedName.Prev = null;
			if (first == null) first = aDefinedName;
            if (last != null) last.Prev = aDefinedName;
            last = aDefinedName;
		}

		public void Remove(FormulaRecord aDefinedName)
		{
			// Unlinks by joining the two neighbours, moving first or last when the record sits at
			// an end; the removed record keeps its own links.
			if (aDefinedName.Next == null) first = aDefinedName.Prev;
            else aDefinedName.Next.Prev = aDefinedName.Prev;
            if (aDefinedName.Prev == null) last = aDefinedName.Next;
            else aDefinedName.Prev.Next = aDefinedName.Next;
		}

		public void Clear()
		{
			first = null;
			last = null;
		}

        internal void NotifyRowsInserted(FlexCel.Core.TXlsCellRange r, int lpHorzInsert, ObjectLinkInfo t)
        {
            FormulaRecord itm = first;
            while (itm != null)
            {
                // Inserted rows go in the first count argument with zero columns;
                // NotifyColumnsInserted makes the same call with the counts swapped.
                itm.OnRowsInserted(itm.Row, r, lpHorzInsert, 0, t, false);
                itm = itm.Prev;
            }
        }

		public FlexCel.Core.TCellAddress[] GetFormulaAddresses()
		{
            System.Collections.Generic.List<FlexCel.Core.TCellAddress> names = new System.Collections.Generic.List<FlexCel.Core.TCellAddress>();
            FormulaRecord itm = first;
            while (itm != null)
            {
                // Only records whose DataTable() is not null are listed, with 1-based row and
                // column.
                if (itm.DataTable() != null)
                    names.Add(new FlexCel.Core.TCellAddress(itm.Row + 1, itm.ColumnIndex + 1));
                itm = itm.Prev;
            }
            return names.ToArray();
        }

        internal void NotifyColumnsInserted(FlexCel.Core.TXlsCellRange r, int count, ObjectLinkInfo t)
        {
            FormulaRecord itm = first;
            while (itm != null)
            {
                itm.OnRowsInserted(itm.Row, r, 0, count, t, false);
                itm = itm.Prev;
            }
        }

        internal void ShiftRange(FlexCel.Core.TXlsCellRange r, int lp, int dir, ObjectLinkInfo t)
        {
            FormulaRecord itm = first;
            while (itm != null)
            {
                itm.OnRangeMoved(r, lp, dir, t);
                itm = itm.Prev;
            }
        }

        internal void RefreshNames(ObjectLinkInfo t)
        {
            FormulaRecord itm = first;
            while (itm != null)
            {
                itm.ResolveTokens(t);
                itm = itm.Prev;
            }
		}


		public void Recalc(ChartFormatting config, FlexCel.Core.ExcelFile xls, int sheet)
		{
            System.Collections.Generic.List<FormulaRecord> circularRefences = null;
			if (xls != null && xls.OptionsRecalcCircularReferences)
				circularRefences = new System.Collections.Generic.List<FormulaRecord>();

			FormulaRecord itm = first;
			while (itm != null)
			{
				if (xls != null)
				{
					// Reports the cell about to be recalculated, as a 1-based address on this
					// sheet.
					xls.SetRecalcCell(new FlexCel.Core.TCellAddress(xls.GetSheetName(sheet), itm.Row + 1, itm.ColumnIndex + 1, false, false)); 
				}

                Support.EvalOptions Circular = new Support.EvalOptions();
				// The older neighbour is saved before recalculating, so the walk finds its place
				// again from next.Prev, or from first when itm was the oldest; the following Prev
				// step then moves one record newer.
				FormulaRecord next = itm.Next;
				itm.Recalc(config, xls, sheet, Circular, new Support.CellInfo());

                if (Circular.HasCircularReference && circularRefences != null)
					circularRefences.Add(itm);
					
				if (next == null)
					itm = first;
				else
					itm = next.Prev;
				itm = itm.Prev;
			}

			if (circularRefences != null && circularRefences.Count > 0)
			{
				int max = xls.OptionsRecalcMaxIterations;
				double maxchange = xls.OptionsRecalcMaxChange;

				// The first pass already counts as one iteration, so a limit of 100 allows 99 more
				// passes; a pass ends the loop early when no double value moved by more than the
				// allowed change.
				for (int i = 0; i < max-1 ; i++)
				{
					bool finished = true;
					for (int j = 0; j < circularRefences.Count; j++)
					{
                        Support.EvalOptions Circular = new Support.EvalOptions();
						object result = circularRefences[j].Value;
						circularRefences[j].ClearDirty();
						circularRefences[j].Recalc(config, xls, sheet, Circular, new Support.CellInfo());
						// Results that are not doubles never keep the loop running.
						if (result is double)
						{
							object newresult = circularRefences[j].Value;
							if ((newresult is double) && (System.Math.Abs((double)newresult - (double)result) > maxchange))
								finished = false;
						}
					}
					if (finished) return;
				}
			}

		}

		public void ClearValues()
		{
			FormulaRecord itm = first;
			while (itm != null)
			{
				itm.ResetValue();
				itm = itm.Prev;
			}
		}

		public void ResetFormulas()
		{
			FormulaRecord itm = first;
			while (itm != null)
			{
				itm.SetAlwaysCalc();
				itm = itm.Prev;
			}
		}

		public void ResetAndRecalc()
		{
			FormulaRecord itm = first;
			while (itm != null)
			{
				itm.ClearCalcFlag();
                itm.ClearDirty();
				itm = itm.Prev;
			}
		}

        internal void NotifyFormatChange(ChangeNotice notice)
        {
            FormulaRecord itm = first;
            while (itm != null)
            {
                itm.UpdateTokenRefs(notice);
                itm = itm.Prev;
            }
        }
    }
}
