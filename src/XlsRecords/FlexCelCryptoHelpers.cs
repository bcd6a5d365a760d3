/*
 * Builds the cryptographic pieces used to read encrypted workbooks: an AES factory driven by
 * EncryptionSettings, byte and stream helpers, and a KeyDerivation hierarchy that turns a salt and
 * password into a key and IV. Callers set Salt, Password and SpinCount, then call DeriveBaseHash,
 * which stores an iterated SHA-1 hash in the private H field. They then call DeriveKeys with a
 * block key to fill Key and IV. DeriveBaseHash must run first, because DeriveKeys hashes the
 * stored H together with the block key. StandardKeyDerivation and AgileKeyDerivation differ only
 * in how that last hash becomes a key and an IV.
 */
using System;
using System.Text;
using System.IO;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using System.Security.Cryptography;

namespace XlsRecords
{

	internal static class CryptoHelper
	{
		#region Interface
		public static AesManaged CreateAes(EncryptionSettings settings)
		{
			AesManaged aes = new AesManaged();
			// An algorithm other than the three AES sizes makes GetAESKeySize raise
			// ErrNotSupportedEncryption.
			aes.KeySize = GetAESKeySize(settings);
			aes.Padding = settings.Padding;
			aes.Mode = settings.Mode;
			return aes;
		}
		#endregion

		private static int GetAESKeySize(EncryptionSettings settings)
		{
			switch (settings.Algorithm)
			{
				case TEncryptionAlgorithm.AES_128:
					return 128;
				case TEncryptionAlgorithm.AES_192:
					return 192;
				case TEncryptionAlgorithm.AES_256:
					return 256;
				default:
					ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption);
					return 0;
			}
		}

		#region Helpers
		/// <summary>
		/// Returns the same array when it already has the requested length; otherwise it returns a
		/// new array, truncated or filled up with the padding byte. For example, a 20-byte hash
		/// resized to 16 keeps its first 16 bytes, and resized to 32 it gains 12 padding bytes.
		/// </summary>
		public static byte[] ResizeBytes(byte[] bytes, int length, byte padding)
		{
			if (bytes.Length == length)
				return bytes;

			byte[] newBytes = new byte[length];
			if (bytes.Length < newBytes.Length)
			{
				Array.Copy(bytes, newBytes, bytes.Length);
				for (int i = bytes.Length; i < newBytes.Length; i++)
				{
					newBytes[i] = padding;
				}
			}
			else
			{
				Array.Copy(bytes, newBytes, newBytes.Length);
			}
			return newBytes;
		}
		#endregion

		#region Streams
		/// <summary>
		/// Copies in 8 KB chunks. A positive maxSize caps target.Length: the chunk that would cross
		/// the cap is cut to the bytes still allowed, and copying stops. For example, an empty
		/// target with maxSize 16 and a first read of 32 bytes receives 16. Zero or a negative
		/// value means no limit.
		/// </summary>
		public static void CopyStream(Stream source, Stream target, long maxSize)
		{
			byte[] buffer = new byte[8*1024];
			int read;
			while ((read = source.Read(buffer, 0, buffer.Length)) > 0) 
			{
				if (maxSize > 0 && target.Length + read > maxSize)
				{
					target.Write(buffer, 0, (int)(maxSize - target.Length));
					return;
				}
				target.Write(buffer, 0, read);
			}			
		}

		/// <summary>
		/// Same chunked copy without a size cap, for a compound-file target.
		/// </summary>
		internal static void CopyStream(Stream source, CompoundFileStream target)
		{
			byte[] buffer = new byte[8*1024];
			int read;
			while ((read = source.Read(buffer, 0, buffer.Length)) > 0) 
			{
				target.Write(buffer, 0, read);
			}			
		}
		#endregion

		#region Random number Generator
		public static byte[] RandomBytes(int size)
		{
			byte[] salt = new byte[size];
			RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
			rng.GetBytes(salt);
			return salt;
		}
		#endregion
	}

	internal class EncryptionSettings
	{
		public TEncryptionAlgorithm Algorithm;
		/// <summary>
		/// With Zeros padding .NET does not strip anything on decryption, so decrypted buffers keep
		/// their full block-aligned length. Callers trim them with a maxLength instead.
		/// </summary>
		public PaddingMode Padding = PaddingMode.Zeros;
		public CipherMode Mode;

		public static EncryptionSettings CreateStandard(TEncryptionAlgorithm algorithm)
		{
			EncryptionSettings paras = new EncryptionSettings();
			paras.Algorithm = algorithm;
			paras.Mode = CipherMode.ECB;
			return paras;
		}
	}

	internal abstract class KeyDerivation
	{
		/// <summary>
		/// Number of extra hash rounds in DeriveBaseHash.
		/// </summary>
		public int SpinCount;
		/// <summary>
		/// Length in bytes that the agile IV is resized to.
		/// </summary>
		public int BlockSize;
		/// <summary>
		/// Key length in bytes, not bits.
		/// </summary>
		public int KeyLength;
		public byte[] Salt;
		public byte[] Password;
		/// <summary>
		/// Iterated base hash, kept between DeriveBaseHash and DeriveKeys.
		/// </summary>
		private byte[] H;
		public byte[] Key;
		public byte[] IV;


		public readonly bool IsAgile;

		protected KeyDerivation(bool isAgile)
		{
			this.IsAgile = isAgile;
		}

		#region Interface
		public abstract void DeriveBlockKey(long block);
		#endregion

		#region Helpers
		/// <summary>
		/// If either side is null, the other array itself is returned without copying.
		/// </summary>
		protected static byte[] Concat(byte[] block1, byte[] block2)
		{
			if (block1 == null)
				return block2;
			if (block2 == null)
				return block1;


			byte[] newBytes = new byte[block1.Length + block2.Length];
			Array.Copy(block1, newBytes, block1.Length);
			Array.Copy(block2, 0, newBytes, block1.Length, block2.Length);
			return newBytes;
		}

		protected abstract byte[] ComputeEncryptionKey(HashAlgorithm H, byte[] iBlock);

		protected abstract byte[] ComputeIV(HashAlgorithm H, byte[] iBlock);

		public static HashAlgorithm CreateHash()
		{
			return SHA1.Create();
		}

		/// <summary>
		/// Size of a SHA-1 hash in bytes: 160 / 8 = 20.
		/// </summary>
		internal long HashLength()
		{
			using (HashAlgorithm H = CreateHash())
				return H.HashSize/8;
		}
		#endregion

		/// <summary>
		/// Hashes salt followed by password. Then, SpinCount times, it hashes a 4-byte round
		/// counter followed by the previous hash, giving a 24-byte input each round with SHA-1.
		/// </summary>
		public void DeriveBaseHash()
		{
			byte[] all = Concat(Salt, Password);
			using (HashAlgorithm H = CreateHash())
			{
				all = H.ComputeHash(all);
				for (int i = 0; i < SpinCount; i++)
				{
					byte[] iBlock = new byte[4 + all.Length];
					ByteBufferHelper.WriteUInt32(iBlock, 0, i);
					Array.Copy(all, 0, iBlock, 4, all.Length);
					all = H.ComputeHash(iBlock);
				}
			}
			this.H = all;
		}

		/// <summary>
		/// A null blockKey just rehashes H. The subclass turns that hash into Key, and blockIV
		/// (null here for every caller) into IV.
		/// </summary>
		public void DeriveKeys(byte[] blockKey, byte[] blockIV)
		{
			using (HashAlgorithm HxBlockKey = CreateHash())
			{
				byte[] H2 = HxBlockKey.ComputeHash(Concat(H, blockKey));
				Key = ComputeEncryptionKey(HxBlockKey, H2);
				IV = ComputeIV(HxBlockKey, blockIV);
			}
		}

		internal byte[] ComputeHash(byte[] p)
		{
			using (HashAlgorithm hashAlg = CreateHash())
			{
				return hashAlg.ComputeHash(p);
			}
		}
	}

	internal class StandardKeyDerivation : KeyDerivation
	{
		/// <summary>
		/// Four zero bytes used as the block key for the single standard key.
		/// </summary>
		public static readonly byte[] ZeroBlockIndex = new byte[4];

		public StandardKeyDerivation(byte[] salt, int keyLength) : base(false)
		{
			SpinCount = 50000;
			BlockSize = 16;
			KeyLength = keyLength;
			Salt = salt;
		}

		protected override byte[] ComputeIV(HashAlgorithm H, byte[] iBlock)
		{
			// The IV is all zeros; ECB mode, set by CreateStandard, ignores the IV anyway.
			return new byte[16];
		}

		/// <summary>
		/// Fills KeyLength bytes from K1 and then from K2. For a 32-byte key with 20-byte SHA-1
		/// hashes, bytes 0–19 come from K1 and 20–31 from K2. A 16-byte key uses only the first 16
		/// bytes of K1.
		/// </summary>
		protected override byte[] ComputeEncryptionKey(HashAlgorithm H, byte[] iBlock)
		{
			int targetKeySize = KeyLength;
			byte[] K1 = HashWithPadding(H, iBlock, 0x36);
			byte[] K2 = HashWithPadding(H, iBlock, 0x5C);

			byte[] result = new byte[targetKeySize];
			for (int i = 0; i < result.Length; i++)
			{
				if (i < K1.Length)
					result[i] = K1[i];
				else
					result[i] = K2[i - K1.Length];
			}
			return result;
		}

		/// <summary>
		/// XORs the input into the start of a 64-byte buffer filled with the padding byte, then
		/// hashes the whole buffer. The input must be at most 64 bytes.
		/// </summary>
		private static byte[] HashWithPadding(HashAlgorithm H, byte[] bytes, byte padding)
		{
			int keyLen = bytes.Length;
			byte[] hmacKey = new byte[0x40];
			for (int i = 0; i < hmacKey.Length; i++)
			{
				hmacKey[i] = padding;
			}
			for (int i = 0; i < keyLen; i++)
			{
				hmacKey[i] ^= bytes[i];
			}
			return H.ComputeHash(hmacKey);
		}

		/// <summary>
		/// The standard scheme uses one key and IV for the whole package, so nothing changes per
		/// block.
		/// </summary>
		public override void DeriveBlockKey(long block)
		{
		}
	}

	internal class AgileKeyDerivation : KeyDerivation 
	{
		#region Block
		/// <summary>
		/// Fixed block keys handed to DeriveKeys, so each verifier field and the encrypted key
		/// value is decrypted with its own key.
		/// </summary>
		public static readonly byte[] VerifierInputBlock = new byte[] { 0xfe, 0xa7, 0xd2, 0x76, 0x3b, 0x4b, 0x9e, 0x79 };
		public static readonly byte[] VerifierValueBlock = new byte[] { 0xd7, 0xaa, 0x0f, 0x6d, 0x30, 0x61, 0x34, 0x4e };
		public static readonly byte[] KeyValueBlock = new byte[] { 0x14, 0x6e, 0x0b, 0xe7, 0xab, 0xac, 0xd0, 0xd6 };
		#endregion

		public AgileKeyDerivation() : base(true)
		{ }

		/// <summary>
		/// Uses a fresh random 16-byte salt and 100000 rounds. A null password leaves the base hash
		/// underived.
		/// </summary>
		public static AgileKeyDerivation CreateFromPassword(string password, int keyLength)
		{
			AgileKeyDerivation aInfo = new AgileKeyDerivation();
			aInfo.SpinCount = 100000;
			aInfo.BlockSize = 16;
			aInfo.KeyLength = keyLength;
			aInfo.Salt = CryptoHelper.RandomBytes(16);

			if (password != null)
			{
				aInfo.Password = Encoding.Unicode.GetBytes(password);
				aInfo.DeriveBaseHash();
			}
			return aInfo;
		}

		#region Connect
		public override void DeriveBlockKey(long block)
		{
			byte[] blockBytes = new byte[4];
			ByteBufferHelper.WriteUInt32(blockBytes, 0, block);

			DeriveBlockKey(blockBytes);
		}

		/// <summary>
		/// Only IV changes per block; Key stays whatever was assigned before.
		/// </summary>
		public void DeriveBlockKey(byte[] blockBytes)
		{
			using (HashAlgorithm H = CreateHash())
			{
				IV = ComputeIV(H, blockBytes);
			}
		}
		#endregion

		/// <summary>
		/// The agile key is the hash truncated or padded with 0x36 up to KeyLength.
		/// </summary>
		protected override byte[] ComputeEncryptionKey(HashAlgorithm H, byte[] iBlock)
		{
			return CryptoHelper.ResizeBytes(iBlock, KeyLength, 0x36);
		}

		/// <summary>
		/// With a null iBlock the IV is the salt itself. Otherwise it is the hash of salt plus
		/// iBlock. Either way it is resized to BlockSize, so a 20-byte SHA-1 hash yields its first
		/// 16 bytes.
		/// </summary>
		protected override byte[] ComputeIV(HashAlgorithm H, byte[] iBlock)
		{
			byte[] result = Salt;
			if (iBlock != null)
				result = H.ComputeHash(Concat(Salt, iBlock));
			return CryptoHelper.ResizeBytes(result, BlockSize, 0x36);
		}
	}
}
