/*
 * Implements Excel's XOR scheme. The constructor derives a 16-bit key from the password bytes and
 * builds a 16-byte array: the password padded with FillChars, each byte xored with a key byte and
 * rotated. DecryptRange xors each byte with the array entry picked by its stream position modulo
 * 16 and then rotates it. ValidatePassword checks a password against the stored key and hash, and
 * BuildHeader writes them out as a FILEPASS record.
 */
using System;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	/// <summary>
	/// Excel's XOR obfuscation (FILEPASS type 0): a 16 bit key and password hash, and the 16 byte array the data is xored with.
	/// </summary>
	internal class XorEncryption : EncryptionProvider
	{
		/// <summary>
		/// There are 15 entries because a password is 1 to 15 bytes long. OrDefault never yields an
		/// empty string, so padding needs at most 15 bytes.
		/// </summary>
		private static readonly byte[] FillChars = { 0xBB, 0xFF, 0xFF, 0xBA, 0xFF, 0xFF, 0xB9, 0x80, 0x00, 0xBE, 0x0F, 0x00, 0xBF, 0x0F, 0x00 };

		private int key;
		private int hash;
		private byte[] xorArray;

		internal XorEncryption(int key, int hash, string password)
		{
			this.key = key;
			this.hash = hash;
			byte[] pass = PasswordBytes(OrDefault(password));
			// Here a password longer than 15 bytes throws, while ValidatePassword returns false
			// for the same input.
			if (pass.Length > 15) ErrorHandler.ThrowException(XlsErr.ErrPasswordTooLong);
			int passKey = GetKey(pass);

			xorArray = new byte[16];
			for (int i = 0; i < 16; i++)
			{
				int b = i < pass.Length ? pass[i] : FillChars[i - pass.Length];
				// Even positions are xored with the key's low byte and odd positions with its high
				// byte. For example, a key of 0x1234 xors position 0 with 0x34 and position 1 with
				// 0x12.
				b ^= i % 2 == 0 ? passKey & 0xFF : (passKey >> 8) & 0xFF;
				// This rotates the byte left by 2 within 8 bits. For example, 0x81 becomes 0x06.
				xorArray[i] = (byte)(((b << 2) | (b >> 6)) & 0xFF);
			}
		}

		private static string OrDefault(string password)
		{
			return string.IsNullOrEmpty(password) ? "VelvetSweatshop" : password; //Excel will get this password fine.
		}

		private static byte[] PasswordBytes(string password)
		{
			byte[] result = new byte[password.Length];
			for (int i = 0; i < password.Length; i++)
			{
				int c = password[i];
				// A char becomes its low byte, or its high byte when the low byte is zero. For
				// example, 0x41 gives 0x41 and 0x0100 gives 0x01.
				result[i] = (byte)((c & 0xFF) != 0 ? c & 0xFF : c >> 8);
			}
			return result;
		}

		private static int RotateLeft15(int value)
		{
			// This rotates within 15 bits. For example, 0x4000 becomes 0x0001.
			return ((value << 1) | (value >> 14)) & 0x7FFF;
		}

		private static int RotateLeft16(int value)
		{
			return ((value << 1) | (value >> 15)) & 0xFFFF;
		}

		private static int GetKey(byte[] pass)
		{
			if (pass.Length == 0) return 0;
			int result = 0;
			int keyBase = 0x8000;
			int keyEnd = 0xFFFF;
			for (int i = pass.Length - 1; i >= 0; i--)
			{
				// Only 7 bits of each byte are used, so the eighth pass of the inner loop never
				// adds to the result.
				int c = pass[i] & 0x7F;
				for (int bit = 0; bit < 8; bit++)
				{
					keyBase = RotateLeft16(keyBase);
					if ((keyBase & 1) != 0) keyBase ^= 0x1020;
					if ((c & 1) != 0) result ^= keyBase;
					c >>= 1;
					keyEnd = RotateLeft16(keyEnd);
					if ((keyEnd & 1) != 0) keyEnd ^= 0x1020;
				}
			}
			return (result ^ keyEnd) & 0xFFFF;
		}

		/// <summary>
		/// The 16 bit hash Excel keeps for a password (sheet and workbook protection, FILEPASS verifier).
		/// </summary>
		internal static int GetPasswordHash(string password)
		{
			// Unlike the constructor, this does not substitute the default password. An empty
			// string hashes to 0xCE4B, because the loop is skipped and the length is 0.
			return GetHash(PasswordBytes(password));
		}

		private static int GetHash(byte[] pass)
		{
			int result = 0;
			for (int i = pass.Length - 1; i >= 0; i--)
			{
				result = RotateLeft15(result) ^ pass[i];
			}
			result = RotateLeft15(result) ^ pass.Length;
			return result ^ 0xCE4B;
		}

		internal override bool ValidatePassword(string password)
		{
			byte[] pass = PasswordBytes(OrDefault(password));
			// The length check runs first, so GetKey and GetHash only ever see passwords of 15
			// bytes or fewer.
			return pass.Length <= 15 && GetKey(pass) == key && GetHash(pass) == hash;
		}

		internal override byte[] DecryptRange(byte[] data, long streamPos, int pos, int count, int keyLength)
		{
			// The input array stays unchanged. The copy differs only in the bytes from pos to pos
			// + count - 1.
			byte[] result = new byte[data.Length];
			Array.Copy(data, 0, result, 0, data.Length);
			// The starting index is streamPos + keyLength. For example, streamPos 20 with
			// keyLength 0 uses xorArray[4] for the first byte.
			long xorIndex = streamPos + keyLength;
			for (int i = pos; i < pos + count; i++)
			{
				int b = result[i] ^ xorArray[xorIndex % 16];
				result[i] = (byte)(((b << 3) | (b >> 5)) & 0xFF);
				xorIndex++;
			}
			return result;
		}

		internal override byte[] Decrypt(byte[] data, long streamPos, int pos, int count, int keyLength)
		{
			return DecryptRange(data, streamPos, pos, count, keyLength);
		}

		internal override ushort Decrypt(ushort value, long streamPos, int keyLength)
		{
			// The value is split into bytes in BitConverter's machine order, decrypted, and then
			// reassembled in that same order.
			byte[] buf = BitConverter.GetBytes(value);
			return BitConverter.ToUInt16(Decrypt(buf, streamPos, 0, buf.Length, keyLength), 0);
		}

		internal override uint Decrypt(uint value, long streamPos, int keyLength)
		{
			byte[] buf = BitConverter.GetBytes(value);
			return BitConverter.ToUInt32(Decrypt(buf, streamPos, 0, buf.Length, keyLength), 0);
		}

		internal override int GetHeaderSize()
		{
			return 10;
		}

		internal override byte[] BuildHeader()
		{
			byte[] result = new byte[GetHeaderSize()];
			// The record id is 47 and the data length is 6 (10 - 4), followed by type 0, the key
			// and the hash.
			ByteBufferHelper.WriteUInt16(result, 0, 47);
			ByteBufferHelper.WriteUInt16(result, 2, GetHeaderSize() - 4);
			ByteBufferHelper.WriteUInt16(result, 4, 0);
			ByteBufferHelper.WriteUInt16(result, 6, key);
			ByteBufferHelper.WriteUInt16(result, 8, hash);
			return result;
		}
	}
}
