/*
 * Holds the ordered parts that make up one cell's output and combines their results into a single
 * value. Parts are appended with Add, and Evaluate runs each part's Calculate against one shared
 * EvaluationContext. A lone non-text result passes through with its own type; several results are
 * joined as text, becoming a rich string when any part brings font runs. Optional prefix and
 * suffix sources are looked up in format dictionaries to fill the image caption and start values.
 * The object owns its parts and sources and disposes them with itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FlexCel.Core;
using App.Reporting.Values;
using Support;

namespace FlexCel.Report
{
    /// <summary>
    /// Represents the output value for a cell.
    /// <para></para>
    /// Each cell can output many values. This would be the case when a cell contains "Name: &lt;&lt;TableOfIndividuals.Name&gt;&gt; Surname &lt;&lt;TableOfIndividuals.LastName&gt;&gt;"
    /// the output value would be composed of:
    /// - A constant value ("Name: ").
    /// - A function value ("TableOfIndividuals.Name").
    /// - A constant value (" Surname ")--- Note that white space is taken into account.
    /// - A function value ("TableOfIndividuals.LastName").
    /// </summary>
    public class TOneCellValue: IDisposable
	{
        private List<CellValueBase> values;
        /// <summary>
        /// A negative value means no font override; otherwise it is copied to the context's
        /// ImageFontIndex on each evaluation.
        /// </summary>
        internal int FontIndex;
        internal FormatDictionary PrefixFormat;
        internal FormatDictionary SuffixFormat;
        internal TOneCellValue PrefixSource;
        internal TOneCellValue SuffixSource;
        internal int SourceIndex;
        internal ExcelFile Workbook;
		internal bool IsTrimmed;
		
        internal TOneCellValue(ExcelFile workbook)
		{
            values = new List<CellValueBase>();
			Workbook = workbook;
			IsTrimmed = false;
		}

        internal void Add(CellValueBase value)
		{
			values.Add(value);
		}

        internal CellValueBase this[int index]
		{
			get
			{
				return values[index];
			}

			set
			{
				values[index] = value;
			}
		}

        internal int Count
		{
			get
			{
				return values.Count;
			}
		}
        /// <summary>
        /// Evaluates the source at row and column zero with no offsets and uses its text as the
        /// dictionary key. A null dictionary gives null without evaluating the source.
        /// </summary>
        static FormatEntry GetCachedValue(FormatDictionary defaultSheet, TOneCellValue value)
        {
            if (defaultSheet != null)
            {
                EvaluationContext res = new EvaluationContext();
                value.Evaluate(0, 0, 0, 0, res);
                return defaultSheet.GetValue(ValueConverter.ToString(res.Value));
            }
            return null;
        }

        internal void Evaluate(int row, int col, int deltaRow, int deltaCol, EvaluationContext output)
        {
            Evaluate(row, col, deltaRow, deltaCol, output, true);
        }
        /// <summary>
        /// Passing false for simpleResult forces a text result even when only one part produced a
        /// value.
        /// </summary>
        internal void Evaluate(int row, int col, int deltaRow, int deltaCol, EvaluationContext output, bool simpleResult)
		{
            if (FontIndex >= 0) output.ImageFontIndex = FontIndex;
            output.ImageCaptionCachedValue = GetCachedValue(PrefixFormat, PrefixSource);
            output.ImageStartCachedValue = GetCachedValue(SuffixFormat, SuffixSource);
            output.Value = null;
            if (values.Count <= 0) return;
            int resCount = 0;
            object singleRes = null;
            StringBuilder sb = new StringBuilder();
            List<TRTFRun> runs = new List<TRTFRun>();

            foreach (CellValueBase val in values) 
            {
                // Cleared before each part, so a part that writes nothing is not counted as a
                // result.
                output.Value = null;
                val.Calculate(row, col, deltaRow, deltaCol, output);
                if (output.Value != null)
                {
                    resCount++;
                    singleRes = output.Value;
                    TRichString rt = output.Value as TRichString;
                    if (rt != null)
                    {
                        for (int i = 0; i < rt.RTFRunCount; i++)
                        {
                            TRTFRun run;
                            run.FontIndex = rt.RTFRun(i).FontIndex;
                            // Run positions are shifted by the text already built. Example: a rich
                            // result with a run at 0, appended after "Name: ", gets FirstChar 6.
                            run.FirstChar = rt.RTFRun(i).FirstChar + sb.Length;
                            runs.Add(run);
                        }
                    }
                    else if (val.forcedFontIndex >= 0)
                    {
                        TRTFRun run;
                        run.FontIndex = val.forcedFontIndex;
                        run.FirstChar = sb.Length;
                        runs.Add(run);
                    }
                    sb.Append(ValueConverter.FormatValue(output.Value));
                }
            }

            // Example: a single numeric part keeps its number unformatted, while "Name: " plus
            // "Ann" gives the string "Name: Ann". With no results, singleRes is null and the
            // output stays null.
            if (resCount <= 1 && simpleResult && !(singleRes is string))
			{
                output.Value = singleRes;
			}
			else
			{
                if (runs.Count <= 0) output.Value = sb.ToString();
				else
				{
                    output.Value = new TRichString(sb.ToString(), runs, Workbook);
				}
			}
		}


        #region IDisposable Members

        /// <summary>
        /// <see cref="M:System.IDisposable.Dispose"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Override if needed.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            // Disposes every part and both sources; when isDisposing is false, nothing is released
            // here.
            if (isDisposing)
            {
                foreach(CellValueBase v in values)
                {
                    v.Dispose();
                }

                if (PrefixSource != null) PrefixSource.Dispose();
                if (SuffixSource != null) SuffixSource.Dispose();
            }
        }

        #endregion
    }
}
