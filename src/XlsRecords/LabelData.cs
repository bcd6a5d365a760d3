/*
 * Reads a rich-text element into plain text plus font runs. Each "t" child appends its text
 * directly. Each "r" child records the text length at its start, appends its own text, and keeps
 * its font only if it contains "rPr"; other children are skipped. The kept fonts are then added to
 * the font list, their indices are stored as TRTFRun entries, and Create wraps the result in a
 * TRichString.
 */
using System.Collections.Generic;
using FlexCel.Core;


namespace XlsRecords
{
	class LabelData: RecordBase
	{
		internal string Text;
		internal TRTFRun[] Runs;

		internal static LabelData Read(WorkbookReader reader, IFlexCelFontList fontList)
		{
			LabelData res = new LabelData();
			res.Text = string.Empty;

			string endEl = reader.GetElementName();
			// For an empty element, or when no next tag follows, the result has empty text and
			// Runs left null.
			if (reader.IsEmptyElement())
			{
				reader.NextTag();
				return res;
			}

			if (!reader.NextTag()) return res;

			List<FontRun> fonts = new List<FontRun>();

			while(!reader.AtEndElement (endEl))
			{
				switch (reader.GetLocalName ())
				{
					case "r": 
						FontRun f = new FontRun();
						// FirstChar is read before the run appends its text, so a run that follows
						// the text "ab" starts at 2.
						f.FirstChar = res.Text.Length;
						f.Font = null;
						ReadRun(reader, f, res);
						if (f.Font != null) fonts.Add(f);
						break;
					case "t": 
						res.Text += reader.ReadText();
						break;
					default:
						reader.SkipElement();
						break;
				}
			}

			// Runs without an rPr child were dropped earlier, so no entry marks where their text
			// starts.
			res.Runs = new TRTFRun[fonts.Count];
			for (int i = 0; i < fonts.Count; i++)
			{
				res.Runs[i].FirstChar = fonts[i].FirstChar;
				res.Runs[i].FontIndex = fontList.AddFont(fonts[i].Font);
			}

			return res;
		}

		internal static TRichString Create(WorkbookReader reader, IFlexCelFontList fontList)
		{
			LabelData res = LabelData.Read(reader, fontList);
			return new TRichString(res.Text, res.Runs, fontList, true);
		}

		private static void ReadRun(WorkbookReader reader, FontRun f, LabelData s)
		{
			// Uses the same end-element loop as Read. If one run holds several rPr elements, each
			// one replaces the font from the previous one.
			string endEl = reader.GetElementName();
			if (reader.IsEmptyElement())
			{
				reader.NextTag();
				return;
			}

			if (!reader.NextTag()) return;

			while(!reader.AtEndElement (endEl))
			{
				switch (reader.GetLocalName ())
				{
					case "t":
						s.Text += reader.ReadText();
						break;
					case "rPr": 
						f.Font = new TFlxFont();
						FontRecordReader.ReadFont(reader, f.Font);
						break;
					default:
						reader.SkipElement()  ;
						break;
				}
			}
		}
	}
}
