/*
 * Keeps a list of anchored drawing records and defines their base class. Each record is registered
 * with the sheet's axis list and with its row container on creation, and removed from both on
 * release. On save, the header is written first and then the payload from GetPayload, split
 * wherever a record boundary falls. ShiftPosition counts the same payload size when positions are
 * worked out. Protected helpers read 16-bit and 32-bit little-endian values from absolute
 * positions, with bounds checks and caps.
 */
using System.Collections.Generic;

namespace XlsRecords
{
	/// <summary>
	/// A list of records of this type. Notice that escher records can have multiple records of this type. 
	/// </summary>
	internal class AnchoredObjectList : GenericObjectList<AnchoredObject>
	{
		internal AnchoredObjectList()
		{
		}

		/// <summary> 
		/// Swaps 2 elements in the Array.
		/// </summary>
		internal void SwapItems(int aIndex, int bIndex)
		{
           // Swapping items breaks any sort order, so the list is marked unsorted.
           AnchoredObject t = items[aIndex];
			items[aIndex] = items[bIndex];
			items[bIndex] = t;
            isSorted = false;
		}

		internal int GetItemCount()
		{
			return items.Count;
		}

		internal AnchoredObject GetItem(int aIndex)
		{
			return this[aIndex];
		}

		/// <summary>
		/// Returns its argument unchanged, so an index in aFcl is an index into items.
		/// </summary>
		internal int ToIndex(int aFcl)
		{
			return aFcl;
		}
	}

	/// <summary>
	/// Escher drawing id blob record.
	/// </summary>
	internal abstract class AnchoredObject : EscherRecord
	{
		internal int FirstRow;
		internal int FirstCol;

		/// <summary>
		/// Must return at least fDataSize bytes, because WriteTo copies that many bytes out of it.
		/// </summary>
		internal abstract byte[] GetPayload(ChartBuildContext aContext);

		internal AnchoredObject(RecordHeader2 aHeader, DrawingParts aDocument, WorksheetParts aParent, ShapeContainer aEscherReader)
			: base(aHeader, aDocument, aParent, aEscherReader)
		{
			// Registers the record with the sheet's axis list and its row container; Release
			// undoes both.
			RegisterAnchored();
		}

		protected void RegisterAnchored()
		{
			if (fSheetParts.axisInfo != null) fSheetParts.axisInfo.Add(this);
			if (fParentContainer != null) ((RowShapeContainer)fParentContainer).RowRecord = this;
		}

		internal override void Release()
		{
			base.Release();
			
			if (fSheetParts.axisInfo != null) fSheetParts.axisInfo.Remove(this);
			if (fParentContainer != null) ((RowShapeContainer)fParentContainer).RowRecord = null;
		}

		/// <summary>
		/// The default reports no change and no deletion.
		/// </summary>
		internal virtual bool FixCellReference(bool aUpdateAlways, int aOldRow, int aOldCol, int aNewRow, int aNewCol, out bool oDeleted)
		{
			oDeleted = false;
			return false;
		}

		internal virtual bool TryContainsCell(int topRow, int bottomRow, int leftCol, int rightCol)
		{
			return false;
		}

		#region POIBlip

		internal virtual void ReadData(ChartBuildContext aContext)
		{
		}

		internal virtual void WriteData(ChartBuildContext aContext)
		{
		}

		/// <summary>
		/// Little-endian value, capped at aMax. Example: bytes 0x10, 0x02 give 528, or 500 when
		/// aMax is 500.
		/// </summary>
		private static int ReadCappedInt16(byte[] aBytes, int aStart, int aMax)
		{
			int Result = (aBytes[aStart] + (aBytes[aStart + 1] << 8));
			if (Result > aMax) return aMax;
			return Result;
		}

		private static uint ReadCappedUInt32(byte[] aBytes, int aStart, uint aMax)
		{
			// The sum is built in a long so that a top byte of 0x80 or more cannot overflow into a
			// negative int.
			long Result = (aBytes[aStart] + (aBytes[aStart + 1] << 8) + ((aBytes[aStart + 2]) << 16) + (((long)aBytes[aStart + 3] << 24)));
			if (Result > aMax) return aMax;
			return (uint)Result;
		}

		/// <summary>
		/// aOldPos is an absolute position, and the read starts at its offset from fDataPosition.
		/// The value is capped at the argument named aStartOffset.
		/// </summary>
		protected void ReadBoundedInt16(ref int oResult, byte[] aBytes, int aOldPos, int aStartOffset, int aMax)
		{
			// Positions before the data start leave oResult as it was.
			if (aOldPos < fDataPosition) return;
			// The read is skipped if its 2 bytes would pass aMax. Example: with fDataPosition 8
			// and aMax 6, position 10 reads bytes 2 and 3, and position 13 reads nothing.
			if (aOldPos - fDataPosition + 2 > aMax) return;

			oResult = ReadCappedInt16(aBytes, aOldPos - fDataPosition, aStartOffset);
		}

		protected void ReadBoundedUInt32(ref uint oResult, byte[] aBytes, int aOldPos, uint aStartOffset, int aMax)
		{
			if (aOldPos < fDataPosition) return;
			if (aOldPos - fDataPosition + 4 > aMax) return;

			oResult = ReadCappedUInt32(aBytes, aOldPos - fDataPosition, aStartOffset);
		}

		internal override void WriteTo(IBinaryWriter aWriter, RecordWriteContext aContext, ShapeContext breaks)
		{
			base.WriteTo(aWriter, aContext, breaks);

			byte[] b = GetPayload(aContext.fCurrentComponent);

			//The data is written in chunks: every time we cross the limit between two blocks, a new header is written.

			if (fDataSize > 0)
			{
				int remaining = fDataSize;

				// While the rest of the payload exceeds the space left before
				// breaks.GetRecordEnd(), each pass writes only as many bytes as fit before that
				// end.
				while (remaining > breaks.GetRecordEnd() - aWriter.Position)
				{
					int c = (int)(breaks.GetRecordEnd() - aWriter.Position);
					EscherRecord.CheckRecordBreak(aWriter, aContext, breaks);

					aWriter.Write(b, fDataSize - remaining, c);
					remaining -= c;
				}

				EscherRecord.CheckRecordBreak(aWriter, aContext, breaks);

				// Example: with 100 payload bytes and 30 bytes left, 30 are written first, and if
				// the next record can take them, the other 70 follow from offset 30.
				aWriter.Write(b, fDataSize - remaining, remaining);
			}
		}

		internal override long GetDataSize()
		{
			// The payload size is added to the base size.
			return base.GetDataSize() +  fDataSize;
		}

		internal override void ShiftPosition(ref int recordPos, ref int streamPos, ref int clientRecords, ShapeContext breaks, int aMaxRecordSize, int aMaxContinueSize)
		{
			base.ShiftPosition(ref recordPos, ref streamPos, ref clientRecords, breaks, aMaxRecordSize, aMaxContinueSize);
			
			// The payload is counted with the same record and continue size limits used elsewhere
			// in position shifting.
			EscherRecord.AddSplitData(ref recordPos, fDataSize, ref streamPos, breaks, aMaxRecordSize, aMaxContinueSize);

		}
		#endregion
	}

}
