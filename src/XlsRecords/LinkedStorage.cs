using System.Collections.Generic;

namespace XlsRecords
{
	/// <summary>
	/// The copies made of the Escher records in a copy of drawings, so a record copied twice is copied once
	/// and the notes find the shapes copied with them.
	/// </summary>
	internal class LinkedStorage
	{
		private Dictionary<EscherRecord, EscherRecord> copies = new Dictionary<EscherRecord, EscherRecord>();

		/// <summary>Starts a new copy.</summary>
		internal void Reset()
		{
			// Clears the map in place.
			copies.Clear();
		}

		/// <summary>Forgets the copies once they are linked.</summary>
		internal void Clear()
		{
			// Replaces the map with a new one, so the capacity of the old entries is dropped too.
			copies = new Dictionary<EscherRecord, EscherRecord>();
		}

		internal void Add(EscherRecord original, EscherRecord copy)
		{
			// Copying the same original a second time replaces the first copy.
			copies[original] = copy;
		}

		internal EscherRecord Find(EscherRecord original)
		{
			EscherRecord Result;
			// A null or never-copied original gives null, so callers must handle a missing copy.
			if (original == null || !copies.TryGetValue(original, out Result)) return null;
			return Result;
		}
	}
}
