/*
 * Builds the bytes of a string record for text of any length, splitting them into chunks of at
 * most 8223 bytes including each chunk's 4-byte header. The first chunk has id 519; each later
 * chunk has id 60 and begins with a copy of buffer[6] before its slice of the string bytes.
 * WriteChunks replays the headers stored in the chunks, and get_Length sums all chunk bytes
 * including the headers.
 */
using FlexCel.Core;
using System;
namespace XlsRecords
{
	internal class LongStringRecord
	{
		private byte[][] chunks;
		internal LongStringRecord(string text)
		{
			XlsString xlsString = new XlsString(ScopeKind.TwoByte, text.ToString(), null, false);
			// The first 4 bytes are left free for the header of the first chunk.
			byte[] buffer = new byte[xlsString.GetByteCount() + 4];
			xlsString.WriteTo(buffer, 4);
			int position = 8223;
			int chunkCount = 1;
			// Counts chunks: 8223 bytes for the first, then 8218 string bytes for each later one.
			// A 20000-byte buffer gives 3 chunks, of 8223, 8223 and 3564 bytes.
			while (position < buffer.Length)
			{
				position += 8218;
				chunkCount++;
			}
			this.chunks = new byte[chunkCount][];
			if (chunkCount == 1)
			{
				// A single chunk reuses the buffer directly and gets its header in place.
				this.chunks[0] = buffer;
				ByteBufferHelper.WriteUInt16(this.chunks[0], 0, 519);
				ByteBufferHelper.WriteUInt16(this.chunks[0], 2, this.chunks[0].Length - 4);
				return;
			}
			this.chunks[0] = new byte[8223];
			ByteBufferHelper.WriteUInt16(this.chunks[0], 0, 519);
			ByteBufferHelper.WriteUInt16(this.chunks[0], 2, this.chunks[0].Length - 4);
			System.Array.Copy(buffer, 4, this.chunks[0], 4, 8223 - 4);
			position = 8223;
			int chunkIndex = 1;
			while (position < buffer.Length)
			{
				// Room for the header, the repeated byte and the remaining string bytes, capped at
				// 8223.
				this.chunks[chunkIndex] = new byte[System.Math.Min(8223, buffer.Length - position + 4 + 1)];
				ByteBufferHelper.WriteUInt16(this.chunks[chunkIndex], 0, 60);
				ByteBufferHelper.WriteUInt16(this.chunks[chunkIndex], 2, this.chunks[chunkIndex].Length - 4);
				this.chunks[chunkIndex][4] = buffer[6];
				System.Array.Copy(buffer, position, this.chunks[chunkIndex], 5, this.chunks[chunkIndex].Length - 5);
				position += 8218;
				chunkIndex++;
			}
		}
		internal void WriteChunks(IBinaryWriter writer)
		{
			byte[][] allChunks = this.chunks;
			for (int i = 0; i < allChunks.Length; i++)
			{
				byte[] chunk = allChunks[i];
				// Rebuilds the id and size from the little-endian header bytes in the chunk.
				writer.WriteKeyedPair((ushort)(chunk[0] + (chunk[1] << 8)), (ushort)(chunk[2] + (chunk[3] << 8)));
				writer.Write(chunk, 4, chunk.Length - 4);
			}
		}
		internal void WriteBiff(BiffWriter writer)
		{
			// This format is written only when the string fits in one chunk; otherwise nothing is
			// written.
			if (this.chunks.Length != 1)
			{
				return;
			}
			writer.WriteByteValue(7);
			byte[] chunk = this.chunks[0];
			string text = string.Empty;
			long byteCount = 0L;
			XlsStringCodec.ReadXlsString(true, chunk, 4, false, 0L, ref text, ref byteCount);
			writer.WriteUnicodeString(text);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_Length()
		{
			int length = 0;
			byte[][] allChunks = this.chunks;
			for (int i = 0; i < allChunks.Length; i++)
			{
				byte[] chunk = allChunks[i];
				length += chunk.Length;
			}
			return length;
		}
	}
}
