/*
 * Lays out rich text into lines that fit a given width. WrapTextLines splits the text at each '\n'
 * and, unless it wraps by character, asks FitTextToWidth how many characters of a paragraph fit,
 * then pulls the break back to a space. FitTextToWidth measures candidate substrings with
 * MeasureRichText. MeasureRichText adds up the widths of the text before the first run and of each
 * formatted run, each with its own scaled font from the font cache. The caller-owned TextLineList
 * and LineOffsets are cleared and refilled with one entry per produced line, so the two stay
 * index-aligned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using FlexCel.Core;
using XlsRecords;


namespace App.Spreadsheets
{
    internal static class RichTextLayout
    {
        /// <summary>
        /// Narrows last, a character count starting at first, until the measured substring fits
        /// maxWidth. On entry width holds the current measurement, and on exit it holds the latest
        /// one. Nothing changes when width is already within maxWidth.
        /// </summary>
        internal static void FitTextToWidth(GraphicsContext g, Support.FontCache fontCache, float zoom, TRichString instr, Font baseFont, float maxWidth, int first, ref int last, ref float width)
        {
            if (width > maxWidth)
            {
                float unused = 0;

                // we know an upper bound of the length
                last = Math.Max((int)Math.Round(last * maxWidth / width), 1);
                // The proportional guess above scales last by maxWidth/width, and never goes below
                // 1. For example, 40 characters measuring 200 against a limit of 100 give 20.
                // StepForwardOverSurrogate then adjusts that count before it is remeasured.
                Support.Windows1252Codec.StepForwardOverSurrogate(instr.Value, first, ref last);
                width = MeasureRichText(g, fontCache, zoom, baseFont, instr.Substring(first, last), out unused).Width;


                if (width > maxWidth)
                {
                    // The guess is still too wide, so one character is dropped per step and the
                    // substring is remeasured each time. The loop stops at 1, so a single
                    // character wider than maxWidth is still kept.
                    while (width > maxWidth && last > 1)
                    {
                        --last;
                        Support.Windows1252Codec.StepBackOverSurrogate(instr.Value, first, ref last);
                        width = MeasureRichText(g, fontCache, zoom, baseFont, instr.Substring(first, last), out unused).Width;
                    }
                }
                else
                {
                    // The guess fits, so one more character is tried at a time. It is kept only
                    // while the result stays strictly below maxWidth, so a substring exactly
                    // maxWidth wide is not taken.
                    while (width < maxWidth)
                    {
                        int last2 = last + 1;
                        Support.Windows1252Codec.StepForwardOverSurrogate(instr.Value, first, ref last2);
                        width = MeasureRichText(g, fontCache, zoom, baseFont, instr.Substring(first, last2), out unused).Width;
                        if (width < maxWidth) last = last2; else break;
                    }
                }

            }
        }


        /// <summary>
        /// Fills inlines with one TextLine per visual line and inlineDescent with each line's
        /// descent. It returns in textSize the widest untrimmed line and the sum of the line
        /// heights. With maxWidth &lt;= 0 or empty text, both lists stay empty and textSize is
        /// zero.
        /// </summary>
        internal static void WrapTextLines(GraphicsContext g, Support.FontCache fontCache, float zoom, TRichString instr, Font baseFont, float maxWidth, TextLineList inlines,
            out SizeF textSize, bool wrapChar, LineOffsets inlineDescent, TAdaptativeFormats adaptativeFormats)
        {
            inlines.Clear();
            inlineDescent.Clear();
            int first = 0;
            int last = 0;
            textSize = new SizeF(0, 0);

            if (maxWidth <= 0 || instr.Value.Length <= 0) return;

            while (first < instr.Value.Length)
            {
                // m is the length of the current paragraph: the characters from first up to the
                // next '\n', or up to the end of the text.
                int lr = instr.Value.IndexOf('\n', first);
                int m = instr.Value.Length - first;
                if (lr >= 0) m = lr - first;

                float descent;
                SizeF ssize;
                float swidth;
                if (wrapChar)
                {
                    last = 1;//Go one char at a time
                    Support.Windows1252Codec.StepForwardOverSurrogate(instr.Value, first, ref last);

                }
                else
                {
                    last = m;
                    ssize = MeasureRichText(g, fontCache, zoom, baseFont, instr.Substring(first, last), out descent);
                    swidth = ssize.Width;

                    FitTextToWidth(g, fontCache, zoom, instr, baseFont, maxWidth, first, ref last, ref swidth);

                    // last is 0 only for an empty paragraph, where first sits on a '\n'. Forcing
                    // it to 1 consumes that newline so first always advances, while endFirst below
                    // still keeps the line text empty.
                    if (last <= 0) last = 1;
                    Support.Windows1252Codec.StepForwardOverSurrogate(instr.Value, first, ref last);

                    //Avoid wrapping onto a space as that may make it hidden
                    if (instr.Value.IndexOf(' ', first, last) >= 0)
                    {
                        // l is the character count of the first, surrogate-adjusted character and
                        // is the smallest break allowed. The loop moves last back until the
                        // character at first + last is a space, so the line breaks just before it.
                        // This happens only when the whole paragraph did not fit (last < m). The
                        // next loop then pulls any run of spaces onto this line.
                        int l = 1;
                        Support.Windows1252Codec.StepForwardOverSurrogate(instr.Value, first, ref l);

                        while (last > l && last < m && instr.Value[first + last] != ' ') --last;
                    }
                    while (last < m && instr.Value[first + last] == ' ') ++last;
                }
                // endFirst clips the line text at the paragraph end so a '\n' is never part of it.
                // For example, m = 0 with last = 1 gives an empty line.
                int endFirst = Math.Min(m, last);
                inlines.Add(new TextLine(instr.Substring(first, endFirst), true, 0, 0, TAdaptativeFormats.CopyTo(adaptativeFormats, first, endFirst)));
                
                // A line that ends at a '\n' gets IsLifted false, and first++ skips the newline
                // before first advances. A '\n' that is the last character is not skipped; the
                // next pass consumes it as an extra empty line.
                if (last + first < instr.Value.Length && instr.Value[first + last] == '\n') 
                {
                    inlines[inlines.Count - 1].IsLifted = false;

					if (first + last < instr.Value.Length - 1)
						first++;
                }
                // The line that reaches the end of the text also gets IsLifted false.
                if (last + first >= instr.Value.Length) inlines[inlines.Count - 1].IsLifted = false;

                first = first + last;


                float d = 0;
                TRichString rs = inlines[inlines.Count - 1].TextStr;

                SizeF wholeString = MeasureRichText(g, fontCache, zoom, baseFont, rs, out d);
                // An empty line measures zero high, so the height of "M" is used instead, which
                // gives blank lines the normal line height.
                if (wholeString.Height == 0)
                {
                    float w;
                    SizeF hsize = MeasureRichText(g, fontCache, zoom, baseFont, new TRichString("M"), out w);
                    wholeString.Height = hsize.Height;
                }

                SizeF trimmedString = wholeString;
                // TextWidth leaves out trailing spaces because it is measured on RightTrim.
                // TextHeight and textSize use the untrimmed measurement.
                if (rs != null && rs.Length > 0 && rs.ToString()[rs.Length-1] == ' ') //last inline may finish with spaces.
                {
                    float trimmedDescent;
                    trimmedString = MeasureRichText(g, fontCache, zoom, baseFont, rs.RightTrim(), out trimmedDescent);

                }
                inlines[inlines.Count - 1].TextWidth = trimmedString.Width;
                inlines[inlines.Count-1].TextHeight = wholeString.Height;

                // Adding one descent per line keeps inlineDescent aligned with inlines.
                inlineDescent.Add(d);

                if (textSize.Width < wholeString.Width) textSize.Width = wholeString.Width;
                textSize.Height += wholeString.Height;

            }
        }

        /// <summary>
        /// Returns the size of instr with its runs laid side by side, and in descent the largest
        /// descent among the fonts used, starting from baseFont's. Widths add up across segments.
        /// Height and descent take a maximum that includes each run's escapement offset.
        /// </summary>
        internal static SizeF MeasureRichText(GraphicsContext g, Support.FontCache fontCache, float zoom, Font baseFont, TRichString instr, out float descent)
        {
            descent = g.FontDescent(baseFont);

            // Text without runs is measured in one call with baseFont.
            if (instr.RTFRunCount == 0)
            {
                return g.MeasureString(instr.Value, baseFont);
            }

            float width = 0;
            float height = 0;

            // Text before the first run uses baseFont. Each run uses the font of its FontIndex,
            // taken from the cache at zoom times the style's SizeMultiplier.
            SizeF subs = g.MeasureString(instr.Value.Substring(0, instr.RTFRun(0).FirstChar), baseFont, new TPointF(0, 0));
            width = subs.Width;
            height = subs.Height;


            // Run i covers FirstChar(i) up to FirstChar(i + 1), both clamped to the text length.
            // With a length of 10 and starts at 3 and 12, the run measures characters 3 to 9. A
            // negative length from out-of-order starts is skipped.
            for (int i = 0; i < instr.RTFRunCount - 1; i++)
            {
                TFlxFont flxFont = instr.GetFont(instr.RTFRun(i).FontIndex);
                FontStyleMetrics escape = new FontStyleMetrics(flxFont.Style);
                Font baseFont2 = fontCache.GetFont(flxFont, zoom * escape.SizeMultiplier);
                int firstChar = instr.RTFRun(i).FirstChar;
                if (firstChar >= instr.Length) firstChar = instr.Length;
                int len = instr.RTFRun(i + 1).FirstChar;
                if (len >= instr.Length) len = instr.Length;
                len -= firstChar;
                if (len >= 0)
                {
                    subs = g.MeasureString(instr.Value.Substring(firstChar , len), baseFont2, new TPointF(0, 0));
                    width += subs.Width;
                    // The offset is added to the running height before the maximum is taken. For
                    // example, a height of 15, an offset of 3 and a run height of 16 give 18.
                    height = Math.Max(height + escape.Offset(g, baseFont2), subs.Height);

                    descent = Math.Max(descent, g.FontDescent(baseFont2) + escape.Offset(g, baseFont2));
                }
            }

            // The last run extends to the end of the text. It is handled outside the loop so
            // RTFRun(i + 1) is never read past the final run.
            TFlxFont flxFont2 = instr.GetFont(instr.RTFRun(instr.RTFRunCount - 1).FontIndex);
            FontStyleMetrics escape2 = new FontStyleMetrics(flxFont2.Style);
            Font baseFont3 = fontCache.GetFont(flxFont2, zoom * escape2.SizeMultiplier);
            int firstChar2 = instr.RTFRun(instr.RTFRunCount - 1).FirstChar;
            if (firstChar2 >= instr.Length) firstChar2 = instr.Length;
            subs = g.MeasureString(instr.Value.Substring(firstChar2), baseFont3);
            width += subs.Width;
            height = Math.Max(height + escape2.Offset(g, baseFont3), subs.Height);

            descent = Math.Max(descent, g.FontDescent(baseFont3) + escape2.Offset(g, baseFont3));

            return new SizeF(width, height);

        }
    }

}
