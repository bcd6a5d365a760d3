/*
 * Parses the property table of a shape's OPT Escher record into a TShapeOptionList, lazily or once
 * the record is fully read. Simple properties keep their 4-byte value. Complex properties take
 * their bytes from the data that follows the table, in table order. Once parsed, the record is
 * added to the sheet's shape index by name. AddToShapeIndex adds it by id, and Release removes the
 * name entry. A copy drops the parsed list, re-parses and registers itself in its new sheet.
 */
using System;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// The properties of a shape (OPT record): 6 bytes for each property and the data of the complex ones after them.
	/// </summary>
	internal class EscherReader : GenericShapeRecord
	{
		private TShapeOptionList shapeOptions;

		internal EscherReader(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
			: base(id, drawings, sheetParts, parent)
		{
		}

		internal bool EndParse { get { return IsFullyRead(); } }

		internal void ProcessRecord(ref BiffRecord2 stm, ref int filepos, bool copy, bool isFirstRecord)
		{
			ReadRecord(ref stm, ref filepos, copy, isFirstRecord);
		}

		internal void FinishParse()
		{
			shapeOptions = new TShapeOptionList();
			// The first header word holds the version in its low 4 bits, so shifting them off
			// leaves the property count: for example, 0x0033 gives 3 properties, and complex data
			// starts at byte 18.
			int count = VersionAndInstance >> 4;
			int complexPos = count * 6;
			// The loop stops early when the data ends before the table does.
			for (int i = 0; i < count && i * 6 + 6 <= data.Length; i++)
			{
				int pid = ByteBufferHelper.ReadUInt16(data, i * 6);
				long op = ByteBufferHelper.ReadUInt32(data, i * 6 + 2);
				// The low 14 bits are the property id, and bit 0x8000 marks a complex property
				// whose op is the byte length of its data.
				TShapeOption key = (TShapeOption)(pid & 0x3FFF);
				if ((pid & 0x8000) == 0)
				{
					shapeOptions.Add(key, op);
					continue;
				}

				// The length is clamped to the bytes left: op 40 with 10 bytes remaining copies
				// 10, and none remaining copies 0.
				int len = (int)Math.Min(op, Math.Max(0, data.Length - complexPos));
				byte[] value = new byte[len];
				Array.Copy(data, complexPos, value, 0, len);
				complexPos += len;
				shapeOptions.Add(key, value);
			}
		}

		internal TShapeOptionList ShapeOptions
		{
			get
			{
				// The list is parsed on first access if OnFullyRead has not run yet.
				if (shapeOptions == null) FinishParse();
				return shapeOptions;
			}
		}

		internal string ShapeName
		{
			get
			{
				return ShapeOptions.AsUnicodeString(TShapeOption.wzName, null);
			}
		}

		/// <summary>Id of the shape these properties are for, or -1 if the shape has none yet.</summary>
		internal long ShapeId()
		{
			DrawingShape sp = fParentContainer == null ? null : fParentContainer.GetChild<DrawingShape>();
			if (sp == null) return -1;
			return sp.ShapeId;
		}

		internal int Row
		{
			get
			{
				RowShapeContainer c = fParentContainer as RowShapeContainer;
				if (c == null) return 0;
				return c.Row;
			}
		}

		/// <summary>Adds the shape to the index of shapes of the sheet.</summary>
		internal void AddToShapeIndex()
		{
			if (fSheetParts != null && fSheetParts.seriesInfo != null) fSheetParts.seriesInfo.AddById(this);
		}

		internal override void OnFullyRead()
		{
			FinishParse();
			if (fSheetParts != null && fSheetParts.seriesInfo != null) fSheetParts.seriesInfo.AddByName(this);
		}

		protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
		{
			EscherReader Result = (EscherReader)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
			// MemberwiseClone shares the source's option list, so it is cleared here and re-parsed
			// from the copy's own data.
			Result.shapeOptions = null;
			Result.AddToShapeIndex();
			Result.OnFullyRead();
			return Result;
		}

		internal override void Release()
		{
			base.Release();
			if (fSheetParts != null && fSheetParts.seriesInfo != null) fSheetParts.seriesInfo.RemoveByName(this);
		}
	}
}
