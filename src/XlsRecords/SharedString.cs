using System;
using System.Text;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// A string of the shared string table (SST): the string itself, how many cells use it, and where it went
	/// when the table was last written (for the EXTSST index).
	/// </summary>
	internal class SharedString : IComparable
	{
		private const int ContinueRecordId = 60;
		private static long createdCount;

		private XlsString data;
		private int refCount;
		private long order;

		internal uint Index;
		internal long AbsolutePosition;
		internal long SstOffset;

		/// <summary>Reads a string of the SST record, going on in its CONTINUE records.</summary>
		internal SharedString(ref BiffRecord2 record, ref int position)
		{
			data = new XlsString(ScopeKind.String16Bit, ref record, ref position);
			order = System.Threading.Interlocked.Increment(ref createdCount);
		}

		internal SharedString(string text, TRTFRun[] runs, bool forceUnicode)
		{
			data = new XlsString(ScopeKind.String16Bit, text, runs, forceUnicode);
			order = System.Threading.Interlocked.Increment(ref createdCount);
		}

		internal string Text
		{
			get { return data.Text; }
		}

		internal XlsString Data
		{
			get { return data; }
		}

		/// <summary>The formatting runs as the file keeps them: first character and font, 2 bytes each.</summary>
		internal byte[] RichTextRuns
		{
			get { return data.RichTextRuns; }
		}

		#region Uses
		internal void AddRef()
		{
			refCount++;
		}

		internal void Release()
		{
			refCount--;
		}

		internal int RefCount()
		{
			return refCount;
		}
		#endregion

		#region Writing
		/// <summary>
		/// Adds the string to the SST being written in buf. A full record goes to the stream (when there is one)
		/// and the string goes on in a CONTINUE record. recordStart is the stream position of the record in buf,
		/// written the size of the records already out.
		/// </summary>
		internal void WriteToSst(IBinaryWriter writer, byte[] buf, ref int length, ref long recordStart, ref long written)
		{
			int charSize = data.GetCharSize();
			int headerSize = 3 + (data.HasRichText() ? 2 : 0) + (data.HasExtendedData() ? 4 : 0);
			if (length + headerSize + charSize > buf.Length) Flush(writer, buf, ref length, ref recordStart, ref written);

			AbsolutePosition = recordStart + length;
			SstOffset = length;

			ByteBufferHelper.WriteUInt16(buf, length, (ushort)data.Text.Length);
			buf[length + 2] = data.Flags;
			length += 3;
			if (data.HasRichText())
			{
				ByteBufferHelper.WriteUInt16(buf, length, (ushort)(data.RichTextRuns.Length / 4));
				length += 2;
			}
			if (data.HasExtendedData())
			{
				ByteBufferHelper.WriteUInt32(buf, length, (uint)data.ExtendedData.Length);
				length += 4;
			}

			byte[] chars;
			if (charSize == 1)
			{
				chars = new byte[data.Text.Length];
				XlsStringCodec.TryWriteLatin1(data.Text, chars, 0);
			}
			else chars = Encoding.Unicode.GetBytes(data.Text);

			int done = 0;
			while (done < chars.Length)
			{
				if (length + charSize > buf.Length)
				{
					Flush(writer, buf, ref length, ref recordStart, ref written);
					buf[length] = (byte)(charSize == 1 ? 0 : 1);
					length++;
				}
				int count = Math.Min(chars.Length - done, (buf.Length - length) / charSize * charSize);
				Array.Copy(chars, done, buf, length, count);
				length += count;
				done += count;
			}

			WriteBlocks(writer, buf, data.RichTextRuns, 4, ref length, ref recordStart, ref written);
			WriteBlocks(writer, buf, data.ExtendedData, 1, ref length, ref recordStart, ref written);
		}

		private static void WriteBlocks(IBinaryWriter writer, byte[] buf, byte[] blocks, int blockSize, ref int length, ref long recordStart, ref long written)
		{
			if (blocks == null) return;
			for (int i = 0; i < blocks.Length; i += blockSize)
			{
				if (length + blockSize > buf.Length) Flush(writer, buf, ref length, ref recordStart, ref written);
				Array.Copy(blocks, i, buf, length, blockSize);
				length += blockSize;
			}
		}

		/// <summary>Writes the full record in buf, and starts a CONTINUE record there.</summary>
		private static void Flush(IBinaryWriter writer, byte[] buf, ref int length, ref long recordStart, ref long written)
		{
			if (writer != null)
			{
				writer.WriteKeyedPair((ushort)(buf[0] + (buf[1] << 8)), (ushort)(length - 4));
				writer.Write(buf, 4, length - 4);
			}
			recordStart += length;
			written += length;
			ByteBufferHelper.WriteUInt16(buf, 0, ContinueRecordId);
			length = 4;
		}
		#endregion

		#region Comparing
		public override bool Equals(object obj)
		{
			SharedString other = obj as SharedString;
			return other != null && data.Equals(other.data);
		}

		public override int GetHashCode()
		{
			return data.GetHashCode();
		}

		/// <summary>Strings sort in the order they were read or added.</summary>
		public int CompareTo(object obj)
		{
			return order.CompareTo(((SharedString)obj).order);
		}
		#endregion
	}
}
