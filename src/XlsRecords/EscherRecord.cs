using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	/// <summary>
	/// An Escher (Office drawing) record: an 8 byte header, kept in the container that holds it.
	/// Data records and containers add what comes after the header.
	/// </summary>
	internal class EscherRecord : IComparable
	{
		internal const int HeaderSize = 8;

		protected RecordHeader2 Header;
		internal DrawingParts fDrawings;
		internal WorksheetParts fSheetParts;
		internal ShapeContainer fParentContainer;

		/// <summary>Size of the data after the header.</summary>
		internal int fDataSize;
		/// <summary>How much of the data is already loaded.</summary>
		internal int fDataPosition;

		internal EscherRecord(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
		{
			// The header bytes are cloned, so this record never shares the caller's header buffer.
			// With a null id, Header stays null and the data size stays 0.
			if (id != null) Header = new RecordHeader2((byte[])id.get_Data().Clone());
			fDrawings = drawings;
			fSheetParts = sheetParts;
			fParentContainer = parent;
			if (Header != null) fDataSize = (int)Header.get_Size();
			fDataPosition = 0;
		}

		#region Aliases
		internal DrawingParts Drawings { get { return fDrawings; } set { fDrawings = value; } }
		internal WorksheetParts SheetParts { get { return fSheetParts; } set { fSheetParts = value; } }
		internal ShapeContainer ParentContainer { get { return fParentContainer; } set { fParentContainer = value; } }
		internal int DataSize { get { return fDataSize; } }
		internal int DataPosition { get { return fDataPosition; } set { fDataPosition = value; } }

		/// <summary>Version and instance of the record, the first word of the header.</summary>
		internal int VersionAndInstance { get { return Header.GetRecordType(); } set { Header.SetRecordType(value); } }
		internal int Instance { get { return VersionAndInstance; } set { VersionAndInstance = value; } }

		internal ShapeContainer GetContainer()
		{
			return fParentContainer;
		}

		internal ShapeContainer GetParentContainer()
		{
			return fParentContainer;
		}
		#endregion

		#region Loading
		internal static bool IsContainer(int recordType)
		{
			// Containers have 0xF in the low 4 bits of the first header word; for example, 0x000F
			// is a container.
			return (recordType & 0xF) == 0xF;
		}

		/// <summary>True when all the data of the record is read.</summary>
		internal bool IsFullyRead()
		{
			// A record with zero data size counts as fully read from the start.
			return fDataPosition == fDataSize;
		}

		/// <summary>Called by the container once the record is fully read.</summary>
		internal virtual void OnFullyRead()
		{
		}

		internal virtual void ReadRecord(ref BiffRecord2 stm, ref int filepos, bool copy, bool isFirstRecord)
		{
		}

		internal virtual bool TryReadNext(ref WrapKind clientType)
		{
			return false;
		}

		internal virtual void ApplyProperties(ShapeProperties clientData, bool copied)
		{
			// The base record has no client data to apply, so reaching this throws.
			ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);
		}
		#endregion

		#region Copying
		internal static EscherRecord Clone(EscherRecord self, int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
		{
			// A record already copied in this copy operation is returned as is. A record reached
			// twice is then copied only once.
			if (self == null) return null;
			LinkedStorage storage = GetStorage(links);
			if (storage != null)
			{
				EscherRecord copied = storage.Find(self);
				if (copied != null) return copied;
			}
			return self.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
		}

		protected virtual EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
		{
			// MemberwiseClone shares reference fields, so the header gets its own buffer below.
			// The parent stays the source's parent unless the storage maps it.
			EscherRecord Result = (EscherRecord)MemberwiseClone();
			if (Header != null) Result.Header = new RecordHeader2((byte[])Header.get_Data().Clone());
			Result.fSheetParts = newSheetParts;
			Result.fDrawings = newDrawings;
			LinkedStorage storage = GetStorage(links);
			if (storage != null)
			{
				// The copy is registered before children are cloned, so they can find it. The
				// parent must have been copied first, or the copy keeps the source's parent.
				storage.Add(this, Result);
				EscherRecord newParent = storage.Find(fParentContainer);
				if (newParent != null) Result.fParentContainer = (ShapeContainer)newParent;
			}
			return Result;
		}

		/// <summary>The copies of the workbook the records are copied from.</summary>
		internal static LinkedStorage GetStorage(ObjectLinkInfo links)
		{
			// A storage exists only when copying from a source workbook.
			if (links == null || links.SourceWorkbook == null) return null;
			return links.GetLinkedStorage();
		}

		/// <summary>The copy made of this record in the last copy of the drawing, or null.</summary>
		internal EscherRecord CloneLinked(LinkedStorage storage)
		{
			if (storage == null) return null;
			return storage.Find(this);
		}

		internal virtual void Release()
		{
		}
		#endregion

		#region Saving
		internal virtual long GetDataSize()
		{
			return HeaderSize;
		}

		internal long GetSize()
		{
			return GetDataSize();
		}

		internal virtual void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
		{
			// The size field excludes the 8-byte header, while GetDataSize includes it.
			Header.SetSize(GetDataSize() - HeaderSize);
			CheckRecordBreak(writer, context, breaks);
			writer.Write(Header.get_Data(), HeaderSize);
		}

		/// <summary>
		/// Computes where the BIFF records holding the drawing break. The header of a record is never split.
		/// </summary>
		internal virtual void ShiftPosition(ref int recordPos, ref int streamPos, ref int clientRecords, ShapeContext breaks, int maxRecordSize, int maxContinueSize)
		{
			// If the 8 header bytes do not fit, the break is set at the current position and the
			// header starts the next record. For example, with a limit of 100 and recordPos 96:
			// 104 > 100, so the break is at 96 and recordPos becomes 8.
			if (recordPos + HeaderSize > breaks.MaxSize(maxRecordSize, maxContinueSize))
			{
				breaks.Add(recordPos, true);
				recordPos = 0;
			}
			recordPos += HeaderSize;
			streamPos += HeaderSize;
		}

		/// <summary>
		/// Adds data that can be split over several BIFF records.
		/// </summary>
		internal static void AddSplitData(ref int recordPos, int dataSize, ref int streamPos, ShapeContext breaks, int maxRecordSize, int maxContinueSize)
		{
			int max = breaks.MaxSize(maxRecordSize, maxContinueSize);
			// Example: limit 100, recordPos 90, dataSize 25. Ten bytes fill the record, a break
			// goes at 100, and recordPos ends at 15. The limit is read again after each break
			// because continue records may have another size.
			while (recordPos + dataSize > max)
			{
				int c = max - recordPos;
				dataSize -= c;
				streamPos += c;
				breaks.Add(max, true);
				recordPos = 0;
				max = breaks.MaxSize(maxRecordSize, maxContinueSize);
			}
			recordPos += dataSize;
			streamPos += dataSize;
		}

		/// <summary>
		/// Starts the next BIFF record when the writer is at the end of the current one.
		/// </summary>
		internal static void CheckRecordBreak(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
		{
			// With >=, the next header is written exactly when the current record is full.
			if (writer.Position >= breaks.GetRecordEnd()) breaks.WriteNextHeader(writer);
		}

		protected static void WriteSplit(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks, byte[] data, int count)
		{
			int remaining = count;
			// Writes up to each record end, then starts a new record. For example, 30 bytes with
			// 10 left in the record are written as 10, a header, then 20.
			while (remaining > breaks.GetRecordEnd() - writer.Position)
			{
				int c = (int)(breaks.GetRecordEnd() - writer.Position);
				CheckRecordBreak(writer, context, breaks);
				writer.Write(data, count - remaining, c);
				remaining -= c;
			}
			CheckRecordBreak(writer, context, breaks);
			writer.Write(data, count - remaining, remaining);
		}
		#endregion

		#region Ranges
		internal virtual void ApplyRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links, bool forced)
		{
		}

		internal virtual void ClearRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
		}

		internal virtual bool CanAutofitInRange(bool useInVmlDrawing, int topRow, int bottomRow, int leftCol, int rightCol, out bool visibleInRange)
		{
			visibleInRange = false;
			return false;
		}
		#endregion

		#region Search and compare
		internal virtual T0 GetChild<T0>() where T0 : EscherRecord
		{
			return null;
		}

		/// <summary>
		/// The shape container right below the patriarch that holds this record.
		/// </summary>
		internal EscherRecord GetTopContainer()
		{
			EscherRecord Result = this;
			while (Result.fParentContainer != null && Result.fParentContainer != fSheetParts.formatInfo) Result = Result.fParentContainer;
			return Result;
		}

		internal virtual int CompareTo(EscherRecord record)
		{
			// Orders by version and instance, then id, then data size. Records equal on these
			// three compare equal even if their bytes differ.
			int Result = VersionAndInstance.CompareTo(record.VersionAndInstance);
			if (Result != 0) return Result;
			Result = Header.get_Id().CompareTo(record.Header.get_Id());
			if (Result != 0) return Result;
			return fDataSize.CompareTo(record.fDataSize);
		}

		public int CompareTo(object obj)
		{
			return CompareTo((EscherRecord)obj);
		}
		#endregion
	}
}
