/*
 * Holds a workbook theme both as raw record bytes and as a parsed TTheme, and converts one into
 * the other on demand. On reading, bytes from continuation records are merged into RawData, and
 * everything after a 16-byte header is parsed by a ThemeParser that receives this record. On
 * writing, RawData is built from the theme if missing. It is then split into a first record of up
 * to 8223 bytes and continuation records of up to 8211 bytes each. A null RawData means nothing is
 * written.
 */
using System;
using System.Linq;

using FlexCel.Core;
using System.IO;
using FlexCel.XlsAdapter;
using Support;



namespace XlsRecords
{
	#region Interface
	internal class ThemeRecord : BiffRecord
	{
		#region Variables
		internal ObjectList FillStyles, LineStyles, EffectStyles, BackgroundFillStyles, MajorFonts, MinorFonts;
		internal byte[] RawData;	//a copy is kept to be able to optimize parsing.
		internal FlexCel.Core.TTheme Theme;
		RawRecord continueChain;
		#endregion

		#region Constructors
		internal ThemeRecord()
		{
			Theme = new TTheme();
		}

		/// <summary>
		/// Theme stays null until LoadTheme runs, so a caller must load before reading Theme.
		/// </summary>
		internal ThemeRecord(byte[] data)
		{
			Theme = null; //not yet parsed
			RawData = data;
		}
		#endregion

		#region BIFF methods
		/// <summary>
		/// Used by Clone: the theme and the bytes are copied, and each list goes through
		/// ObjectList.Clone.
		/// </summary>
		private ThemeRecord(TTheme theme, byte[] data, ObjectList fillStyles, ObjectList lineStyles, ObjectList effectStyles, ObjectList backgroundFillStyles, ObjectList majorFonts, ObjectList minorFonts)
		{
			if (theme == null)
				Theme = null;
			else
				Theme = theme.Clone();

			if (data == null)
				RawData = null;
			else
				RawData = (byte[])data.Clone();

			this.FillStyles = ObjectList.Clone(fillStyles);
			this.LineStyles = ObjectList.Clone(lineStyles);
			this.EffectStyles = ObjectList.Clone(effectStyles);
			this.BackgroundFillStyles = ObjectList.Clone(backgroundFillStyles);
			this.MajorFonts = ObjectList.Clone(majorFonts);
			this.MinorFonts = ObjectList.Clone(minorFonts);
		}

		#region Copying & Exchanging

		internal override void SetContinuation(RawRecord value)
		{
			continueChain = value;
		}

		internal void LoadTheme()
		{
			Theme = new TTheme();
			// Bytes 12 to 15 of the 16-byte header hold the version; shorter data keeps the
			// default.
			if (RawData != null && RawData.Length >= 16)
				Theme.ThemeVersion = (int)ByteBufferHelper.ReadUInt32(RawData, 12);

			CoalesceContinueData();

			// The chain is dropped after merging so that a second call does not append the same
			// data again.
			continueChain = null;
			if (RawData != null && RawData.Length > 16)
			{
				using (MemoryStream ms = new MemoryStream(RawData, 16, RawData.Length - 16))
				{
					using (WorkbookReader xls = new WorkbookReader(ms, false, null, string.Empty, TExcelFileErrorActions.All, false))
					{
						ThemeParser cl = new ThemeParser(xls, null, null, null);
						cl.Parse(this);
					}
				}
			}
		}

		/// <summary>
		/// Each continuation record starts with a 12-byte prefix that is skipped, and one shorter
		/// than 12 bytes throws. A 5000-byte record followed by continuations of 8223 and 112 bytes
		/// grows to 5000 + 8211 + 100 = 13311 bytes.
		/// </summary>
		private void CoalesceContinueData()
		{
			RawRecord val = continueChain;
			int res = 0;
			while (val != null)
			{
				if (!(val.Data.Length >= 12)) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid); 
				res += val.Data.Length - 12;
				val = val.NextRecord as RawRecord;
			}
			// With no continuation bytes, RawData is left as it is and no copy is made.
			if (res == 0) return;

			byte[] newData = new byte[RawData.Length + res];
			Array.Copy(RawData, 0, newData, 0, RawData.Length);
			val = continueChain;
			int offset = RawData.Length;
			while (val != null)
			{
				Array.Copy(val.Data, 12, newData, offset, val.Data.Length - 12);
				offset += val.Data.Length - 12;
				val = val.NextRecord as RawRecord;
			}

			RawData = newData;
		}

		protected override BiffRecord Clone(ObjectLinkInfo cloneOptions)
		{
			return new ThemeRecord(this.Theme, this.RawData, this.FillStyles, this.LineStyles, this.EffectStyles, this.BackgroundFillStyles, this.MajorFonts, this.MinorFonts);
		}
		#endregion

		#region IBiffWriter methods
		/// <summary>
		/// Counts the continuation records needed beyond the first 8223 bytes, at 8211 bytes each.
		/// For 20000 bytes, 11777 remain, giving (11776 / 8211) + 1 = 2 records.
		/// </summary>
		internal int GetContinueCount()
		{
			int len = RawData.Length;
			if (len <= 8223) return 0;
			len -= 8223;
			return (len - 1) / (2041 + 6170) + 1;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			if (RawData == null) return;

			// The first record carries at most 8223 bytes; the rest go into continuation records,
			// each with the 12-byte prefix that CoalesceContinueData strips on reading.
			ushort toWrite = (ushort)Math.Min(RawData.Length, 8223);
			writer.WriteKeyedPair(0x0896, toWrite);
			writer.Write(RawData, toWrite);
			int remaining = RawData.Length - 8223;
			int offset = toWrite;
			while (remaining > 0)
			{
				toWrite = (ushort)Math.Min(remaining, 2041 + 6170);
				writer.WriteKeyedPair(0x087F, (ushort)(toWrite + 12));
				writer.WriteUInt16(0x087F);

				writer.Write(new byte[10], 10);

				writer.Write(RawData, offset, toWrite);
				remaining -= toWrite;
				offset += toWrite;
			}

		}

		internal override int GetRecordSize()
		{
			// Each continuation adds 16 bytes: a 4-byte record header plus the 12-byte prefix.
			if (RawData != null)
				return GetDataSize() + 4 + 16 * GetContinueCount();

			return 0;
		}


		internal override int GetDataSize()
		{
			if (RawData != null)
				return RawData.Length;
			return 0;
		}

		internal void BuildRawData(SheetHost host)
		{
			// Existing bytes are kept unchanged, and a standard theme produces none, so nothing is
			// written for it.
			if (RawData != null) return;

			if (Theme.IsStandard) return;

			using (MemoryStream ms = new MemoryStream())
			{
				using (ZipPackageWriter bw = new ZipPackageWriter(ms, true))
				{
					ThemeWriter tr = new ThemeWriter(bw, null, host);
					tr.WriteHeaders();
					tr.WriteBaseTheme();
					tr.WriteExtraInfo(true);
				}

				if (SystemUtils.IsMono())
				{
					byte[] tempData = ms.ToArray();
					RawData = new byte[tempData.Length + 16];
					// Only the first two bytes of the 16-byte header are set, to the record id;
					// the rest stay zero.
					ByteBufferHelper.WriteUInt16(RawData, 0, 0x0896);
					Array.Copy(tempData, 0, RawData, 16, tempData.Length);
					ms.Read(RawData, 16, (int)ms.Length);
				}
				else
				{
					RawData = new byte[ms.Length + 16];
					ByteBufferHelper.WriteUInt16(RawData, 0, 0x0896);
					ms.Position = 0;
					ms.Read(RawData, 16, (int)ms.Length);
				}
			}
		}

		#endregion
		#endregion

		#region Properties

		#region Record Properties

		internal override int GetRecordId()
		{
			return 0x0896;
		}
		#endregion

		#endregion

		#region Methods
		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.Theme = this;
		}


		internal void AddFillStyle(FormatItem value)
		{
			ObjectList.Add(ref FillStyles, value);
		}

		internal void AddLineStyle(FormatItem value)
		{
			ObjectList.Add(ref LineStyles, value);
		}

		internal void AddEffectStyle(FormatItem value)
		{
			ObjectList.Add(ref EffectStyles, value);
		}

		internal void AddBackgroundFillStyle(FormatItem value)
		{
			ObjectList.Add(ref BackgroundFillStyles, value);
		}

		/// <summary>
		/// Fonts are sorted by comparing against the scheme's major and minor fonts, and any other
		/// value throws an internal error.
		/// </summary>
		internal void AddFontItem(TThemeFont fe, FormatItem value)
		{
			if (fe == Theme.Elements.FontScheme.MajorFont)
				ObjectList.Add(ref MajorFonts, value);
			else if (fe == Theme.Elements.FontScheme.MinorFont)
				ObjectList.Add(ref MinorFonts, value);
			else
				ErrorHandler.ThrowException(XlsErr.ErrInternal);
		}

		/// <summary>
		/// Dropping RawData lets BuildRawData rebuild it from Theme before the next write.
		/// </summary>
		internal void ClearTheme()
		{
			Theme.ThemeVersion = 0;
			RawData = null;
		}
		#endregion
	}
	#endregion
}
