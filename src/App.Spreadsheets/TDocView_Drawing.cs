/*
 * Lays out and draws the text of a spreadsheet cell on a GraphicsContext. LayoutText measures the
 * text and splits it into TextLines, wrapping it when a width or height limit applies and
 * stretching a wildcard character to fill the cell. ComputeTextPositions then turns those lines
 * into x and y origins for straight or rotated text. DrawCellText clips the cell and draws each
 * line through DrawTextRun or, for justified and distributed lines, through OutlineText. The x and
 * y arrays, the TextLineList and the LineOffsets descents are indexed in parallel, so all of them
 * must describe the same lines. Right-to-left strings are reordered with TextBidi just before they
 * are drawn.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

using System.Drawing;
using Support;


namespace App.Spreadsheets
{
	internal static class TextLayoutHelper
	{
		/// <summary>
		/// Writes the overlap of the two rectangles into r and reports whether it has a positive
		/// size; the 1e-3 tolerance makes rectangles that only touch count as disjoint. Example:
		/// (0,0)-(10,10) and (5,5)-(20,20) give r = (5,5)-(10,10) and true, while (0,0)-(10,10) and
		/// (10,0)-(20,10) give a zero-width r and false. r is set even when the result is false.
		/// </summary>
		static bool Intersect(RectangleF rect1, RectangleF rect2, out RectangleF r)
		{
			r = RectangleF.FromLTRB(Math.Max(rect1.Left, rect2.Left),
				Math.Max(rect1.Top, rect2.Top),
				Math.Min(rect1.Right, rect2.Right),
				Math.Min(rect1.Bottom, rect2.Bottom));

			return r.Left < r.Right - 1e-3 && r.Top < r.Bottom - 1e-3;
		}

		private static Color GetColor(ExcelFile xls, TExcelColor exColor)
		{
			// Black is the fallback color passed to ToColor.
			return exColor.ToColor(xls, Color.Black);
		}


        /// <summary>
        /// Scans the characters in order and decides on the first one whose bidi type is 6 or less:
        /// types up to 2 give false and types 3 to 6 give true. A string with no such character
        /// gives false. ComputeTextPositions uses the result to switch general alignment to the
        /// right.
        /// </summary>
        internal static bool HasSpaceableScript(string s)
		{
			for (int i = 0; i < s.Length; i++)
			{
				sbyte dir = TextBidi.GetBidiType(s[i]);
                if (dir <= 2) return false;
                if (dir <= 6) return true;
			}
			return false;
		}

		internal static TRichString ApplyLineBreakRules(TRichString s, bool reverseString)
		{
			// Only strings marked for reversing that have at least two characters are processed;
			// anything else comes back as the same instance.
			if (!reverseString || s == null || s.Length < 2) return s;

			LineBreaker bidi = new LineBreaker(8);
			string res = bidi.Apply(s.Value);

			// When nothing changed, the original instance is returned so its rich-text runs stay
			// intact; a changed string is rebuilt from the plain result.
			if (String.Equals(s.Value, res, StringComparison.InvariantCulture)) return s;
			return new TRichString(res);
		}

		/// <summary>
		/// Reorders the characters into display order using one bidi run that spans the whole
		/// string: ReverseMapping gives the source index mp[i] for each output position i, so
		/// output[i] = s[mp[i]]. Example: the mapping {2,1,0} turns "abc" into "cba".
		/// </summary>
		internal static TRichString ApplyBidiReordering(TRichString s, bool reverseString)
		{
			if (!reverseString || s == null || s.Length < 2) return s;

			TextBidi bidi = new TextBidi(s.Value);
			int[] rs = new int[] {s.Length};
			int[] mp = bidi.ReverseMapping(rs);

			// An identity mapping means the order is already correct, so the original TRichString,
			// runs included, is returned instead of a copy.
			bool allSame = true;
			for (int i = 0; i < mp.Length; i++)
			{
				if (mp[i] != i)
				{
					allSame = false;
					break;
				}
			}

			if (allSame) return s;

			char[] cs = new char[mp.Length];
			for (int i = 0; i < cs.Length; i++) cs[i] = s[mp[i]];

			return new TRichString(new string(cs));
		}

        /// <summary>
        /// Moves the cell rectangle and every line origin by the same amount; x and y must have the
        /// same length, as ComputeTextPositions produces them.
        /// </summary>
        internal static void OffsetLayout(ref RectangleF cellRect, float[] x, float[] y, float xOffset, float yOffset)
        {
            cellRect.Offset(xOffset, yOffset);
            for (int i = 0; i < x.Length; i++)
            {
                x[i] += xOffset;
                y[i] += yOffset;
            }
        }


		/// <summary>
		/// Gives the room available for a line. At angle 0 it is the cell width minus both margins.
		/// When the text is rotated, the line runs across the cell height, so the space the line's
		/// own height takes (newHeight * cos) is removed from the inner height and the rest is
		/// divided by |sin|. Example: height 100, sepWidth 2, angle 90 and newHeight 10 give cos of
		/// about 0, so (96 - 0) / 1 = 96.
		/// </summary>
		static float GetRotatedAdjustedTextWidth(ref RectangleF cellRect, float sepWidth, float angle, float newHeight)
		{
			if (angle == 0) return cellRect.Right - cellRect.Left - sepWidth*2;
			
			float sinus = (float)Math.Sin(angle * Math.PI / 180);
			float cosinus = (float)Math.Cos(angle * Math.PI / 180);

			return ((cellRect.Height - sepWidth*2) - newHeight * cosinus) /Math.Abs(sinus);
		}

		/// <summary>
		/// Produces the measured block size, the lines and one font descent per line. Wrapping
		/// happens only when skipWidth or skipHeight is set; otherwise the whole rich string
		/// becomes one line, sized by a single measurement.
		/// </summary>
		static internal void LayoutText(GraphicsContext gr, FontCache fontCache, float scale, RectangleF cellRect, float sepWidth, 
			bool skipWidth, float angle, bool skipHeight, TRichString rs, Font font, TAdaptativeFormats adaptativeFormats, 
			out SizeF textSize, out TextLineList textLines, out LineOffsets fontDescents)
		{
			textSize = new SizeF(0,0);
			textLines = new TextLineList();
			fontDescents = new LineOffsets();
			
			float dummyDescent;
			float textWidth;
			if (skipWidth || skipHeight)
			{
				// The height of a one-letter sample is used as the line height for the rotated
				// width, because the wrapped lines do not exist yet.
				SizeF singleSize = RichTextLayout.MeasureRichText(gr, fontCache, scale, font, new TRichString("M"), out dummyDescent);
				float newHeight = singleSize.Height;
				textWidth = GetRotatedAdjustedTextWidth(ref cellRect, sepWidth, angle, newHeight);
				RichTextLayout.WrapTextLines(gr, fontCache, scale, rs, font, textWidth, textLines, out textSize, skipHeight, fontDescents, adaptativeFormats);
			}
			else
			{
				textLines.Add(new TextLine(rs, false, 0,0, adaptativeFormats));
				float fontDescent = 0;
                textSize = RichTextLayout.MeasureRichText(gr, fontCache, scale, font, rs, out fontDescent);
                textLines[0].TextWidth = textSize.Width;
                textLines[0].TextHeight = textSize.Height;
				textWidth = GetRotatedAdjustedTextWidth(ref cellRect, sepWidth, angle, textSize.Height);
				fontDescents.Add(fontDescent);
			}
			
			// A wildcard in the format repeats a character until the line fills the cell. The
			// usable width loses a further 2*sepWidth on top of the margins that
			// GetRotatedAdjustedTextWidth already removed, and nothing is stretched when
			// skipHeight is set.
			if (adaptativeFormats != null && adaptativeFormats.WildcardPos >= 0)
			{
				textWidth -= 2*sepWidth;
				if (skipHeight) return;
				AdvanceWildcardLinesToFillCell(gr, fontCache, scale, font, textWidth, textLines, ref textSize);
			}

		}

		/// <summary>
		/// Only the first line whose format codes hold a wildcard is stretched. The search stops
		/// without any change as soon as it meets a line with no text or with rich-text runs, even
		/// before the wildcard line is reached, because FitWildcardText works on plain strings.
		/// </summary>
		static void AdvanceWildcardLinesToFillCell(GraphicsContext gr, FontCache fontCache, float scale, Font font, float realWidth, TextLineList textLines, ref SizeF textSize)
		{
			TextLine wildcardLine = null;

			foreach (TextLine tl in textLines)
			{
                if (tl.TextStr == null || tl.TextStr.RTFRunCount > 0) return;
                if (tl.FormatCodes != null && tl.FormatCodes.WildcardPos >= 0)
                { wildcardLine = tl; break; }
			}

			if (wildcardLine == null) return;

			FitWildcardText(gr, fontCache, scale, font, realWidth, ref textSize, wildcardLine);
		}

		/// <summary>
		/// Removes the wildcard character (two chars when it starts a surrogate pair), then
		/// reinserts copies at the same position one at a time. After each step it measures again,
		/// until the width reaches realWidth, and keeps the last string that stayed narrower.
		/// Example: "AB-C" with "-" at index 2 tries "ABC", "AB-C", "AB--C" and so on. If even
		/// "ABC" is too wide, "ABC" is kept with the line's previous width.
		/// </summary>
		internal static void FitWildcardText(GraphicsContext gr, FontCache fontCache, float scale, Font font, float realWidth, ref SizeF textSize, TextLine wildcardLine)
		{
            if (wildcardLine == null || wildcardLine.FormatCodes == null) return;
			int wildcardPos = wildcardLine.FormatCodes.WildcardPos;
			if (wildcardPos < 0) return;

            string oldLine = wildcardLine.TextStr.ToString();
            string wildStr = String.Empty + oldLine[wildcardPos];
            if (Windows1252Codec.IsSurrogatePairAt(oldLine, wildcardPos) && wildcardPos + 1 < oldLine.Length)
                wildStr += oldLine[wildcardPos + 1];
			
			string s = oldLine;
			s = s.Remove(wildcardPos, wildStr.Length);

			string goodString = s;

			float goodWidth = wildcardLine.TextWidth;

			float textDescent;
			while (true)
			{
				SizeF textSizeTest = RichTextLayout.MeasureRichText(gr, fontCache, scale, font, new TRichString(s), out textDescent);
				float textWidthTest = textSizeTest.Width;

				if (textWidthTest >= realWidth) break;

				goodString = s;
				goodWidth = textWidthTest;

				s = s.Insert(wildcardPos, wildStr);
			}

			wildcardLine.TextStr = new TRichString(goodString);
			// Separator positions in the format codes follow the text, so they shift by the net
			// change in length: removal when the line got shorter, insertion when it got longer.
			if (oldLine.Length > goodString.Length)
				wildcardLine.FormatCodes.RemoveSeparatorAndShift(wildcardPos, oldLine.Length - goodString.Length);
			if (oldLine.Length < goodString.Length)
					wildcardLine.FormatCodes.ShiftSeparators(wildcardPos, goodString.Length - oldLine.Length);
			
			wildcardLine.TextWidth = goodWidth;

			// textSize only ever grows here, so the block stays at least as wide as the stretched
			// line.
			if (textSize.Width < goodWidth) textSize.Width = goodWidth;
		}

		/// <summary>
		/// Fills one x and one y origin per line and returns the bounds of the laid-out text.
		/// Justified and distributed vertical alignment ignore lineSpacing, because DrawCellText
		/// spreads those lines itself. hAlign is passed by reference so that straight layout can
		/// hand a resolved general alignment back to the caller.
		/// </summary>
		internal static RectangleF ComputeTextPositions(out float[] x, out float[] y, TRichString s, CalcMode vMode, ref HorizontalAlign hAlign, float textIndent, float angle,
			RectangleF cellRect, float sepWidth, SizeF textSize, bool generalAlign, bool centered, float sinus, float cosinus, TextLineList textLines, double lineSpacing, TVFlxAlignment vAlign)
		{
			double spacing = vAlign == TVFlxAlignment.distributed || vAlign == TVFlxAlignment.justify ? 1d : lineSpacing;
			bool isRtl = HasSpaceableScript(s.ToString());
			x = new float[textLines.Count];
			y = new float[textLines.Count];
			if (angle == 0f)
				return CalcStraightTextPositions(x, y, vMode, ref hAlign, textIndent, ref cellRect, sepWidth, ref textSize, generalAlign, centered, isRtl, textLines, spacing);

			return CalcRotatedTextPositions(x, y, vMode, hAlign, angle, ref cellRect, sepWidth, generalAlign, sinus, cosinus, textLines, spacing);
		}

		/// <summary>
		/// Each y is the block's starting edge plus the line's own height, so it marks that line's
		/// bottom edge, and each later line moves down by the earlier heights times lineSpacing.
		/// Example: three lines of height 10, a textSize.Height of 30 and spacing 1.5 give a block
		/// height of 10 + 20 * 1.5 = 40. In Top mode with top 0 and sepWidth 2 the lines land at y
		/// = 12, 27, 42. At least one line is expected, since the result reads y[0] and
		/// textLines[0].
		/// </summary>
		private static RectangleF CalcStraightTextPositions(float[] x, float[] y, CalcMode vMode, ref HorizontalAlign hAlign, float textIndent, ref RectangleF cellRect, float sepWidth,
			ref SizeF textSize, bool generalAlign, bool centered, bool isRtl, TextLineList textLines, double lineSpacing)
		{
			float totalBottomLeading = 0;
			float minX = 0;
			float textHeight = y.Length < 1 ? textSize.Height :
				(float)(textLines[y.Length - 1].TextHeight + (textSize.Height - textLines[y.Length - 1].TextHeight) * lineSpacing);

			for (int j = 0; j < x.Length; j++)
			{
				switch (vMode)
				{
					case CalcMode.Top:
						y[j] = totalBottomLeading + cellRect.Top + sepWidth + textLines[j].TextHeight;
						break;
					case CalcMode.Center:
						y[j] = totalBottomLeading + (cellRect.Top + cellRect.Bottom - textHeight) / 2f + textLines[j].TextHeight;
						break;
					default:
						y[j] = totalBottomLeading + cellRect.Bottom - sepWidth - textHeight + textLines[j].TextHeight;
						break;
				}

				totalBottomLeading += (float)(textLines[j].TextHeight * lineSpacing);

				// Under general alignment, right-to-left text goes right and centered overrides
				// that; the choice is also written back to hAlign.
				HorizontalAlign halign = hAlign;
				if (generalAlign)
				{
					if (isRtl)
					{
						halign = HorizontalAlign.Right;
						hAlign = halign;
					}
					if (centered)
					{
						halign = HorizontalAlign.Center;
						hAlign = halign;
					}
				}

				// Center ignores sepWidth and textIndent, which only the right and left edges use.
				switch (halign)
				{
					case HorizontalAlign.Right:
						x[j] = cellRect.Right - sepWidth - textLines[j].TextWidth - textIndent;
						break;
					case HorizontalAlign.Center:
						x[j] = (cellRect.Left + cellRect.Right - textLines[j].TextWidth) / 2f;
						break;
					default:
						x[j] = cellRect.Left + sepWidth + 0.72f + textIndent;
						break;
				}

				// minX tracks the leftmost line, so the returned rectangle starts there, while its
				// width is still the block width from textSize.
				if (j == 0 || minX > x[j])
					minX = x[j];
			}

			RectangleF newCellRect = new RectangleF(minX, y[0] - textLines[0].TextHeight, textSize.Width, textHeight);
			return newCellRect;
		}

		/// <summary>
		/// Lays out rotated lines in two passes. The first pass computes each line's y from its
		/// rotated height and steps x along the slant. It also tracks the extreme edge that the
		/// alignment needs, to choose one shared horizontal offset. The second pass adds that
		/// offset and returns the union of the lines' rotated bounds. For negative angles it also
		/// moves each origin by the line's height components.
		/// </summary>
		private static RectangleF CalcRotatedTextPositions(float[] x, float[] y, CalcMode vMode, HorizontalAlign hAlign, float angle, ref RectangleF cellRect, float sepWidth,
			bool generalAlign, float sinus, float cosinus, TextLineList textLines, double lineSpacing)
		{
			HorizontalAlign align = hAlign;
			// 90 and negative angles other than -90 align right, while other positive angles and
			// -90 align left; for example 45 gives Left and -45 gives Right.
			if (generalAlign)
			{
				if (angle == 90f) align = HorizontalAlign.Right;
				else if (angle > 0f) align = HorizontalAlign.Left;
				else if (angle != -90f) align = HorizontalAlign.Right;
				else align = HorizontalAlign.Left;
			}

			float offset = 0;
			float advance = 0;
			float minX = 0;
			float maxX = 0;

			for (int j = 0; j < textLines.Count; j++)
			{
				float heightCos = textLines[j].TextHeight * cosinus;
				float widthSin = textLines[j].TextWidth * sinus;
				float rotatedHeight = Math.Abs(widthSin) + heightCos;

				switch (vMode)
				{
					case CalcMode.Top:
						y[j] = cellRect.Top + sepWidth + rotatedHeight;
						break;
					case CalcMode.Center:
						y[j] = (cellRect.Top + cellRect.Bottom + rotatedHeight) / 2f;
						break;
					default:
						y[j] = cellRect.Bottom - sepWidth;
						break;
				}

				// For negative angles the text extends down from its origin, so y moves up by the
				// rotated height.
				if (angle < 0f) y[j] -= rotatedHeight;

				float widthCos = textLines[j].TextWidth * cosinus;
				float heightSin = textLines[j].TextHeight * sinus;

				if (j > 0)
				{
					// Each later line advances along x by a line height divided by sin. Positive
					// angles use line j's own height; negative angles use the previous line's
					// height. The y difference to the first line is then turned back into x
					// through cos / sin.
					int prevLine = angle > 0f ? j : j - 1;
					advance += textLines[prevLine].TextHeight / sinus;
				}

				x[j] = advance;
				if (j > 0) x[j] += (y[0] - y[j]) * cosinus / sinus;

				// Right and Left record the offset that brings the extreme edge to the inner cell
				// edge, and update it only when a line reaches further. Center waits for the last
				// line, when the whole span maxX - minX is known.
				switch (align)
				{
					case HorizontalAlign.Right:
						{
							float right = x[j] + widthCos;
							if (right > maxX)
							{
								maxX = right;
								offset = cellRect.Right - sepWidth - right;
							}
						}
						break;
					case HorizontalAlign.Center:
						{
							float right = x[j] + widthCos;
							if (right > maxX) maxX = right;
							float left = x[j] - Math.Abs(heightSin);
							if (left < minX) minX = left;

							if (j == textLines.Count - 1)
							{
								if (angle > 0f)
									offset = (cellRect.Left + cellRect.Right - (maxX - minX)) / 2f + textLines[0].TextHeight * sinus;
								else
									offset = (cellRect.Left + cellRect.Right + (maxX - minX)) / 2f - textLines[0].TextWidth * cosinus;
							}
						}
						break;
					default:
						{
							float left = x[j] - Math.Abs(heightSin);
							if (left < minX)
							{
								minX = left;
								offset = cellRect.Left + sepWidth - left;
							}
						}
						break;
				}
			}

			float boundsLeft = 0;
			float boundsTop = 0;
			float boundsRight = 0;
			float boundsBottom = 0;

			for (int j = 0; j < textLines.Count; j++)
			{
				x[j] += offset;
				float widthCos = textLines[j].TextWidth * cosinus;
				float heightSin = textLines[j].TextHeight * sinus;
				float heightCos = textLines[j].TextHeight * cosinus;
				float widthSin = textLines[j].TextWidth * sinus;

				// The first line seeds the bounds and the others widen them, so the result covers
				// every line.
				if (j == 0)
				{
					GetRotatedLineBounds(x[j], y[j], angle, widthCos, heightSin, heightCos, widthSin, out boundsLeft, out boundsTop, out boundsRight, out boundsBottom);
				}
				else
				{
					float lineLeft, lineTop, lineRight, lineBottom;
					GetRotatedLineBounds(x[j], y[j], angle, widthCos, heightSin, heightCos, widthSin, out lineLeft, out lineTop, out lineRight, out lineBottom);
					boundsLeft = Math.Min(boundsLeft, lineLeft);
					boundsRight = Math.Max(boundsRight, lineRight);
					boundsTop = Math.Min(boundsTop, lineTop);
					boundsBottom = Math.Max(boundsBottom, lineBottom);
				}

				// The negative-angle shift comes after the bounds are taken, so the returned
				// rectangle uses the unshifted origins.
				if (angle < 0f)
				{
					y[j] += heightCos;
					x[j] += heightSin;
				}
			}

			return RectangleF.FromLTRB(boundsLeft, boundsTop, boundsRight, boundsBottom);
		}

		/// <summary>
		/// Gives the axis-aligned box of one rotated line from its origin: for positive angles the
		/// text rises above y, otherwise it extends below. Example: width 100, height 10 and angle
		/// -30 (sin -0.5, cos about 0.866) give top = y and bottom = y + 50 + 8.66.
		/// </summary>
		private static void GetRotatedLineBounds(float x, float y, float angle, float widthCos, float heightSin, float heightCos, float widthSin,
			out float left, out float top, out float right, out float bottom)
		{
			left = x - Math.Abs(heightSin);
			right = x + widthCos;
			if (angle > 0f)
			{
				top = y - widthSin - heightCos;
				bottom = y;
				return;
			}

			top = y;
			bottom = y - widthSin + heightCos;
		}

        /// <summary>
        /// Draws a line word by word, spreading the spare cell width evenly between the words. Each
        /// word keeps its trailing space, so "ab cd" splits into "ab " and "cd". The gap is (cell
        /// width - 2 - 2*sepWidth - textWidth) / (words - 1). Example: width 200, sepWidth 2,
        /// textWidth 120 and three words give (200 - 2 - 4 - 120) / 2 = 37. A zero or negative gap
        /// adds nothing, and each word is drawn unrotated.
        /// </summary>
        private static void OutlineText(ExcelFile xls, GraphicsContext gr, FontCache fontCache, float scale, bool rightToLeft, Font font, Color color, float cellBottom, float styleOffset,
            RectangleF cellRect, float sepWidth, TRichString s, float textWidth, float lineOffset, bool distributed, TAdaptativeFormats adaptativeFormats)
		{
            List<TRichString> words = new List<TRichString>();
			// Reordering happens before the split, so the words are cut from the display-order
			// string.
			s = ApplyBidiReordering(s, rightToLeft);
			string str = s.Value;
			int lastSpaceCount = 0;
			int i;
			while ((i = str.IndexOf(' ', lastSpaceCount)) >= 0)
			{
				words.Add(s.Substring(lastSpaceCount, i - lastSpaceCount + 1));
				lastSpaceCount = i + 1;
			}

			if (lastSpaceCount < str.Length) words.Add(s.Substring(lastSpaceCount));

            float extraIndent = textWidth;

            float wordBreak = 0;
            if (words.Count - 1 > 0)
            {
                wordBreak = (cellRect.Width - 2f
                          - 2 * sepWidth - extraIndent) / (words.Count - 1);
            }

            float cellLeft = cellRect.Left + 1 + sepWidth;

			// A single distributed word gets its start from the same spare-width terms, halved,
			// instead of the left margin.
			if (words.Count == 1)
				if (distributed)
                    cellLeft = (cellRect.Left + cellRect.Right - 2f - 2 * sepWidth - extraIndent) / 2f;

			for (int j = 0; j < words.Count; j++) 
            {
                TRichString word = words[j];
                DrawTextRun(xls, gr, fontCache, scale, font, color, cellLeft, cellBottom, styleOffset, word, 0, lineOffset, adaptativeFormats);
				float textDescent;
				cellLeft += RichTextLayout.MeasureRichText(gr, fontCache, scale, font, word, out textDescent).Width; 
				if (wordBreak > 0) cellLeft += wordBreak;
			}
		}

		/// <summary>
		/// Draws one line at (cellLeft, cellBottom) and rotates around that point when angle is not
		/// zero. The state saved before the try is restored in finally, so the rotation is undone
		/// even if drawing throws.
		/// </summary>
		internal static void DrawTextRun(ExcelFile xls, GraphicsContext gr, FontCache fontCache, float scale, Font font, Color color, float cellLeft, float cellBottom, float styleOffset,
			TRichString s, float angle, float lineOffset, TAdaptativeFormats adaptativeFormats)
		{
			if (s.Length == 0) return;

			if (angle != 0)
				gr.SaveState();
			try
			{
				if (angle != 0)
					gr.Rotate(cellLeft, cellBottom, angle);

				using (Brush brush = new SolidBrush(color))
				{
					// Plain text is drawn in one call, or through the separator-aware path when
					// the adaptative formats carry separators.
					if (s.RTFRunCount == 0)
					{
						if (adaptativeFormats == null || adaptativeFormats.Separators == null || adaptativeFormats.Separators.Length == 0)
							gr.DrawString(s.Value, font, brush, cellLeft, cellBottom + styleOffset);
						else
							DrawWithAdaptativeFormats(gr, adaptativeFormats, s.Value, font, brush, cellLeft, cellBottom + styleOffset);
					}
					else
					{
						// Rich text is drawn as consecutive segments: first the text before the
						// first run in the base font, then each run from its FirstChar to the next
						// run's FirstChar (both clamped to the length), then the last run to the
						// end. Each segment advances cellLeft by its measured width. Its y is
						// adjusted by lineOffset minus that font's own descent, so runs in
						// different fonts share the line's descent.
						string firstText = s.Value.Substring(0, s.RTFRun(0).FirstChar);
						SizeF size;
						if (firstText.Length > 0)
						{
							size = gr.MeasureString(firstText, font, new TPointF(cellLeft, cellBottom));
							gr.DrawString(firstText, font, brush, cellLeft, cellBottom + styleOffset - (lineOffset - gr.FontDescent(font)));
							cellLeft += size.Width;
						}

						for (int k = 0; k < s.RTFRunCount - 1; k++)
						{
							TFlxFont tf = s.GetFont(s.RTFRun(k).FontIndex);
							FontStyleMetrics styleInfo = new FontStyleMetrics(tf.Style);
							// The run's style can scale the font size, and styleInfo.Offset also
							// shifts the run vertically.
							Font font2 = fontCache.GetFont(tf, scale * styleInfo.SizeMultiplier);
							using (Brush runBrush = new SolidBrush(GetColor(xls, tf.Color)))
							{
								int firstChar = s.RTFRun(k).FirstChar;
								if (firstChar >= s.Length) firstChar = s.Length;
								int runLength = s.RTFRun(k + 1).FirstChar;
								if (runLength >= s.Length) runLength = s.Length;
								runLength -= firstChar;

								string t = s.Value.Substring(firstChar, runLength);
								size = gr.MeasureString(t, font2, new TPointF(cellLeft, cellBottom));
								gr.DrawString(t, font2, runBrush, cellLeft, cellBottom + styleInfo.Offset(gr, font2) - (lineOffset - gr.FontDescent(font2)));
								cellLeft += size.Width;
							}
						}

						TFlxFont lastFont = s.GetFont(s.RTFRun(s.RTFRunCount - 1).FontIndex);
						FontStyleMetrics lastStyleInfo = new FontStyleMetrics(lastFont.Style);
						Font lastFont2 = fontCache.GetFont(lastFont, scale * lastStyleInfo.SizeMultiplier);
						using (Brush lastBrush = new SolidBrush(GetColor(xls, lastFont.Color)))
						{
							int lastFirstChar = s.RTFRun(s.RTFRunCount - 1).FirstChar;
							if (lastFirstChar >= s.Length) lastFirstChar = s.Length;

							string t = s.Value.Substring(lastFirstChar);
							size = gr.MeasureString(t, lastFont2, new TPointF(cellLeft, cellBottom));
							gr.DrawString(t, lastFont2, lastBrush, cellLeft, cellBottom + lastStyleInfo.Offset(gr, lastFont2) - (lineOffset - gr.FontDescent(lastFont2)));
						}
					}
				}
			}
			finally
			{
				if (angle != 0)
					gr.RestoreState();
			}
		}

        /// <summary>
        /// Draws the pieces between separators without the separator characters, yet advances x by
        /// each piece plus its separator so later pieces keep their places. A separator that starts
        /// a surrogate pair skips both halves. Separators must come in ascending position order,
        /// and the first one at or past the end of the text stops the loop.
        /// </summary>
        private static void DrawWithAdaptativeFormats(GraphicsContext gr, TAdaptativeFormats adaptativeFormats, String text, Font font, Brush brush, float left, float top)
        {
            int lastEnd = 0;
            foreach (TCharAndPos c in adaptativeFormats.Separators)
            {
                if (c.Pos >= text.Length) break;
                string t1 = text.Substring(lastEnd, c.Pos - lastEnd);
                gr.DrawString(t1, font, brush, left, top);
                lastEnd = c.Pos + 1;
                left += gr.MeasureString(t1 + text[c.Pos], font).Width;
                if (lastEnd - 1 < text.Length && Windows1252Codec.IsSurrogatePairAt(text, lastEnd - 1)) lastEnd++;
            }

            if (lastEnd < text.Length) gr.DrawString(text.Substring(lastEnd), font, brush, left, top);
        }

		/// <summary>
		/// Draws every line of a cell, but only when the text's union clip overlaps the real cell
		/// horizontally and its own clip intersects that cell.
		/// </summary>
		internal static void DrawCellText(ExcelFile xls, GraphicsContext gr, FontCache fontCache, float scale, bool rightToLeft, ref RectangleF cellRect, ref RectangleF realCellRect, ref RectangleF inClipText, 
			ref RectangleF unionClipText, float sepWidth, THFlxAlignment hAlign, TVFlxAlignment vAlign, float angle, Color c, FontStyleMetrics styleInfo, TRichString s, SizeF textSize,
			TextLineList textLines, Font font, LineOffsets fontDescents, float[] textLinesX, float[] textLinesY)
		{
			RectangleF clipRect = cellRect;
			if (unionClipText.Right > realCellRect.Left && unionClipText.Left < realCellRect.Right && Intersect(inClipText, realCellRect, out clipRect))
			{
				float textBottomMargin = 0;
				int linesLength = textLines.Count;

				// Justified or distributed vertical alignment splits the unused height into equal
				// gaps between lines. Example: cell height 100, text height 40, sepWidth 2 and
				// three lines give (100 - 40 - 4) / 2 = 28 per gap.
				if (vAlign == TVFlxAlignment.justify || vAlign == TVFlxAlignment.distributed)
				{
					if (linesLength > 1)
					{
						textBottomMargin = (cellRect.Height - textSize.Height - 2*sepWidth)/(linesLength - 1);
					}
				}

				float epsilon = 0.0001f;
				// When the text's own clip covers its whole union area (within epsilon), the real
				// cell is the clip. Otherwise straight and 90-degree text use the intersection,
				// and other angles take their horizontal limits from the real cell and their
				// vertical ones from the intersection.
				if (inClipText.Left - epsilon <= unionClipText.Left && inClipText.Right + epsilon >= unionClipText.Right && inClipText.Top - epsilon <= unionClipText.Top && inClipText.Bottom + epsilon >= unionClipText.Bottom)
					gr.SetClip(realCellRect);
				else if (angle == 0 || angle == 90)
					gr.SetClip(clipRect);
				else
					gr.SetClip(RectangleF.FromLTRB(realCellRect.Left, clipRect.Top, realCellRect.Right, clipRect.Bottom));

				float totalTopLeading = 0;

				for (int j = 0; j < linesLength; j++)
				{
					TextLine textLine = textLines[j];
					// Because && binds tighter than ||, distributed lines go word by word at any
					// angle, while justify needs angle 0 and a lifted line; that path clips to the
					// intersection again.
					if (angle == 0 && hAlign == THFlxAlignment.justify && textLine.IsLifted || hAlign == THFlxAlignment.distributed)
					{	
						gr.SetClip(clipRect);
						OutlineText(xls, gr, fontCache, scale, rightToLeft, font, c, textLinesY[j] + totalTopLeading, styleInfo.Offset(gr, font), cellRect, sepWidth,
							textLine.TextStr, textLine.TextWidth, fontDescents[j], hAlign == THFlxAlignment.distributed, textLine.FormatCodes);
					}	
					else
					{
						DrawTextRun(xls, gr, fontCache, scale, font, c, textLinesX[j], textLinesY[j] + totalTopLeading, styleInfo.Offset(gr, font),
							ApplyBidiReordering(textLine.TextStr, rightToLeft), angle, fontDescents[j], textLine.FormatCodes);
					}

					// The gaps add up, so each later line moves down by one more gap.
					totalTopLeading += textBottomMargin;
				}

			}
		}
	}
}
