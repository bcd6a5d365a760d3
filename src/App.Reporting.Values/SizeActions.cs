/*
 * Sets row heights and column widths and configures autofit. SizeAction parses a mode argument:
 * show, hide, autofit or a plain number taken as a fixed size. For autofit it also reads an
 * adjustment percentage, an extra amount and two limits, each a number or a keyword. RowSizeAction
 * and ColumnSizeAction apply the parsed mode to the tag's row or column plus the offsets. When
 * they mark for autofit they raise a None autofit kind in the context to Marked.
 * AutofitSettingsAction parses sheet-wide autofit options and copies them into
 * context.AutofitSettings on Apply.
 */
using System;
using System.Globalization;
using FlexCel.Core;
using FlexCel.Report;
using Support;

namespace App.Reporting.Values
{
    internal abstract class SizeAction : CellValueBase
    {
        /// <summary>
        /// Holds the fixed size in size mode, or the adjustment as a fraction in autofit mode.
        /// </summary>
        protected double Size;
        protected int AutofitExtra;
        /// <summary>
        /// Starts as Fit in autofit mode; a keyword in either limit argument overrides it, and the
        /// later argument wins.
        /// </summary>
        protected PageOrder FitMode;
        /// <summary>
        /// MinScale and MaxScale are 0 when absent or given as keywords; ApplyFitMode may set one
        /// of them to -1.
        /// </summary>
        protected double MinScale;
        protected double MaxScale;
        protected BorderSide Mode;
        /// <summary>
        /// Filled on the first autofit Apply and reused on later calls.
        /// </summary>
        protected TXlsCellRange MergedBounds;

        /// <summary>
        /// Autofit reads args[1] to args[3] directly, so args needs at least four entries; args[4]
        /// is optional. Show and Hide return at once and leave the other fields at their defaults.
        /// </summary>
        internal SizeAction(string tag, TOneCellValue next, TValueType valueType, TRichString[] args)
            : base(tag, valueType, -1)
        {
            double value = 0d;
            string mode = ValueConverter.ToString(args[0]).Trim();
            if (string.Equals(mode, ReportTag.StrShow, StringComparison.InvariantCultureIgnoreCase))
            {
                Mode = BorderSide.Show;
                return;
            }
            if (string.Equals(mode, ReportTag.StrHide, StringComparison.InvariantCultureIgnoreCase))
            {
                Mode = BorderSide.Hide;
                return;
            }
            if (string.Equals(mode, ReportTag.StrAutofit, StringComparison.InvariantCultureIgnoreCase))
            {
                Mode = BorderSide.Autofit;
                string adjustment = ValueConverter.ToString(args[1]).Trim();
                if (adjustment != null && adjustment.Length > 0)
                {
                    if (RuntimeCompat.TryParseNumber(adjustment, CultureInfo.InvariantCulture, out value))
                    {
                        // The percentage becomes a fraction: "120" gives 1.2.
                        Size = value / 100d;
                    }
                    else
                    {
                        FlxMessages.ThrowException((FlxErr)95, adjustment);
                    }
                }
                else
                {
                    Size = 0d;
                }
                string extra = ValueConverter.ToString(args[2]).Trim();
                if (extra != null && extra.Length > 0)
                {
                    if (RuntimeCompat.TryParseNumber(extra, CultureInfo.InvariantCulture, out value))
                    {
                        // Convert.ToInt32 rounds to the nearest whole number, with halves going to
                        // the even one, so 2.5 gives 2 and 3.5 gives 4.
                        AutofitExtra = Convert.ToInt32(value);
                    }
                    else
                    {
                        FlxMessages.ThrowException((FlxErr)96, extra);
                    }
                }
                else
                {
                    AutofitExtra = 0;
                }
                FitMode = PageOrder.Fit;
                // Both calls share FitMode. A dont-shrink keyword in the fourth argument and a
                // number in the fifth give DontShrink with MaxScale set; two keywords leave the
                // second one in force.
                ParseLimit(ValueConverter.ToString(args[3]).Trim(), ref FitMode, out MinScale);
                ParseLimit(ValueConverter.ToString(args.Length > 4 ? args[4] : null).Trim(), ref FitMode, out MaxScale);
                return;
            }
            // Any other text that parses as a number is a fixed size: "15" gives Size 15.
            if (RuntimeCompat.TryParseNumber(mode, CultureInfo.InvariantCulture, out value))
            {
                Mode = BorderSide.Size;
                Size = value;
                return;
            }
            FlxMessages.ThrowException((FlxErr)94, mode, ReportTag.StrShow, ReportTag.StrHide, ReportTag.StrAutofit);
        }

        /// <summary>
        /// Resets limit to 0 first. A keyword changes fitMode and leaves limit at 0; empty text
        /// changes nothing; a number sets limit; anything else raises an error.
        /// </summary>
        private static void ParseLimit(string text, ref PageOrder fitMode, out double limit)
        {
            limit = 0d;
            if (string.Equals(text, ReportTag.StrDontShrink, StringComparison.InvariantCultureIgnoreCase))
            {
                fitMode = PageOrder.DontShrink;
                return;
            }
            if (string.Equals(text, ReportTag.StrDontGrow, StringComparison.InvariantCultureIgnoreCase))
            {
                fitMode = PageOrder.DontGrow;
                return;
            }
            if (text != null && text.Length > 0)
            {
                double value = 0d;
                if (RuntimeCompat.TryParseNumber(text, CultureInfo.InvariantCulture, out value))
                {
                    limit = value;
                    return;
                }
                FlxMessages.ThrowException((FlxErr)97, text, ReportTag.StrDontShrink, ReportTag.StrDontGrow);
            }
        }

        /// <summary>
        /// DontGrow sets MaxScale to -1 and DontShrink sets MinScale to -1; Fit leaves both limits
        /// as parsed. The fields themselves change, so later calls see the same values.
        /// </summary>
        protected void ApplyFitMode(ExcelFile workbook)
        {
            switch (FitMode)
            {
                case PageOrder.DontGrow:
                    MaxScale = -1d;
                    break;
                case PageOrder.DontShrink:
                    MinScale = -1d;
                    break;
            }
        }
    }

    internal class RowSizeAction : SizeAction
    {
        internal RowSizeAction(string tag, TOneCellValue next, TRichString[] args)
            : base(tag, next, TValueType.RowHeight, args)
        {
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            if (context.Workbook != null)
            {
                switch (Mode)
                {
                    case BorderSide.Show:
                        context.Workbook.SetRowHidden(row + 1 + rowOffset, false);
                        break;
                    case BorderSide.Hide:
                        context.Workbook.SetRowHidden(row + 1 + rowOffset, true);
                        break;
                    case BorderSide.Autofit:
                        ApplyFitMode(context.Workbook);
                        if (MergedBounds == null)
                        {
                            // Looked up at the tag's one-based cell without the offsets, then
                            // cached.
                            MergedBounds = context.Workbook.CellMergedBounds(row + 1, col + 1);
                        }
                        // The row counts as merged only when the merged block spans more than one
                        // row.
                        bool merged = MergedBounds.RowCount > 1;
                        // Limits are multiplied by 20 and rounded: MinScale 12.5 gives 250, and -1
                        // gives -20.
                        context.Workbook.MarkRowForAutofit(row + 1 + rowOffset, true, (float)Size, AutofitExtra, (int)Math.Round(MinScale * 20d), (int)Math.Round(MaxScale * 20d), merged);
                        // Only a None kind is raised to Marked; a kind already chosen by settings
                        // is kept.
                        if (context.AutofitSettings != null && context.AutofitSettings.Kind == GridKind.None)
                        {
                            context.AutofitSettings.Kind = GridKind.Marked;
                        }
                        break;
                    default:
                        // Fixed-size mode: Size 15 gives 300.
                        context.Workbook.SetRowHeight(row + 1 + rowOffset, (int)Math.Round(Size * 20d));
                        break;
                }
            }
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }

    internal class ColumnSizeAction : SizeAction
    {
        internal ColumnSizeAction(string tag, TOneCellValue next, TRichString[] args)
            : base(tag, next, TValueType.ColumnWidth, args)
        {
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            if (context.Workbook != null)
            {
                switch (Mode)
                {
                    case BorderSide.Show:
                        context.Workbook.SetColHidden(col + 1 + colOffset, false);
                        break;
                    case BorderSide.Hide:
                        context.Workbook.SetColHidden(col + 1 + colOffset, true);
                        break;
                    case BorderSide.Autofit:
                        ApplyFitMode(context.Workbook);
                        if (MergedBounds == null)
                        {
                            MergedBounds = context.Workbook.CellMergedBounds(row + 1, col + 1);
                        }
                        // The column counts as merged only when the merged block spans more than
                        // one column.
                        bool merged = MergedBounds.ColCount > 1;
                        // Limits are multiplied by 256 and rounded: MaxScale 10 gives 2560, and -1
                        // gives -256.
                        context.Workbook.MarkColForAutofit(col + 1 + colOffset, true, (float)Size, AutofitExtra, (int)Math.Round(MinScale * 256d), (int)Math.Round(MaxScale * 256d), merged);
                        if (context.AutofitSettings != null && context.AutofitSettings.Kind == GridKind.None)
                        {
                            context.AutofitSettings.Kind = GridKind.Marked;
                        }
                        break;
                    default:
                        // Fixed-size mode: Size 8.43 gives 2158.08, rounded to 2158.
                        context.Workbook.SetColWidth(col + 1 + colOffset, (int)Math.Round(Size * 256d));
                        break;
                }
            }
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }

    internal class AutofitSettingsAction : CellValueBase
    {
        private GridKind autofitKind;
        private bool keepAutofit;
        private float adjustment;
        private int adjustmentFixed;
        private TAutofitMerged mergedMode;

        internal AutofitSettingsAction(string tag, TOneCellValue next, string autofitText, string keepText, string adjustmentText, string adjustmentFixedText, string mergedText)
            : base(tag, TValueType.AutofitSettings, -1)
        {
            // The on keyword gives All, and the off keyword leaves the field at its default. Any
            // other text, null included, raises an error.
            if (string.Equals(autofitText, ReportTag.StrAutofitOn, StringComparison.InvariantCultureIgnoreCase))
            {
                autofitKind = GridKind.All;
            }
            else if (!string.Equals(autofitText, ReportTag.StrAutofitOff, StringComparison.InvariantCultureIgnoreCase))
            {
                FlxMessages.ThrowException((FlxErr)103, autofitText, ReportTag.StrAutofitOn, ReportTag.StrAutofitOff);
            }

            // Exactly one of the keep or don't-keep keywords is required; null raises an error.
            if (string.Equals(keepText, ReportTag.StrKeepAutofit, StringComparison.InvariantCultureIgnoreCase))
            {
                keepAutofit = true;
            }
            else if (string.Equals(keepText, ReportTag.StrDontKeepAutofit, StringComparison.InvariantCultureIgnoreCase))
            {
                keepAutofit = false;
            }
            else
            {
                FlxMessages.ThrowException((FlxErr)103, keepText, ReportTag.StrKeepAutofit, ReportTag.StrDontKeepAutofit);
            }

            // Empty means 1; otherwise a percentage becomes a fraction, so "90" gives 0.9.
            if (adjustmentText == null || adjustmentText.Length == 0)
            {
                adjustment = 1f;
            }
            else
            {
                double value = 0d;
                if (RuntimeCompat.TryParseNumber(adjustmentText, CultureInfo.InvariantCulture, out value))
                {
                    adjustment = (float)value / 100f;
                }
                else
                {
                    FlxMessages.ThrowException((FlxErr)101, adjustmentText);
                }
            }

            if (adjustmentFixedText == null || adjustmentFixedText.Length == 0)
            {
                adjustmentFixed = 0;
            }
            else
            {
                double value = 0d;
                if (RuntimeCompat.TryParseNumber(adjustmentFixedText, CultureInfo.InvariantCulture, out value))
                {
                    // Rounds to the nearest whole number, with halves going to the even one.
                    adjustmentFixed = Convert.ToInt32(value);
                }
                else
                {
                    FlxMessages.ThrowException((FlxErr)102, adjustmentFixedText);
                }
            }

            // Empty text gives OnLastCell; the none and balanced keywords map directly; anything
            // else must be a first or last form.
            if (mergedText == null || mergedText.Length == 0)
            {
                mergedMode = TAutofitMerged.OnLastCell;
                return;
            }
            if (string.Equals(mergedText, ReportTag.StrAutofitModeNone, StringComparison.InvariantCultureIgnoreCase))
            {
                mergedMode = TAutofitMerged.None;
                return;
            }
            if (string.Equals(mergedText, ReportTag.StrAutofitModeBalanced, StringComparison.InvariantCultureIgnoreCase))
            {
                mergedMode = TAutofitMerged.Balanced;
                return;
            }
            TAutofitMerged[] firstModes = new TAutofitMerged[]
            {
                TAutofitMerged.OnFirstCell,
                TAutofitMerged.OnSecondCell,
                TAutofitMerged.OnThirdCell,
                TAutofitMerged.OnFourthCell,
                TAutofitMerged.OnFifthCell
            };
            // The first form with "+" is tried before the last form with "-"; if neither prefix
            // matches, an error lists the accepted words.
            if (!TryParseMergedMode(mergedText, ReportTag.StrAutofitModeFirst, "+", firstModes))
            {
                TAutofitMerged[] lastModes = new TAutofitMerged[]
                {
                    TAutofitMerged.OnLastCell,
                    TAutofitMerged.OnLastCellMinusOne,
                    TAutofitMerged.OnLastCellMinusTwo,
                    TAutofitMerged.OnLastCellMinusThree,
                    TAutofitMerged.OnLastCellMinusFour
                };
                if (!TryParseMergedMode(mergedText, ReportTag.StrAutofitModeLast, "-", lastModes))
                {
                    FlxMessages.ThrowException((FlxErr)104, mergedText, ReportTag.StrAutofitModeFirst, ReportTag.StrAutofitModeLast, ReportTag.StrAutofitModeNone, ReportTag.StrAutofitModeBalanced);
                }
            }
        }

        /// <summary>
        /// The text is upper-cased with the invariant culture before the prefix test, so prefix
        /// must be in upper case for a match. The prefix alone picks modes[0]. Prefix, sign and "2"
        /// pick modes[2], which is OnThirdCell or OnLastCellMinusTwo. Indexes below 0 or above 4
        /// raise an error. The method returns false only when the prefix does not match; other
        /// malformed text raises an error.
        /// </summary>
        private bool TryParseMergedMode(string text, string prefix, string sign, TAutofitMerged[] modes)
        {
            if (!text.ToUpper(CultureInfo.InvariantCulture).StartsWith(prefix))
            {
                return false;
            }
            string rest = text.Substring(prefix.Length).Trim();
            if (rest.Length == 0)
            {
                mergedMode = modes[0];
                return true;
            }
            if (!rest.StartsWith(sign))
            {
                FlxMessages.ThrowException((FlxErr)104, text, ReportTag.StrAutofitModeFirst, ReportTag.StrAutofitModeLast, ReportTag.StrAutofitModeNone, ReportTag.StrAutofitModeBalanced);
            }
            rest = rest.Substring(1);
            double value = 0d;
            if (RuntimeCompat.TryParseNumber(rest, CultureInfo.InvariantCulture, out value))
            {
                int index = Convert.ToInt32(value);
                if (index < 0 || index >= modes.Length)
                {
                    FlxMessages.ThrowException((FlxErr)104, text, ReportTag.StrAutofitModeFirst, ReportTag.StrAutofitModeLast, ReportTag.StrAutofitModeNone, ReportTag.StrAutofitModeBalanced);
                }
                mergedMode = modes[index];
                return true;
            }
            FlxMessages.ThrowException((FlxErr)104, text, ReportTag.StrAutofitModeFirst, ReportTag.StrAutofitModeLast, ReportTag.StrAutofitModeNone, ReportTag.StrAutofitModeBalanced);
            return false;
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            // The base Apply runs first, and these settings then overwrite the context's autofit
            // values.
            base.Apply(row, col, rowOffset, colOffset, context);
            if (context.AutofitSettings != null)
            {
                context.AutofitSettings.Kind = autofitKind;
                context.AutofitSettings.Adjustment = adjustment;
                context.AutofitSettings.AdjustmentFixed = adjustmentFixed;
                context.AutofitSettings.KeepAutofit = keepAutofit;
                context.AutofitSettings.MergedMode = mergedMode;
            }
        }
    }
}
