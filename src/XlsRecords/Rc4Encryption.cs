/*
 * Implements RC4 stream encryption over a byte stream with a fresh key for every 1024-byte block.
 * InitCryptState mixes a password of at most 15 characters with a 16-byte salt into keyHash.
 * CreateKeyEncryption then hashes the first 5 bytes of keyHash with a block number and feeds the
 * result to InitRC4. A reader must call ValidatePassword before decrypting, because that call sets
 * keyHash; the encrypting constructor sets it itself. currentBlock and lastStreamPos track where
 * the running keystream stands, so consecutive calls continue it rather than restarting. Because
 * RC4 is an XOR, the same decrypt path also encrypts.
 */
using System;
using XlsRecords;
using FlexCel.XlsAdapter;
using System.IO;
using System.Security.Cryptography;

#pragma warning disable 1591

namespace XlsRecords
{
	/// <summary>
	/// Base class for encrypted streams.
	/// </summary>
	internal abstract class EncryptionProvider
	{
		protected EncryptionProvider() { }

		#region Abstract Methods

		internal abstract bool ValidatePassword(string password);
		/// <summary>
		/// The RC4 implementation ignores keyLength. streamPos is the stream offset of data[pos].
		/// </summary>
		internal abstract byte[] DecryptRange(byte[] data, long streamPos, int pos, int count, int keyLength);
		internal abstract byte[] Decrypt(byte[] data, long streamPos, int pos, int count, int keyLength);
		internal abstract ushort Decrypt(ushort value, long streamPos, int keyLength);
		internal abstract uint Decrypt(uint value, long streamPos, int keyLength);
		internal abstract byte[] BuildHeader();
		internal abstract int GetHeaderSize();
		#endregion
	}

	internal class Rc4Encryption : EncryptionProvider
	{
		//Use a state array to encrypt/decrypt
		private byte[] rc4State;
		/// <summary>
		/// rc4I and rc4J are the two generator indexes; InitRC4 resets them to 0 each time a key is
		/// loaded.
		/// </summary>
		private int rc4I;
		private int rc4J;
		/// <summary>
		/// Starts at -1, so the first seek always loads a block key even for position 0.
		/// CreateKeyEncryption calls in VerifyPassword and FinalizeHash leave it at -1 for that
		/// reason.
		/// </summary>
		private int currentBlock;
		/// <summary>
		/// Stream offset just past the last byte processed, used to skip keystream when moving
		/// forward inside the same block.
		/// </summary>
		private long lastStreamPos;
		/// <summary>
		/// Null until InitCryptState runs; CreateKeyEncryption copies its first 5 bytes.
		/// </summary>
		private byte[] keyHash;
		//Encryption stuff
		private byte[] cryptSalt;
		/// <summary>
		/// Stored as-is in the header. When writing, random bytes serve directly as the encrypted
		/// verifier.
		/// </summary>
		private byte[] cryptVerifier;
		private byte[] cryptVerifierHash;

		private Rc4Encryption()
			: base()
		{
			rc4State = new byte[256];
			currentBlock = -1;
			lastStreamPos = 0;
		}
		/// <summary>
		/// Use this constructor to create a decryption stream.
		/// </summary>
		/// <param name="salt"></param>
		/// <param name="encryptedVerifier"></param>
		/// <param name="encryptedVerifierHash"></param>
		internal Rc4Encryption(byte[] salt, byte[] encryptedVerifier, byte[] encryptedVerifierHash) : this()
		{
			cryptSalt = salt;
			cryptVerifier = encryptedVerifier;
			cryptVerifierHash = encryptedVerifierHash;
		}

		/// <summary>
		/// Besides the check, this leaves keyHash derived from the given password, even when the
		/// result is false.
		/// </summary>
		internal override bool ValidatePassword(string password)
		{
			if (password.Length == 0) password = "VelvetSweatshop"; //Excel will get this password fine.
			return VerifyPassword(password, cryptSalt, cryptVerifier, cryptVerifierHash);
		}

		/// <summary>
		/// Use this constructor to create an encrypting stream.
		/// </summary>
		/// <param name="password"></param>
		/// <param name="fixedSeed"></param>
		internal Rc4Encryption(string password, bool fixedSeed)
			: this()
		{
			// When fixedSeed is false, r stays null and FillRandom uses the cryptographic
			// generator instead.
			Random r = null;
			if (fixedSeed) r = new Random(76); //deterministic.

			cryptSalt = new byte[16];
			FillRandom(cryptSalt, r);

			cryptVerifier = new byte[16];
			FillRandom(cryptVerifier, r);

			//H0
			InitCryptState(password, cryptSalt);
			// The RC4 state is left mid-keystream here, but currentBlock is still -1, so the first
			// DecryptRange reloads the block-0 key.
			cryptVerifierHash = FinalizeHash(cryptVerifier);
		}

		/// <summary>
		/// Next(256) returns 0 to 255, so every byte value can occur.
		/// </summary>
		private static void FillRandom(byte[] data, Random seeded)
		{
			if (seeded != null)
			{
				for (int i = 0; i < data.Length; i++)
					data[i] = (byte)seeded.Next(256);
				return;
			}

			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(data);
			}
		}

		internal override byte[] DecryptRange(byte[] buf, long streamPos, int pos, int count, int keyLength)
		{
			// Only the range pos..pos+count is copied and processed; all other bytes of the result
			// stay zero.
			byte[] cbuf = new byte[buf.Length];

			SeekBlockForCrypt(streamPos);

			Array.Copy(buf, pos, cbuf, pos, count);
			int p = pos;
			long sp = streamPos;
			int cc = count;

			// Loops until the block holding the range end is loaded. Example: streamPos 1000 with
			// count 100 processes 24 bytes under the block-0 key, loads the block-1 key, then
			// processes the remaining 76.
			while (currentBlock != (sp + cc) / 1024)
			{
				// Bytes left before the next 1024-byte boundary.
				int toCrypt = 1024 - (int)(sp % 1024);
				CryptBytes(cbuf, p, toCrypt);
				p += toCrypt;
				sp += toCrypt;
				cc -= toCrypt;

				currentBlock++;
				CreateKeyEncryption((uint)currentBlock, keyHash);
			}
			CryptBytes(cbuf, p, cc);
			// A range ending exactly on a boundary leaves the next block's key loaded at offset 0,
			// consistent with this position.
			lastStreamPos = streamPos + count;
			return cbuf;
		}

		/// <summary>
		/// XOR with the same keystream undoes itself, so decryption and encryption share the same
		/// code.
		/// </summary>
		internal override byte[] Decrypt(byte[] buf, long streamPos, int pos, int count, int keyLength)
		{
			return this.DecryptRange(buf, streamPos, pos, count, keyLength); //the same.
		}

		internal override int GetHeaderSize()
		{
			return 58;
		}

		internal override byte[] BuildHeader()
		{
			byte[] ret = new byte[GetHeaderSize()];
			// Layout: three uint16 at 0, 2 and 4 (the second is 58 - 4 = 54), two more at 6 and 8,
			// then salt at 10, verifier at 26 and verifier hash at 42, each 16 bytes, ending at
			// 58.
			ByteBufferHelper.WriteUInt16(ret, 0, 47);
			ByteBufferHelper.WriteUInt16(ret, 2, GetHeaderSize() - 4);
			ByteBufferHelper.WriteUInt16(ret, 4, 1);

			ByteBufferHelper.WriteUInt16(ret, 6, 1);
			ByteBufferHelper.WriteUInt16(ret, 8, 1);

			//Salt
			Array.Copy(cryptSalt, 0, ret, 10, 16);

			//Encrypted Verifier
			Array.Copy(cryptVerifier, 0, ret, 26, 16);

			//Encrypted Verifier Hash
			Array.Copy(cryptVerifierHash, 0, ret, 42, 16);

			return ret;
		}

		internal override ushort Decrypt(ushort value, long streamPos, int keyLength)
		{
			byte[] buf = BitConverter.GetBytes(value);
			// The value's bytes are processed as if they sat at streamPos in the stream.
			return BitConverter.ToUInt16(Decrypt(buf, streamPos, 0, buf.Length, keyLength), 0);
		}

		internal override uint Decrypt(uint value, long streamPos, int keyLength)
		{
			byte[] buf = BitConverter.GetBytes(value);
			return (uint)ByteBufferHelper.ReadUInt32(Decrypt(buf, streamPos, 0, buf.Length, keyLength), 0);
		}

		private void SeekBlockForCrypt(long newPos)
		{
			// Within the same block, advancing from lastStreamPos needs only delta discarded
			// keystream bytes.
			int delta = (int)(newPos - lastStreamPos);

			int newBlock = (int)(newPos / 1024);
			if (newBlock != currentBlock)
			{
				currentBlock = newBlock;
				CreateKeyEncryption((uint)newBlock, keyHash);

				// After loading a new key, the keystream starts at the block's start. Example:
				// newPos 2100 gives block 2 and discards 2100 % 1024 = 52 bytes.
				delta = (int)(newPos % 1024);
			}
			CryptBytes(null, 0, delta);
		}


		private static byte[] CreatePasswordKey(string password)
		{
			// Fifteen UTF-16 characters fill 30 bytes, so the 0x80 marker and the bit count 15 <<
			// 4 = 240 both fit one block.
			if (password.Length > 15) { ErrorHandler.ThrowException(XlsErr.ErrPasswordTooLong); }

			byte[] Key = new byte[64];
			System.Text.Encoding.Unicode.GetBytes(password, 0, password.Length, Key, 0);
			// The data forms a single 64-byte hash block: 0x80 follows the data, and the data
			// length in bits (2 bytes × 8 per character) sits at offset 56.
			Key[2 * password.Length] = 0x80;
			Key[56] = (byte)(password.Length << 4);
			return Key;
		}

		private void CreateKeyEncryption(uint BlockNum, byte[] innerHash)
		{
			byte[] Key = new byte[64];

			Array.Copy(innerHash, 0, Key, 0, 5);
			// 5 hash bytes plus a 4-byte block number make 9 bytes, hence 0x80 at 9 and 72 bits at
			// offset 56.
			ByteBufferHelper.WriteUInt32(Key, 5, BlockNum);
			Key[9] = 0x80;
			Key[56] = 9 * 8;

			using (Support.BlockHasher sha = new Support.BlockHasher())
			{
				byte[] newKey = sha.HashBlock(Key);
				InitRC4(newKey);
			}
		}

		/// <summary>
		/// Creates a new RC4 state to generate EncState
		/// </summary>
		/// <param name="password"></param>
		/// <param name="salt"></param>
		private void InitCryptState(string password, byte[] salt)
		{
			//Step 1
			byte[] Key = CreatePasswordKey(password);

			//Step 2
			byte[] innerHash = null;

			using (Support.BlockHasher sha = new Support.BlockHasher())
			{
				innerHash = sha.HashBlock(Key); //Iteration 0
			}
			//Step 3
			int iter = 0;
			int hashPos = 0;
			int toCopy = 5;
			using (Support.BlockHasher sha = new Support.BlockHasher())
			{
				while (iter != 16)
				{
					// The message is 16 repeats of 5 hash bytes plus 16 salt bytes, 336 bytes in
					// all, streamed through 64-byte blocks. Only a 5-byte hash chunk ever crosses
					// a block edge (63+1, 62+2, 61+3, 60+4, 59+5); the split chunk's remainder
					// starts the next block.
					if (64 - iter < 5) toCopy = 64 - iter;
					Array.Copy(innerHash, hashPos, Key, iter, toCopy);
					iter += toCopy;
					if (iter == 64)
					{
						sha.AddBlocks(Key, 0, 64);
						hashPos = toCopy;
						toCopy = 5 - toCopy;
						iter = 0;
					}
					else
					{
						hashPos = 0;
						toCopy = 5;
						Array.Copy(salt, 0, Key, iter, 16);
						iter += 16;
					}
				}
				// 336 = 5 × 64 + 16, so the last block holds 16 salt bytes. Its bit length, 2688 =
				// 10 × 256 + 128, is written as bytes 128 and 10.
				Key[16] = 0x80;
				for (int i = 17; i < 64; i++) Key[i] = 0;
				Key[56] = 128;
				Key[57] = 10;
				sha.AddBlocks(Key, 0, 64);
				keyHash = sha.GetHash(); //Final hash.
			}
		}

		private bool VerifyPassword(string password, byte[] salt, byte[] encryptedVerifier, byte[] verifier)
		{
			InitCryptState(password, salt);

			//Step 1
			CreateKeyEncryption(0, keyHash);

			//Step 2
			byte[] key = new byte[64];
			Array.Copy(encryptedVerifier, 0, key, 0, 16);
			// Keystream bytes 0-15 of block 0 decrypt the verifier, and bytes 16-31 then decrypt
			// its hash, so these two steps must stay in this order.
			CryptBytes(key, 0, 16);

			//Step 3
			byte[] verifierHash = new byte[16];
			Array.Copy(verifier, 0, verifierHash, 0, 16);
			CryptBytes(verifierHash, 0, 16);

			//Step4
			key[16] = 0x80;
			for (int i = 17; i < 64; i++) key[i] = 0;
			// The 16-byte verifier is padded as one block of 128 bits. The check fails at the
			// first of 16 bytes that differs.
			key[56] = 128;

			using (Support.BlockHasher sha = new Support.BlockHasher())
			{
				byte[] hash = sha.HashBlock(key);
				for (int i = 0; i < 16; i++)
				{
					if (hash[i] != verifierHash[i]) return false;
				}
			}

			return true;
		}

		private byte[] FinalizeHash(byte[] hash)
		{
			CreateKeyEncryption(0, keyHash);

			byte[] Key = new byte[64];
			Array.Copy(hash, 0, Key, 0, 16);
			// Mirrors VerifyPassword: keystream bytes 0-15 turn the random verifier into the value
			// whose hash is stored, and bytes 16-31 then encrypt that hash.
			CryptBytes(Key, 0, 16);

			Key[16] = 0x80;
			for (int i = 17; i < 64; i++) Key[i] = 0;
			Key[56] = 128;
			using (Support.BlockHasher sha = new Support.BlockHasher())
			{
				byte[] newHash = sha.HashBlock(Key);

				CryptBytes(newHash, 0, 16);
				return newHash;
			}
		}

		private void InitRC4(byte[] Key)
		{
			int i;

			for (i = 0; i < rc4State.Length; i++) rc4State[i] = (byte)i;

			rc4I = 0;
			rc4J = 0;

			int Index2 = 0;

			for (i = 0; i < rc4State.Length; i++)
			{
				// Standard RC4 key schedule, cycling through the key bytes with i mod Key.Length.
				Index2 = (Key[i % Key.Length] + rc4State[i] + Index2) % rc4State.Length;

				//swap i and Index2;
				byte c = rc4State[i];
				rc4State[i] = rc4State[Index2];
				rc4State[Index2] = c;
			}
		}

		private void CryptBytes(byte[] buf, int start, int count)
		{
			// A null buf only advances the keystream, which SeekBlockForCrypt uses to skip bytes.
			for (int i = start; i < start + count; i++)
			{
				rc4I = (rc4I + 1) % 256;

				rc4J = (rc4State[rc4I] + rc4J) % 256;

				//swap rc4I and rc4J;
				byte t = rc4State[rc4I];
				rc4State[rc4I] = rc4State[rc4J];
				rc4State[rc4J] = t;

				// This is an index into rc4State, not the keystream byte itself.
				int KeyStreamByte = (rc4State[rc4I] + rc4State[rc4J]) % 256;

				//encrypt/decrypt the byte
				if (buf != null)
				{
					buf[i] ^= rc4State[KeyStreamByte];
				}
			}
		}
	}
}
