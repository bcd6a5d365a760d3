/*
 * Keeps the workbook's shared strings without duplicates: a dictionary maps each SharedString to
 * its one canonical instance, while Strings lists entries in load order, with repeats pointing to
 * the same instance, so a cell can resolve an index read from a file. Cells take references
 * through GetOrAdd, and RemoveUnused drops entries whose count has reached zero. Saving first
 * numbers the entries and sums their counts in PrepareForWrite, then writes the table record and
 * continuation data, then an extended index that samples every nStrings-th entry. GetTotalSize
 * measures the same layout without writing.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;
using System.Collections;

namespace XlsRecords
{
	internal class SharedStringTable
	{
		internal ObjectList ExtraRecords;

		private Dictionary<SharedString, SharedString> stringSet;
		internal List<SharedString> Strings;


        private static Dictionary<SharedString, SharedString> CreateDictionary()
        {
            return new Dictionary<SharedString, SharedString>();
        }

		internal SharedStringTable()
		{
			stringSet = CreateDictionary();
		}
		internal void Load(SstRecord a)
		{
			// Reading starts at byte 8, past the two 32-bit counts at the start of the record
			// data.
			int pos = 8;

			BiffRecord2 rec = a;
			stringSet = CreateDictionary();
			Strings = new List<SharedString>((int)a.Count);
		
			// The loop runs while the current record has bytes left or a continuation record
			// follows; SharedString advances rec and pos across record boundaries.
			while (rec.NextRecord != null || pos < rec.RecordLength())
			{
				SharedString sharedString = new SharedString(ref rec, ref pos);

				// A string read twice reuses the first instance, so Strings can hold one object at
				// several indices while the dictionary stays unique.
				if (!stringSet.ContainsKey(sharedString))
				{
					stringSet.Add(sharedString,sharedString);
					Strings.Add(sharedString);
				}
				else
				{
					Strings.Add(stringSet[sharedString]);
				}
			}

		}

		internal void AddLabel(LabelData a)
		{
			// Strings is null before Load and after ResetStrings, so it is created here when
			// needed.
			if (Strings == null) Strings = new List<SharedString>();
			SharedString sharedString = new SharedString(a.Text, a.Runs, false);
			if (stringSet.ContainsKey(sharedString))
			{
				Strings.Add(stringSet[sharedString]);
			}
			else
			{
				Strings.Add(sharedString);
				stringSet.Add(sharedString,sharedString);
			}
		}

		internal void ResetStrings()
		{
			Strings = null;
		}

		internal void Save(IBinaryWriter s, RecordWriteContext ms)
		{
			long fp = s.Position;

			// buf holds the record being built: bytes 0 to 1 hold id 252, bytes 2 to 3 the body
			// length filled in at the end, then the two counts, and strings from byte 12.
			byte[] buf = new byte[8227];
			ByteBufferHelper.WriteUInt16(buf, 0, 252);

			bool thisIsTheOriginalFile = ms.IsOriginalFile;
			uint unCount;
			IEnumerator<KeyValuePair<SharedString, SharedString>> enumerator;
			SharedString[] keyOrder;
			// Numbering has to happen before any string is written, so cells and WriteToSst see
			// the final indices.
			PrepareForWrite(thisIsTheOriginalFile, out unCount, out enumerator, out keyOrder);
			ByteBufferHelper.WriteUInt32(buf, 4, unCount);
			ByteBufferHelper.WriteUInt32(buf, 8, stringSet.Count);
    
			int length = 12;
			long pos = 0;

			// Both branches walk entries in the same order PrepareForWrite used to number them:
			// sorted for the original file, dictionary order otherwise.
			if (thisIsTheOriginalFile)
			{
				SharedString sharedString;
				for (int i = 0; i < keyOrder.Length; i++)
				{
					sharedString = keyOrder[i];
					sharedString.WriteToSst(s, buf, ref length, ref fp, ref pos);
				}
			}
			else
			{
				enumerator.Reset();
				while(enumerator.MoveNext())
				{
					SharedString sharedString = enumerator.Current.Key;
					sharedString.WriteToSst(s, buf, ref length, ref fp, ref pos);
				}
			}

			// The length leaves out the 4-byte header; the id and length are read back from buf as
			// little-endian 16-bit values for WriteKeyedPair, and the body follows.
			ByteBufferHelper.WriteUInt16(buf, 2, length - 4);
			s.WriteKeyedPair((ushort)(buf[0] + (buf[1] << 8)), (ushort)(buf[2] + (buf[3] << 8)));
			s.Write(buf, 4, length - 4);

			WriteExtendedIndex(s, thisIsTheOriginalFile);
		}

		internal void PrepareForWrite(bool thisIsTheOriginalFile, out uint unCount, out IEnumerator<KeyValuePair<SharedString, SharedString>> enumerator, out SharedString[] keyOrder)
		{
			unCount = 0;
			uint pos = 0;
			enumerator = null;
			keyOrder = null;
			if (thisIsTheOriginalFile)
			{
				keyOrder = new SharedString[stringSet.Count];
				stringSet.Keys.CopyTo(keyOrder, 0);
				// Sorting uses SharedString's own ordering; Save, WriteExtendedIndex and
				// StringsLength repeat it, so all of them see one order.
				Array.Sort(keyOrder);
				foreach (SharedString sharedString in keyOrder)
				{
					sharedString.Index = pos;
					// unCount is the sum of all reference counts; for example, two entries used by
					// 3 cells and 1 cell give 4.
					unCount += (uint)sharedString.RefCount();
					pos++;
				}
			}
			else
			{
				enumerator = stringSet.GetEnumerator();
				while (enumerator.MoveNext())
				{
					KeyValuePair<SharedString, SharedString> kv = enumerator.Current;
					SharedString sharedString = kv.Key;
					sharedString.Index = pos;
					unCount += (uint)sharedString.RefCount();
					pos++;
				}	
			}			
		}



		#region ExtSST
		internal void WriteExtendedIndex(IBinaryWriter s, bool thisIsTheOriginalFile)
		{
			// nStrings is the number of entries per bucket: Count/128 + 1, but at least 8. For
			// 2000 strings this gives 16 per bucket, (2000 - 1)/16 + 1 = 125 buckets, and a body
			// of 2 + 8 * 125 = 1002 bytes.
			ushort nStrings = (ushort)(stringSet.Count / 128 + 1);
			if (nStrings < 8) nStrings = 8;

			int numDsGroups = 0;
			if (stringSet.Count == 0) numDsGroups = 0;
			else numDsGroups = (stringSet.Count - 1) / nStrings + 1;

			s.WriteKeyedPair(255, (ushort)(2 + 8 * numDsGroups));

			s.WriteUInt16(nStrings);

			if (thisIsTheOriginalFile)
			{
				SharedString[] keyOrder = new SharedString[stringSet.Count];
				stringSet.Keys.CopyTo(keyOrder, 0);
				Array.Sort(keyOrder);
				
				// Only every nStrings-th sorted entry is recorded, as one 8-byte pair holding the
				// positions stored on it while the strings were written in Save.
				for(int i = 0; i < keyOrder.Length; i += nStrings)
				{
					SharedString sharedString = keyOrder[i];
					s.WriteUInt32((uint)sharedString.AbsolutePosition); //Absolute position.
					s.WriteUInt32((int)sharedString.SstOffset); //Offset within SST.
				}
			}
			else
			{
				IEnumerator numerator = stringSet.GetEnumerator();
				while (numerator.MoveNext())
				{
					KeyValuePair<SharedString, SharedString> kv = (KeyValuePair<SharedString, SharedString>)numerator.Current;
					SharedString sharedString =  kv.Key;
					s.WriteUInt32((uint)sharedString.AbsolutePosition); //Absolute position.
					s.WriteUInt32((int)sharedString.SstOffset); //Offset within SST.

					// Skips nStrings - 1 entries so that only the first entry of each bucket is
					// recorded. Running out of entries ends the record, since the bucket count
					// already covers a partial last bucket.
					for (int j = 0; j < nStrings - 1; j++)
					{
						if (!numerator.MoveNext())
						{
							return;
						}
					}			
				}
			}
		}
		#endregion

        /// <summary>
        /// New and existing entries both get one reference for the caller, who releases it on
        /// replacement or Release. When an equal entry already exists, the probe object is dropped.
        /// </summary>
        internal SharedString GetOrAdd(string st, TRTFRun[] rtfRuns)
        {
            if (stringSet == null) stringSet = CreateDictionary();
            SharedString res = new SharedString(st, rtfRuns, false);

            if (!stringSet.ContainsKey(res))
            {
                res.AddRef();
                stringSet.Add(res, res);
            }
            else
            {
                res = stringSet[res];
                res.AddRef();
            }

            return res;
        }

        internal void RemoveUnused()
        {
            List<SharedString> list = new List<SharedString>();
            // Entries are collected first and removed afterwards, because a Dictionary cannot
            // change while it is being enumerated. Strings is left as it is.
            foreach (KeyValuePair<SharedString, SharedString> kv in stringSet)
            {
                SharedString sharedString = kv.Key;
                if (sharedString.RefCount() <= 0) list.Add(sharedString);
            }

            for (int i = 0; i < list.Count; i++)
            {
                stringSet.Remove(list[i]);
            }
        }

        private long ExtendedIndexLength()
        {
            // Uses the same bucket math as WriteExtendedIndex plus a 4-byte record header; 13
            // buckets give 2 + 104 + 4 = 110 bytes.
            int nStrings = stringSet.Count / 128 + 1;
            if (nStrings < 8) nStrings = 8;

            int numDsGroups = 0;
            if (stringSet.Count == 0) numDsGroups = 0;
            else numDsGroups = (stringSet.Count - 1) / nStrings + 1;

            return 2 + 8 * numDsGroups + 4;
        }

        private long StringsLength(bool thisIsTheOriginalFile)
        {
            // Runs the same WriteToSst sequence with a null stream so only sizes are counted. nPos
            // collects flushed bytes, and the last partial buffer, header included, is added at
            // the end.
            long pos = 0;
            byte[] buf = new byte[8227];

            int length = 12;
            long nPos = 0;
            IEnumerator<KeyValuePair<SharedString, SharedString>> enumerator = null;
            SharedString[] keyOrder = null;
            if (thisIsTheOriginalFile)
            {
                keyOrder = new SharedString[stringSet.Count];
                stringSet.Keys.CopyTo(keyOrder, 0);
                Array.Sort(keyOrder);
                foreach (SharedString sharedString in keyOrder)
                {
                    sharedString.WriteToSst(null, buf, ref length, ref pos, ref nPos);
                }

            }
            else
            {
                enumerator = stringSet.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    enumerator.Current.Key.WriteToSst(null, buf, ref length, ref pos, ref nPos);
                }
            }

            nPos += length;
            return nPos;
        }

        /// <summary>
        /// Returns the size that this SST takes, including the continue records it needs.
        /// </summary>
        /// <returns></returns>
        internal long GetTotalSize(bool thisIsTheOriginalFile)
        {
            return StringsLength(thisIsTheOriginalFile) + ExtendedIndexLength();
        }


		internal int Count
		{
			get
			{
				// This counts unique entries, not positions in Strings.
				return stringSet.Count;
			}
		}
        internal SharedString this[SharedString se]
        {
            get
            {
                return stringSet[se];
            }
        }

        internal void AddExtraRecord(FormatItem a)
        {
            ObjectList.Add(ref ExtraRecords, a);
        }

	}

}
