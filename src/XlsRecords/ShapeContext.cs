using System;
using System.Collections.Generic;

namespace XlsRecords
{
	/// <summary>
	/// Where the Escher stream of a drawing breaks into BIFF records when it is saved: a record of its own
	/// (MSODRAWING) after a client record (OBJ, TXO), a CONTINUE record when the data does not fit.
	/// </summary>
	internal class ShapeContext
	{
		private readonly int recordId;
		private readonly int continueId;
		private readonly List<int> sizes = new List<int>();
		private readonly List<bool> continued = new List<bool>();
		private bool nextContinued;
		private int current = -1;
		private long recordEnd;

		internal ShapeContext(int aRecordId, int aContinueId, long aStartPosition)
		{
			recordId = aRecordId;
			continueId = aContinueId;
			recordEnd = aStartPosition;
		}

		/// <summary>Closes the BIFF record being filled. The next one is a CONTINUE if aContinued.</summary>
		internal void Add(int aSize, bool aContinued)
		{
			// Each size is stored with the flag given to the previous Add, so the first record is
			// never a CONTINUE; aContinued only sets the kind of the record that follows.
			sizes.Add(aSize);
			continued.Add(nextContinued);
			nextContinued = aContinued;
		}

		/// <summary>
		/// A CONTINUE record may have a different limit than the first record, so the room left
		/// depends on which kind comes next.
		/// </summary>
		internal int MaxSize(int maxRecordSize, int maxContinueSize)
		{
			return nextContinued ? maxContinueSize : maxRecordSize;
		}

		/// <summary>Stream position where the current BIFF record ends.</summary>
		internal long GetRecordEnd()
		{
			return recordEnd;
		}

		internal void WriteNextHeader(IBinaryWriter writer)
		{
			// Headers are written in the order sizes were added, one call per Add; a call past the
			// last size is an internal error.
			current++;
			if (current >= sizes.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInternal);
			writer.WriteKeyedPair((ushort)(continued[current] ? continueId : recordId), (ushort)sizes[current]);
			// The header is already written, so the record ends at the current position plus its
			// data size.
			recordEnd = writer.Position + sizes[current];
		}
	}
}
