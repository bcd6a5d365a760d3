/*
 * Wraps the raw byte payloads of chart records in typed classes that read fields at fixed byte
 * offsets with GetWord, GetShort, GetLong and BitConverter. Some classes go further and build
 * chart option objects by walking their child records. FrameRecord.BuildFrame collects line, fill
 * and shape options, and TextRecord.BuildDataLabel merges its own flag words with the settings,
 * values and rich-text runs found in its children. The CopyTo overrides remap font and
 * number-format indexes when a record is cloned from one workbook model into another.
 * ShapeOptionsRecord parses an Escher stream that can continue into the sibling records that
 * follow it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// Payload is a 16-bit run count at offset 0, followed by that many 4-byte runs, each made of a
	/// first-character word and a font-index word.
	/// </summary>
	internal class RichTextRunsRecord : EncodedRecord
	{
		internal RichTextRunsRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		/// <summary>
		/// Walks the run table in 4-byte steps: with a count of 2, it reads offsets 2 and 4 for the
		/// first run and 6 and 8 for the second. BuildDataLabel uses the result to turn label
		/// strings into TRichString values.
		/// </summary>
		internal TRTFRun[] ReadRuns()
		{
			int num = GetWord(0);
			// A zero count yields null rather than an empty array, so callers must check for null
			// before using the result.
			if (num <= 0) return null;

			TRTFRun[] Result = new TRTFRun[num];

			int CurPos = 2;
			for (int i = 0; i < Result.Length; i++)
			{
				Result[i].FirstChar = GetWord(CurPos); CurPos += 2;
				Result[i].FontIndex = GetWord(CurPos); CurPos += 2;
			}

			return Result;
		}

		#region Copy
		/// <summary>
		/// Copies the record, then fixes up the font references in the copy so they point into the
		/// destination workbook's formats.
		/// </summary>
		internal override BiffRecord CopyTo(RecordContext context, ObjectLinkInfo cloneOptions)
		{
			RichTextRunsRecord Result = (RichTextRunsRecord)base.CopyTo(context, cloneOptions);

			WorkbookModel sourceFormats = cloneOptions.sourceFormatList; WorkbookModel destFormats = cloneOptions.destFormatList;

			// The arguments 2 and 4 match the offset of the first run and the size of each run, as
			// read by ReadRuns.
			RecordWithChildren.AdjustRecordRanges(2, 4, sourceFormats, destFormats, mData, ref Result.fData);

			return Result;
		}
		#endregion
	}

	internal class FrameRecord : EncodedRecord
	{
		internal FrameRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		internal TChartFrameOptions GetFrame()
		{
			return BuildFrame(ChildRecords);
		}

		/// <summary>
		/// Static so that BarGroupRecord can run it over its own child list. A null list yields
		/// options whose line, fill and extra parts are all null. When several LINEFORMAT or
		/// AREAFORMAT children are present, the last one wins.
		/// </summary>
		internal static TChartFrameOptions BuildFrame(ChildRecordList r)
		{
			TChartFrameOptions Result = new TChartFrameOptions(null, null, null);
			if (r == null) return Result;

			for (int i = 0; i < r.Count; i++)
			{
				// Children that are not EncodedRecord instances are skipped without error.
				EncodedRecord subrec = r[i] as EncodedRecord; if (subrec == null) continue;

				switch (subrec.Id)
				{
					case (int)TokenKind.LINEFORMAT:
						LineFormatRecord lf = subrec as LineFormatRecord;
						Result.LineOptions = lf.BuildLineOptions();
						break;

					case (int)TokenKind.AREAFORMAT:
						AreaFormatRecord af = subrec as AreaFormatRecord;
						// Colors are stored BGR-coded, so FromBgr converts them, and the pattern
						// word is cast straight to the enum.
						Result.FillOptions = new ChartFillOptions(RecordWithChildren.FromBgr(af.ForeColor), RecordWithChildren.FromBgr(af.BackColor), (TChartPatternStyle)af.Pattern);
						break;

					case (int)TokenKind.GELFRAME:
						// Only the first GELFRAME child is parsed. It receives i + 1 so that
						// BuildShapeOptions can read Escher data that continues into the children
						// after it.
						if (Result.ExtraOptions == null)
						{
							ShapeOptionsRecord cr = subrec as ShapeOptionsRecord;
							Result.ExtraOptions = cr.BuildShapeOptions(r, i + 1);
						}
						break;
				}
			}
			return Result;
		}
	}

	/// <summary>
	/// Exposes two 32-bit values at offsets 0 and 4.
	/// </summary>
	internal class LongPairRecord : EncodedRecord
	{
		internal LongPairRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal long FirstValue
		{
			get
			{
				return GetLong(0);
			}
		}
		internal long SecondValue
		{
			get
			{
				return GetLong(4);
			}
		}
		#endregion
	}

	internal class TextRecord : EncodedRecord
	{
		internal TextRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		/// <summary>
		/// Decodes the fixed layout of this record: alignment bytes, background mode, text color,
		/// box position and size, and rotation.
		/// </summary>
		internal TChartTextOptions ReadTextOptions()
		{
			TChartTextOptions Result = new TChartTextOptions();

			// Codes 2, 3 and 4 map to center, right and justify, and any other byte falls back to
			// left.
			switch (mData[0])
			{
				case 0x02:
					Result.HAlign = THFlxAlignment.center;
					break;
				case 0x03:
					Result.HAlign = THFlxAlignment.right;
					break;
				case 0x04:
					Result.HAlign = THFlxAlignment.justify;
					break;
				default: //general
					Result.HAlign = THFlxAlignment.left;
					break;
			}

			// Same scheme for vertical alignment: any code other than 2, 3 or 4 gives top.
			switch (mData[1])
			{
				case 0x02:
					Result.VAlign = TVFlxAlignment.center;
					break;
				case 0x03:
					Result.VAlign = TVFlxAlignment.bottom;
					break;
				case 0x04:
					Result.VAlign = TVFlxAlignment.justify;
					break;
				default: //top
					Result.VAlign = TVFlxAlignment.top;
					break;
			}

			// The background byte is cast directly, so an unknown value becomes an unnamed enum
			// value rather than a default.
			Result.BackgoundMode = (TBackgroundMode)mData[2];

			TChartPatternStyle ps = TChartPatternStyle.Automatic;
			// The text color is the BGR value at offset 4, with an empty background color and an
			// automatic pattern.
			Result.TextColor = new ChartFillOptions(RecordWithChildren.FromBgr(GetLong(4)), ColorFactory.Empty, ps);

			// The label position is set only when a LabelPositionRecord child exists; otherwise
			// Position keeps whatever TChartTextOptions starts with.
			LabelPositionRecord tinner = FindChild<LabelPositionRecord>();
			if (tinner != null)
			{
				Result.Position = new TChartLabelPosition(tinner.TopLeftMode, tinner.BottomRightMode, tinner.X1, tinner.Y1,
					tinner.X2, tinner.Y2);
			}


			// X, Y, Width and Height are each clamped to the range 0..4000, so a stored X of 5000
			// becomes 4000 and a negative Y becomes 0.
			Result.X = GetLong(8);
			if (Result.X < 0) Result.X = 0;
			if (Result.X > 4000) Result.X = 4000;

			Result.Y = GetLong(12);
			if (Result.Y < 0) Result.Y = 0;
			if (Result.Y > 4000) Result.Y = 4000;

			Result.Width = GetWord(16);
			if (Result.Width < 0) Result.Width = 0;
			if (Result.Width > 4000) Result.Width = 4000;

			Result.Height = GetWord(20);
			if (Result.Height < 0) Result.Height = 0;
			if (Result.Height > 4000) Result.Height = 4000;

			// Rotation is the single byte at offset 30.
			Result.Rotation = mData[30];
			return Result;
		}

		/// <summary>
		/// Returns ReadTextOptions with the font taken from a FONTX child. If there are several
		/// FONTX children, the last one sets the font. LegendEntryRecord calls this for legend
		/// entries with custom text.
		/// </summary>
		internal TChartTextOptions GetLabelFont(WorkbookModel workbookModel, double themeFactor)
		{
			TChartTextOptions Result = ReadTextOptions();
			if (ChildRecords == null) return Result;

			for (int i = 0; i < ChildRecords.Count; i++)
			{
				EncodedRecord subrec = ChildRecords[i] as EncodedRecord; if (subrec == null) continue;

				switch (subrec.Id)
				{
					case (int)TokenKind.FONTX:
						FontRecord fontx = subrec as FontRecord;
						Result.Font = fontx.GetFont(workbookModel, themeFactor);
						break;

				}
			}

			return Result;
		}

		/// <summary>
		/// Builds a data label in three stages. First come the fixed text options and this record's
		/// own flag words. Next, the children override or add frame, formula, font, link and
		/// extended-flag data. Last, any rich-text runs are applied to the collected string values.
		/// </summary>
		internal TDataLabel BuildDataLabel(XlsFile workbook, ChartFormatting formatting, int pointIndex, bool getLabelDefinition, bool getLabelValue, double themeFactor)
		{
			TDataLabel Result = new TDataLabel();

			Result.TextOptions = ReadTextOptions();

			// Must run before the child loop, because the AI case reads LabelOptions.DataType and
			// the DATALABEXTCONTENTS case writes into LabelOptions.
			GetOptionsFromSubRecords(Result);

			if (ChildRecords == null) return Result;
			TRTFRun[] runs = null;

			for (int i = 0; i < ChildRecords.Count; i++)
			{
				// Children are cast to RecordWithChildren, so any child of another type is ignored
				// here.
				RecordWithChildren subrec = ChildRecords[i] as RecordWithChildren; if (subrec == null) continue;

				switch (subrec.Id)
				{
					case (int)TokenKind.FRAME:
						FrameRecord frame = subrec as FrameRecord;
						Result.Frame = frame.GetFrame();
						break;

					case (int)TokenKind.AI:
						FormulaRecord2 ai = subrec as FormulaRecord2;
						// Only AI records whose options field is 0 supply a definition or values.
						// The two boolean parameters let callers skip each of those lookups.
						if (ai != null && ai.options == 0)
						{
							if (getLabelDefinition)
								Result.LabelDefinition = ai.GetDisplayText(formatting);

							// Values are fetched only for labels whose DataType is Manual, which
							// is decided by bit 0x0010 of word 24.
							if (getLabelValue && Result.LabelOptions.DataType == TLabelDataValue.Manual)
							{
								string[] error = null;
								Result.LabelValues = ai.GetValues(ai.resultType, workbook, pointIndex, childRecords, false, out error);
							}
						}
						// Bit 0 of xfIndex selects a number format, looked up by formatIndex in
						// the workbook's format list.
						if ((ai.xfIndex & 1) != 0)
						{
							Result.NumberFormat = workbook.InternalWorkbook().NumberFormats().GetFormat(ai.formatIndex);
						}
						break;

					case (int)TokenKind.FONTX:
						FontRecord tx = subrec as FontRecord;
						Result.TextOptions.Font = tx.GetFont(workbook.InternalWorkbook(), themeFactor);
						break;

					case (int)TokenKind.OBJECTLINK:
						SeriesLinkRecord serParent = subrec as SeriesLinkRecord;
						Result.LinkedTo = (TLinkOption)serParent.LinkType;
						Result.SeriesIndex = serParent.SeriesIndex;
						Result.DataPointIndex = serParent.DataPointIndex;
						break;

					case (int)TokenKind.DATALABEXTCONTENTS:
						DataLabelFlagsRecord labelFlags = subrec as DataLabelFlagsRecord;

						// These values replace the show flags decoded from word 24, so an
						// extended-contents record takes precedence over the record's own bits.
						Result.LabelOptions.ShowValues = labelFlags.ShowValues;
						Result.LabelOptions.ShowSeriesName = labelFlags.ShowSeriesName;
						Result.LabelOptions.ShowCategories = labelFlags.ShowCategories;
						Result.LabelOptions.ShowPercents = labelFlags.ShowPercents;
						Result.LabelOptions.ShowBubbles = labelFlags.ShowBubbles;
						Result.LabelOptions.Separator = labelFlags.Separator;
						break;

					case (int)TokenKind.ALRUNS:
						RichTextRunsRecord lRuns = (RichTextRunsRecord)subrec;
						// Runs are held until the loop ends, because the ALRUNS child may come
						// before the AI child that produces the values.
						runs = lRuns.ReadRuns();
						break;

				}
			}
			// Only string values become rich strings; other values stay as they are. Runs are
			// ignored when there are no values or the label is not Manual.
			if (runs != null && runs.Length > 0 && Result.LabelValues != null && Result.LabelOptions.DataType == TLabelDataValue.Manual)
			{

				for (int i = 0; i < Result.LabelValues.Length; i++)
				{
					string s = Result.LabelValues[i] as string;
					if (s != null) Result.LabelValues[i] = new TRichString(s, runs, workbook);
				}
			}


			return Result;
		}

		/// <summary>
		/// Decodes this record's own words 24 and 28, not any child record. For example, word 24 =
		/// 0x0015 gives AutoColor true, ShowValues true, DataType SeriesInfo and ShowLegendKey
		/// false.
		/// </summary>
		private void GetOptionsFromSubRecords(TDataLabel td)
		{
			td.LabelOptions = new TDataLabelOptions();
			TDataLabelOptions tdOpt = td.LabelOptions;
			int indent = GetWord(24);
			tdOpt.AutoColor = ((indent & 0x0001) != 0);
			tdOpt.ShowLegendKey = ((indent & 0x0002) != 0);
			if ((indent & 0x0010) != 0) tdOpt.DataType = TLabelDataValue.SeriesInfo;
			else tdOpt.DataType = TLabelDataValue.Manual;
			tdOpt.ShowValues = ((indent & 0x0004) != 0);
			// Either bit 0x4000 or bit 0x0800 turns categories on.
			tdOpt.ShowCategories = (indent & 0x4000) != 0 || (indent & 0x0800) != 0;
			tdOpt.ShowPercents = ((indent & 0x1000) != 0);
			tdOpt.ShowBubbles = ((indent & 0x2000) != 0);
			tdOpt.Deleted = ((indent & 0x0040) != 0);

			int pos = GetWord(28);
			// Only the low 4 bits are used, so a word of 0x0023 gives position 3.
			tdOpt.Position = (TDataLabelPosition)(pos & 0x0F);
		}

		/// <summary>
		/// Returns -1 when there is no SeriesLinkRecord child.
		/// </summary>
		internal int GetLinkedSeriesIndex()
		{
			SeriesLinkRecord seriesLink = FindChild<SeriesLinkRecord>();
			if (seriesLink == null) return -1;
			return seriesLink.SeriesIndex;
		}


	}

	/// <summary>
	/// All five show flags come from byte 12. A payload of 12 bytes or fewer reports every flag as
	/// false instead of reading past the end.
	/// </summary>
	internal class DataLabelFlagsRecord : EncodedRecord
	{
		internal DataLabelFlagsRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal bool ShowSeriesName
		{
			get { return mData.Length > 12 && (mData[12] & 0x1) != 0; }
		}
		internal bool ShowCategories
		{
			get { return mData.Length > 12 && (mData[12] & 0x2) != 0; }
		}
		internal bool ShowValues
		{
			get { return mData.Length > 12 && (mData[12] & 0x4) != 0; }
		}
		internal bool ShowPercents
		{
			get { return mData.Length > 12 && (mData[12] & 0x8) != 0; }
		}
		internal bool ShowBubbles
		{
			get { return mData.Length > 12 && (mData[12] & 0x10) != 0; }
		}

		/// <summary>
		/// Returns null if it uses default separator
		/// </summary>
		internal string Separator
		{
			// Payloads of 16 bytes or fewer carry no separator. Otherwise the string is read
			// starting at offset 14.
			get
			{
				if (mData.Length <= 16) return null;
				string Result = null;
				long l = 0;
				XlsStringCodec.ReadXlsString(true, mData, 14, false, 0, ref Result, ref l);
				return Result;
			} 
		}
		
		#endregion
	}

	internal class FontRecord : EncodedRecord
	{
		internal FontRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties

		internal int FontIndex
		{
			get
			{
				return GetWord(0);
			}
		}

		/// <summary>
		/// Looks up the workbook font at the index in word 0, substituting index 0 when the stored
		/// index falls outside the accepted range. Scale is set to 1.
		/// </summary>
		internal TFlxChartFont GetFont(WorkbookModel workbookModel, double themeFactor)
		{
			int fontIndex = FontIndex;
			if (fontIndex < 0 || fontIndex > workbookModel.Fonts().Count) fontIndex = 0;
			TFlxChartFont Result = new TFlxChartFont();
			Result.Font = workbookModel.Fonts().GetFont(fontIndex);
			Result.Scale = 1;
			return Result;
		}

		#endregion

		/// <summary>
		/// CopyFonts with offset 0 rewrites the font index in the copy's data so it refers to the
		/// destination workbook's fonts.
		/// </summary>
		internal override BiffRecord CopyTo(RecordContext context, ObjectLinkInfo cloneOptions)
		{
			FontRecord Result = (FontRecord)base.CopyTo(context, cloneOptions);
			WorkbookModel SourceFormats = cloneOptions.sourceFormatList; WorkbookModel DestFormats = cloneOptions.destFormatList;
			ChartFormatting.CopyFonts(0, SourceFormats, DestFormats, mData, Result.mData);
			return Result;
		}
	}

	internal class NumberFormatRecord : EncodedRecord
	{
		internal NumberFormatRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int NumberFormatIndex
		{
			get
			{
				return GetWord(0);
			}
		}
		#endregion

		/// <summary>
		/// When both models exist and differ, the format string is added to the destination and its
		/// new index is written into the copy. Same-workbook copies keep the original index.
		/// </summary>
		internal override BiffRecord CopyTo(RecordContext context, ObjectLinkInfo cloneOptions)
		{
			NumberFormatRecord Result = (NumberFormatRecord)base.CopyTo(context, cloneOptions);
			WorkbookModel SourceFormats = cloneOptions.sourceFormatList; WorkbookModel DestFormats = cloneOptions.destFormatList;
			if (!ReferenceEquals(SourceFormats, DestFormats) && SourceFormats != null && DestFormats != null)
			{
				string format = SourceFormats.NumberFormats().GetFormat(GetWord(0));
				Result.SetWord(0, DestFormats.NumberFormats().AddFormat(format));
			}
			return Result;
		}
	}

	internal class ChartStringRecord : EncodedRecord
	{
		internal ChartStringRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		/// <summary>
		/// Allocates two leading bytes ahead of the encoded string and leaves them zero. Text skips
		/// the same two bytes when reading.
		/// </summary>
		internal static ChartStringRecord CreateText(string AText)
		{
			XlsString st = new XlsString(ScopeKind.ShortString, AText, null, true);

			ChartStringRecord Result = new ChartStringRecord(0x100D, new byte[st.GetByteCount() + 2]);
			st.WriteTo(Result.mData, 2);
			return Result;
		}

		#region Properties

		/// <summary>
		/// Parses a short string starting at offset 2.
		/// </summary>
		internal string Text
		{
			get
			{
				BiffRecord2 data = this;
				int curPos = 2;
				XlsString tx = new XlsString(ScopeKind.ShortString, ref data, ref curPos);
				return tx.Text;
			}
		}
		#endregion
	}

	internal class IndexRecord : EncodedRecord
	{
		internal IndexRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int Index
		{
			get
			{
				return GetWord(0);
			}
		} 
		#endregion
	}

	/// <summary>
	/// The corner modes are words at offsets 0 and 2. The four coordinates are signed 16-bit values
	/// read at 4-byte steps, from offset 4 to offset 16.
	/// </summary>
	internal class LabelPositionRecord : EncodedRecord
	{
		internal LabelPositionRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal TChartLabelPositionMode TopLeftMode
		{
			get
			{
				return (TChartLabelPositionMode)GetWord(0);
			}
		}
		internal TChartLabelPositionMode BottomRightMode
		{
			get
			{
				return (TChartLabelPositionMode)GetWord(2);
			}
		}
		internal int X1
		{
			get
			{
				return GetShort(4);
			}
		}
		internal int Y1
		{
			get
			{
				return GetShort(8);
			}
		}
		internal int X2
		{
			get
			{
				return GetShort(12);
			}
		}
		internal int Y2
		{
			get
			{
				return GetShort(16);
			}
		}

		#endregion
	}

	internal class FlagsRecord : EncodedRecord
	{
		internal FlagsRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int Flags
		{
			get
			{
				return GetWord(0);
			}
		} 
		#endregion
	}

	internal class AxisScaleRecord : EncodedRecord
	{
		internal AxisScaleRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int Min
		{
			get { return GetWord(0); }
		}
		internal int Max
		{
			get { return GetWord(2); }
		}
		internal int MajorValue
		{
			get { return GetWord(4); }
		}
		internal int MajorTickType
		{
			get { return GetWord(6); }
		}
		internal int MinorValue
		{
			get { return GetWord(8); }
		}
		internal int MinorTickType
		{
			get { return GetWord(10); }
		}
		internal int CrossType
		{
			get { return GetWord(12); }
		}

		internal int AxisOptions
		{
			get { return GetWord(16); }
		}
		#endregion
	}

	/// <summary>
	/// Five 8-byte doubles at offsets 0 to 32, followed by an options word at offset 40.
	/// </summary>
	internal class AxisValuesRecord : EncodedRecord
	{
		internal AxisValuesRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal double Min
		{
			get
			{
				return BitConverter.ToDouble(mData, 0);
			}
		}
		internal double Max
		{
			get { return BitConverter.ToDouble(mData, 8); }
		}
		internal double Major
		{
			get { return BitConverter.ToDouble(mData, 16); }
		}
		internal double Minor
		{
			get { return BitConverter.ToDouble(mData, 24); }
		}
		internal double CrossValue
		{
			get { return BitConverter.ToDouble(mData, 32); }
		}

		internal int AxisOptions
		{
			get { return GetWord(40); }
		}
		#endregion
	}

	internal class ObjectAnchorRecord : EncodedRecord
	{
		internal ObjectAnchorRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties

		internal int Index
		{
			get
			{ return GetWord(0); }
		}

		/// <summary>
		/// Four 32-bit values follow the 2-byte index. They are passed to Rectangle(x, y, width,
		/// height), so the third and fourth are treated as a size, not a corner.
		/// </summary>
		internal Rectangle Rect
		{
			get
			{
				return new Rectangle(GetLong(2), GetLong(6), GetLong(10), GetLong(14));
			}
		}
		#endregion
	}

	internal class ChartGroupRecord : EncodedRecord
	{
		internal ChartGroupRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties

		internal bool ChangeColorsOnEachSeries
		{
			// Only bit 0 of word 16 is tested.
			get { return (GetWord(16) & 0x1) == 1; }
		}

		internal int ZOrder
		{
			get
			{
				return GetWord(18);
			}
		}
		#endregion
	}

	internal class DataRangeRecord : EncodedRecord
	{
		internal DataRangeRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal long Left
		{
			get
			{
				return GetLong(0);
			}
		}
		internal long Top
		{
			get
			{
				return GetLong(4);
			}
		}
		internal long Right
		{
			get
			{
				return GetLong(8);
			}
		}
		internal long Bottom
		{
			get
			{
				return GetLong(12);
			}
		}
		internal int LayoutFlags
		{
			get
			{
				return GetWord(16);
			}
		} 
		#endregion
	}

	internal class LegendEntryRecord : EncodedRecord
	{
		internal LegendEntryRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal bool EntryDeleted
		{
			get
			{
				return ((GetWord(2) & 1) != 0);
			}
		}
		internal bool HasCustomText
		{
			get
			{
				return (GetWord(2) & 0x2) != 0;
			}
		}

		internal int EntryIndex
		{
			// The cast to short makes a stored 0xFFFF read as -1.
			get { return (short)GetWord(0); }
		}

		/// <summary>
		/// A text format is built only when the custom-text bit is set and a TextRecord child
		/// exists, and the last such child is used. Otherwise the entry carries a null format.
		/// </summary>
		internal TLegendEntryOptions BuildLegendEntry(WorkbookModel workbookModel, double themeFactor)
		{
			TChartTextOptions textFormat = null;
			TextRecord textRecord;
			if (HasCustomText && ((ChildRecords.TryFindLast<TextRecord>(out textRecord))))
			{
				textFormat = textRecord.GetLabelFont(workbookModel, themeFactor);
			}
			return new TLegendEntryOptions(EntryDeleted, textFormat);
		}
		#endregion

	}

	internal class DataPointRecord : EncodedRecord
	{
		internal DataPointRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties

		internal int PointNumber
		{
			get
			{
				int num = GetWord(0);
				// The value 0xFFFF is returned as -1; every other word is returned unchanged.
				if (num == 0xFFFF) return -1;
				return num;
			}
		}
		internal int SeriesIndex
		{
			get
			{
				return GetWord(2);
			}
		}
		internal int SeriesNumber
		{
			get
			{
				return GetWord(4);
			}
		}
		#endregion
	}

	internal class AreaFormatRecord : EncodedRecord
	{
		internal AreaFormatRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}
		#region Properties
		/// <summary>
		/// ForeColor and BackColor are BGR-coded; BuildFrame converts them with FromBgr.
		/// </summary>
		internal int ForeColor
		{
			get
			{
				return GetLong(0);
			}
		}
		internal int BackColor
		{
			get
			{
				return GetLong(4);
			}
		}
		internal int Pattern
		{
			get
			{
				return GetWord(8);
			}
		}
		internal int ForegroundIndex
		{
			get
			{
				return GetWord(10);
			}
		}
		#endregion
	}

	internal class LineFormatRecord : EncodedRecord
	{
		internal LineFormatRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int LineColor
		{
			get
			{
				return GetLong(0);
			}
		}

		internal TChartLineStyle LineStyle
		{
			get
			{
				return (TChartLineStyle)GetWord(4);
			}
		}
		internal int LineWeight
		{
			get
			{
				return GetWord(6);
			}
		}
		internal int LineFlags
		{
			get
			{
				return GetWord(8);
			}
		}

		/// <summary>
		/// Converts the BGR color and casts the weight word straight to TChartLineWeight.
		/// </summary>
		internal ChartLineOptions BuildLineOptions()
		{
			return new ChartLineOptions(RecordWithChildren.FromBgr(LineColor), LineStyle, (TChartLineWeight)LineWeight);
		}
		#endregion
	}

	internal class GroupIndexRecord : EncodedRecord
	{
		internal GroupIndexRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int GroupIndex
		{
			get
			{
				return GetWord(0);
			}
		}
		#endregion
	}

	internal class TextFormatRecord : EncodedRecord
	{
		internal TextFormatRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal byte HorizontalAlign
		{
			get
			{
				return mData[0];
			}
		}
		internal byte VerticalAlign
		{
			get
			{
				return mData[1];
			}
		}

		internal byte LabelPosition
		{
			get
			{
				return mData[2];
			}
		}
		internal byte BackgroundMode
		{
			get
			{
				return mData[3];
			}
		}
		internal long LabelColor
		{
			get
			{
				return GetLong(4);
			}
		}

		internal int Rotation
		{
			get
			{
				return GetWord(28);
			}
		}

		#endregion
	}

	internal class BlankRecord : EncodedRecord
	{
		internal BlankRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}
	}

	internal class AxisTickRecord : EncodedRecord
	{
		internal AxisTickRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int MajorTickMarks
		{
			get { return GetWord(0); }
		}
		internal int LabelFrequency
		{
			get { return GetWord(2); }
		}
		internal int TickFrequency
		{
			get { return GetWord(4); }
		}
		internal int MinorTickMarks
		{
			get { return GetWord(6); }
		}
		#endregion
	}

	internal class CategoryRecord : EncodedRecord
	{
		internal CategoryRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int LevelCount
		{
			get { return GetWord(0); }
		}
		#endregion
	}

	internal class MarkerRecord : EncodedRecord
	{
		internal MarkerRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int BorderColor
		{
			get
			{
				// The mask keeps the low 24 bits and drops the top byte of the stored value.
				return GetLong(0) & 0xFFFFFF;
			}
		}
		internal int FillColor
		{
			get
			{
				return GetLong(4) & 0xFFFFFF;
			}
		}
		internal int MarkerType
		{
			get
			{
				return GetWord(8);
			}
		}

		internal int MarkerFlags
		{
			get
			{
				return GetWord(10);
			}
		}

		internal int MarkerSize
		{
			get
			{
				return GetWord(16);
			}
		} 
		#endregion
	}

	internal class ValueCountRecord : EncodedRecord
	{
		internal ValueCountRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int ValueCount
		{
			get { return GetWord(0); }
		}
		#endregion
	}

	internal class ShapeOptionsRecord : EncodedRecord
	{
		internal ShapeOptionsRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		/// <summary>
		/// Treats the first 8 bytes as the Escher header and starts parsing at offset 8 of this
		/// record. While the parser is not finished, it continues at offset 0 of the next sibling
		/// record. ErrLoadingEscher is raised if the siblings run out or the next sibling is not a
		/// BiffRecord2.
		/// </summary>
		internal TShapeOptionList BuildShapeOptions(ChildRecordList r, int nextRecordIndex)
		{
			byte[] escher = new byte[8];
			Array.Copy(mData, 0, escher, 0, 8);
			EscherReader parser = new EscherReader(new RecordHeader2(escher), null, null, null);

			BiffRecord2 objData = this;
			int pos = 8;
			while (!parser.EndParse)
			{
				parser.ProcessRecord(ref objData, ref pos, false, true);
				if (!parser.EndParse)
				{
					if (nextRecordIndex >= r.Count) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);

					objData = r[nextRecordIndex] as BiffRecord2;
					if (objData == null) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);

					// Advancing the index means each continuation record is consumed exactly once.
					nextRecordIndex++;
					pos = 0;
				}
			}

			// FinishParse runs before ShapeOptions is read so the parser can complete its result.
			parser.FinishParse();
			return parser.ShapeOptions;
		}
	}

	internal class SpacerRecord : EncodedRecord
	{
		internal SpacerRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}
	}

	internal class BarGroupRecord : EncodedRecord
	{
		internal BarGroupRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int GapWidth
		{
			get
			{
				return GetWord(0);
			}
		}

		/// <summary>
		/// Reuses the same child-record scan as FrameRecord to produce line, fill and shape
		/// options.
		/// </summary>
		internal TChartFrameOptions BuildFrameOptions()
		{
			return FrameRecord.BuildFrame(ChildRecords);
		} 
		#endregion
	}

	internal class AxisPlacementRecord : EncodedRecord
	{
		internal AxisPlacementRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		/// <summary>
		/// These three properties test word 0 for 0, 1 and 2. Any other value makes all three
		/// false.
		/// </summary>
		internal bool IsAutomatic
		{
			get
			{
				return GetWord(0) == 0;
			}
		}
		internal bool IsDateAxis
		{
			get
			{
				return GetWord(0) == 1;
			}
		}
		internal bool IsTextAxis
		{
			get
			{
				return GetWord(0) == 2;
			}
		} 
		#endregion
	}

	internal class SeriesGroupRecord : EncodedRecord
	{
		internal SeriesGroupRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}
	}

	internal class GroupingRecord : SeriesGroupRecord
	{
		internal GroupingRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int Overlap
		{
			get
			{
				return GetWord(0);
			}
		}
		#endregion
	}

	internal class BarOverlapRecord : SeriesGroupRecord
	{
		internal BarOverlapRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int BarOverlap
		{
			get
			{
				// Read with GetShort, so negative overlaps come back signed, unlike the unsigned
				// GetWord fields.
				return GetShort(0);
			}
		}
		internal int SecondaryOverlap
		{
			get
			{
				return GetShort(2);

			}
		}
		internal int BarFlags
		{
			get
			{
				return GetWord(4);
			}
		}
		#endregion
	}

	internal class ExplosionRecord : SeriesGroupRecord
	{
		internal ExplosionRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int ExplosionPercent
		{
			get { return GetWord(0); }
		}
		#endregion
	}

	internal class PieGroupRecord : SeriesGroupRecord
	{
		internal PieGroupRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int FirstSliceAngle
		{
			get
			{
				return GetWord(0);
			}
		}
		internal int DonutRadius
		{
			get
			{
				return GetWord(2);
			}
		}
		internal int DonutFlags
		{
			get
			{
				return GetWord(4);
			}
		} 
		#endregion
	}

	internal class RadarRecord : SeriesGroupRecord
	{
		internal RadarRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

	}

	internal class BubbleRecord : SeriesGroupRecord
	{
		internal BubbleRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

		#region Properties
		internal int BubbleScale
		{
			get
			{
				return GetWord(0);
			}
		}
		internal int BubbleSizeMode
		{
			get
			{
				return GetWord(2);
			}
		}
		internal int BubbleFlags
		{
			get
			{
				return GetWord(4);
			}
		} 
		#endregion
	}

	internal class ScatterRecord : SeriesGroupRecord
	{
		internal ScatterRecord(int ARecordType, byte[] AData)
			:
			base(ARecordType, AData)
		{
		}

	}
}
