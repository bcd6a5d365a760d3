using System;

namespace Support
{
	/// <summary>
	/// The MD5 block function, used by the RC4 encryption of xls files. The callers pad the 64 byte blocks themselves,
	/// so the hash is the state after the blocks, with no padding added here.
	/// </summary>
	internal sealed class BlockHasher : IDisposable
	{
		private static readonly int[] Shifts = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };
		private static readonly uint[] Sines = CreateSines();

		private uint a0, b0, c0, d0;

		internal BlockHasher()
		{
			Reset();
		}

		private static uint[] CreateSines()
		{
			uint[] result = new uint[64];
			// 64 round constants, each the integer part of |sin(i + 1)| times 2^32. They are
			// computed once for all instances.
			for (int i = 0; i < 64; i++) result[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
			return result;
		}

		private void Reset()
		{
			a0 = 0x67452301;
			b0 = 0xefcdab89;
			c0 = 0x98badcfe;
			d0 = 0x10325476;
		}

		/// <summary>
		/// The hash of one 64 byte block, starting from a new state.
		/// </summary>
		internal byte[] HashBlock(byte[] block)
		{
			Reset();
			// Exactly one block; bytes past 64 are not read.
			AddBlocks(block, 0, 64);
			return GetHash();
		}

		/// <summary>
		/// Adds count bytes (a multiple of 64) of data, from offset, to the hash.
		/// </summary>
		internal void AddBlocks(byte[] data, int offset, int count)
		{
			uint[] m = new uint[16];
			// Only whole 64 byte blocks are processed; a shorter remainder is ignored.
			for (int block = offset; block + 64 <= offset + count; block += 64)
			{
				// Words are read in the machine's byte order, as BitConverter does.
				for (int i = 0; i < 16; i++) m[i] = BitConverter.ToUInt32(data, block + i * 4);
				uint a = a0, b = b0, c = c0, d = d0;
				for (int i = 0; i < 64; i++)
				{
					uint f;
					int g;
					// Each 16-step round has its own mixing function and word order. At i = 17 the
					// word is (5·17 + 1) % 16 = 6.
					if (i < 16) { f = (b & c) | (~b & d); g = i; }
					else if (i < 32) { f = (d & b) | (~d & c); g = (5 * i + 1) % 16; }
					else if (i < 48) { f = b ^ c ^ d; g = (3 * i + 5) % 16; }
					else { f = c ^ (b | ~d); g = (7 * i) % 16; }
					f = f + a + Sines[i] + m[g];
					a = d;
					d = c;
					c = b;
					// Takes the round's four shifts in turn, so i = 17 uses Shifts[4 + 1] = 9. s
					// stays between 4 and 23, so the rotation below never shifts by 32.
					int s = Shifts[(i / 16) * 4 + i % 4];
					b = b + ((f << s) | (f >> (32 - s)));
				}
				// Adding onto the previous state chains the blocks together.
				a0 += a;
				b0 += b;
				c0 += c;
				d0 += d;
			}
		}

		/// <summary>
		/// The 16 bytes of the hash of the data added.
		/// </summary>
		internal byte[] GetHash()
		{
			byte[] result = new byte[16];
			// The output bytes also follow BitConverter's byte order.
			Array.Copy(BitConverter.GetBytes(a0), 0, result, 0, 4);
			Array.Copy(BitConverter.GetBytes(b0), 0, result, 4, 4);
			Array.Copy(BitConverter.GetBytes(c0), 0, result, 8, 4);
			Array.Copy(BitConverter.GetBytes(d0), 0, result, 12, 4);
			return result;
		}

		public void Dispose()
		{
		}
	}
}
