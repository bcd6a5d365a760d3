/*
 * Password verifiers check a candidate password against verifier data stored in the file, using a
 * KeyDerivation for the key material. The base VerifyPassword rejects null or over-long passwords,
 * encodes the password as UTF-16 and derives the base hash. Subclasses then decrypt the stored
 * verifier fields with keys from DeriveKeys and compare a hash. The agile verifier also leaves the
 * recovered package key in info.Key for DecryptingStream.
 */
using System.IO;
using System.Text;
using FlexCel.XlsAdapter;
using Support;
using System.Security.Cryptography;

namespace XlsRecords
{
	internal abstract class PasswordVerifier
	{
		protected PasswordVerifier()
		{
		}

		/// <summary>
		/// Null throws ErrInvalidPassword and more than 255 characters throws ErrPasswordTooLong.
		/// Otherwise the password is stored as UTF-16 bytes and the base hash is derived.
		/// </summary>
		internal virtual bool VerifyPassword(string password, EncryptionSettings settings, KeyDerivation info)
		{
			if (password == null)
			{
				ErrorHandler.ThrowException(XlsErr.ErrInvalidPassword);
			}
			if (password.Length > 255)
			{
				ErrorHandler.ThrowException(XlsErr.ErrPasswordTooLong);
			}
			info.Password = Encoding.Unicode.GetBytes(password);
			info.DeriveBaseHash();
			return true;
		}

		#region Helpers

		/// <summary>
		/// A positive maxLength trims the block-aligned plaintext to its real size; -1 keeps
		/// everything.
		/// </summary>
		protected static byte[] DecryptBytes(byte[] data, ICryptoTransform decryptor, int maxLength)
		{
			using (MemoryStream encrypted = new MemoryStream(data))
			{
				using (CryptoStream decrypted = new CryptoStream(encrypted, decryptor, CryptoStreamMode.Read))
				{
					return StreamToByteArray(decrypted, maxLength);
				}
			}
		}

		/// <summary>
		/// maxLength is not used; all decrypted bytes are returned.
		/// </summary>
		public static byte[] DecryptAll(byte[] data, ICryptoTransform decryptor, int maxLength)
		{
			using (MemoryStream encrypted = new MemoryStream(data))
			{
				using (CryptoStream decrypted = new CryptoStream(encrypted, decryptor, CryptoStreamMode.Read))
				{
					return StreamToByteArray(decrypted, -1);
				}
			}
		}

		private static byte[] StreamToByteArray(CryptoStream data, int maxLength)
		{
			using (MemoryStream result = new MemoryStream())
			{
				CryptoHelper.CopyStream(data, result, maxLength);
				return result.ToArray();
			}
		}

		#endregion
	}

	internal class StandardPasswordVerifier : PasswordVerifier
	{
		public byte[] EncryptedVerifier;
		public int VerifierHashSize;
		public byte[] EncryptedVerifierHash;

		internal override bool VerifyPassword(string password, EncryptionSettings settings, KeyDerivation info)
		{
			if (!base.VerifyPassword(password, settings, info)) return false;

			info.DeriveKeys(StandardKeyDerivation.ZeroBlockIndex, null);
			byte[] verifier;
			byte[] verifierHash;
			using (AesManaged aes = CryptoHelper.CreateAes(settings))
			{
				using (ICryptoTransform hKeyEnc = aes.CreateDecryptor(info.Key, info.IV))
				{
					verifier = DecryptBytes(EncryptedVerifier, hKeyEnc, -1);
					verifierHash = DecryptBytes(EncryptedVerifierHash, hKeyEnc, -1);
				}
			}

			using (HashAlgorithm hAlg = KeyDerivation.CreateHash())
			{
				byte[] isValidHash = hAlg.ComputeHash(verifier);
				// Only the first VerifierHashSize bytes are compared, since the decrypted hash is
				// padded to 32 bytes.
				if (!SystemUtils.BytesEqualRange(verifierHash, 0, isValidHash, 0, VerifierHashSize))
				{
					return false;
				}
			}
			return true;
		}
	}

	internal class AgilePasswordVerifier : PasswordVerifier
	{
		public byte[] EncryptedVerifierHashValue;
		public byte[] EncryptedVerifierHashInput;
		public byte[] EncryptedKeyValue;

		/// <summary>
		/// Three decryptions, each with its own block key. The hash input is cut to the salt length
		/// and hashed, then compared with the decrypted hash value cut to the same length. Only on
		/// a match is the key value decrypted, cut to KeyLength and stored in info.Key.
		/// </summary>
		internal override bool VerifyPassword(string password, EncryptionSettings settings, KeyDerivation info)
		{
			if (!base.VerifyPassword(password, settings, info)) return false;

			using (AesManaged aes = CryptoHelper.CreateAes(settings))
			{
				byte[] hashInput;
				info.DeriveKeys(AgileKeyDerivation.VerifierInputBlock, null);
				using (ICryptoTransform hInputEnc = aes.CreateDecryptor(info.Key, info.IV))
				{
					hashInput = DecryptBytes(EncryptedVerifierHashInput, hInputEnc, info.Salt.Length);
					hashInput = info.ComputeHash(hashInput);
				}

				byte[] hashValue;
				info.DeriveKeys(AgileKeyDerivation.VerifierValueBlock, null);
				using (ICryptoTransform hValueEnc = aes.CreateDecryptor(info.Key, info.IV))
				{
					hashValue = DecryptBytes(EncryptedVerifierHashValue, hValueEnc, hashInput.Length);
				}

				if (!SystemUtils.BytesEqual(hashValue, hashInput))
				{
					return false;
				}

				byte[] keyValue;
				info.DeriveKeys(AgileKeyDerivation.KeyValueBlock, null);
				using (ICryptoTransform hKeyEnc = aes.CreateDecryptor(info.Key, info.IV))
				{
					keyValue = DecryptBytes(EncryptedKeyValue, hKeyEnc, info.KeyLength);
				}
				info.Key = keyValue;
			}
			return true;
		}
	}
}
