/*
 * Detects and opens encrypted workbooks stored as compound files holding EncryptionInfo and
 * EncryptedPackage streams. OpenEncrypted reads the 8-byte version header of EncryptionInfo and
 * dispatches to the standard reader, which parses a binary header, or the agile reader, which
 * parses an XML descriptor. Each reader builds EncryptionSettings, a KeyDerivation and a
 * PasswordVerifier, then checks the password through AskOnPassword. It then passes the compound
 * file to DecryptExcelFile, which wraps EncryptedPackage in a DecryptingStream. Every unsupported
 * version, algorithm or parameter ends in ErrNotSupportedEncryption (an unknown standard algorithm
 * id gives ErrFileIsNotSupported), and a wrong password ends in ErrInvalidPassword.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using System.Security.Cryptography;

namespace XlsRecords
{
	internal static class EncryptionInfoReader
	{
		internal static bool IsEncryptedPackage(Stream excelFile)
		{
			using (CompoundFileStream open = new CompoundFileStream(excelFile, true))
			{
				if (open.IsInvalid) return false;
				if (!open.OpenStream("EncryptionInfo", true)) return false;
				if (!open.OpenStream("EncryptedPackage", true)) return false;
			}
			return true;
		}

		
		#region Encryption
		internal static Stream OpenEncrypted(Stream excelFile, PasswordHolder passwordHolder)
		{
			using (CompoundFileStream openFile = new CompoundFileStream(excelFile, false))
			{
				openFile.OpenStream("EncryptionInfo");
				byte[] versionArray = new byte[8];
				// Fills versionArray from the current stream: major version, minor version, then a
				// 4-byte field.
				openFile.WriteStreamData(versionArray, versionArray.Length);
				int encryptionVersionMajor = ByteBufferHelper.ReadUInt16(versionArray, 0);
				int encryptionVersionMinor = ByteBufferHelper.ReadUInt16(versionArray, 2);
				// Major 3 or 4 with minor 2 takes the standard path. Only 4.4 with 0x40 in the
				// third field takes the agile path. Everything else falls through to the error.
				if (encryptionVersionMajor == 3 || encryptionVersionMajor == 4)
				{
					if (encryptionVersionMinor == 2) //Standard
					{
						long headerSize = ByteBufferHelper.ReadUInt32(versionArray, 4);
						if (headerSize == 0x10) ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption);
						return OpenStandardEncryptedFile(openFile, passwordHolder);
					}
				}
				if (encryptionVersionMajor == 4 && encryptionVersionMinor == 4 && ByteBufferHelper.ReadUInt32(versionArray, 4) == 0x40) //Agile
				{
					return OpenAgileEncryptedFile(openFile, passwordHolder);
				}

				ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption);
				return null;
			}
		}

		private static Stream OpenAgileEncryptedFile(CompoundFileStream openFile, PasswordHolder passwordHolder)
		{			
			// Everything after the 8-byte version header is the XML descriptor.
			byte[] xmlbytes = new byte[openFile.Length - openFile.Position];
			openFile.WriteStreamData(xmlbytes, xmlbytes.Length);
			#region Load from XML

			// There are two parameter sets: keyData for the package blocks, and the password key
			// encryptor that protects the package key.
			EncryptionSettings dataParams = new EncryptionSettings();
			AgileKeyDerivation infoData = new AgileKeyDerivation();
			AgilePasswordVerifier verifier = new AgilePasswordVerifier();
			EncryptionSettings passwordParams = new EncryptionSettings();
			AgileKeyDerivation infoPasswordItems = new AgileKeyDerivation();

			using (MemoryStream xmlms = new MemoryStream(xmlbytes))
			{
				using (XmlReader reader = XmlReader.Create(xmlms))
				{
					// GetAttribute reads the node the reader sits on. ReadKeyData therefore runs
					// before keyData is consumed, and the password attributes come from the
					// element nested inside keyEncryptor. The elements must appear in this order.
					reader.ReadStartElement("encryption");
					#region Key Data
					ReadKeyData(reader, dataParams, infoData);
					#endregion
					#region Data Integrity. We don't verify it, as it shouldn.t be a problem to decrypt.
					reader.ReadStartElement("keyData");
					reader.ReadStartElement("dataIntegrity");
					#endregion
					#region Key Encryptors
					reader.ReadStartElement("keyEncryptors");
					reader.ReadStartElement("keyEncryptor");
					// Only the password derivation gets a spin count. The data derivation never
					// hashes a password; it only uses its salt for block IVs.
					infoPasswordItems.SpinCount = Convert.ToInt32(reader.GetAttribute("spinCount"), CultureInfo.InvariantCulture);
					ReadKeyData(reader, passwordParams, infoPasswordItems);
					verifier.EncryptedVerifierHashInput = Convert.FromBase64String(reader.GetAttribute("encryptedVerifierHashInput"));
					verifier.EncryptedVerifierHashValue = Convert.FromBase64String(reader.GetAttribute("encryptedVerifierHashValue"));
					verifier.EncryptedKeyValue = Convert.FromBase64String(reader.GetAttribute("encryptedKeyValue"));
					#endregion
				}
			}
			#endregion
			#region Authenticate User Password
			// On success infoPasswordItems.Key holds the decrypted package key.
			AskOnPassword(passwordHolder, verifier, passwordParams, infoPasswordItems);

			// The package key moves to the data derivation, whose own salt produces each block's
			// IV. DeriveBlockKey(0) sets the IV for block 0.
			infoData.Key = infoPasswordItems.Key;
			infoData.Password = infoPasswordItems.Password;
			infoData.DeriveBlockKey(0);

			#endregion
			return DecryptExcelFile(openFile, dataParams, infoData);
		}

		/// <summary>
		/// Copies block size, key length and salt into dataInfo, and algorithm and chaining mode
		/// into settings. For example, keyBits 256 gives AES_256 and a KeyLength of 32. The salt
		/// length must equal saltSize.
		/// </summary>
		private static void ReadKeyData(XmlReader reader, EncryptionSettings settings, KeyDerivation dataInfo)
		{
			int saltSize = Convert.ToInt32(reader.GetAttribute("saltSize"), CultureInfo.InvariantCulture);
			int blockSize = Convert.ToInt32(reader.GetAttribute("blockSize"), CultureInfo.InvariantCulture);
			dataInfo.BlockSize = blockSize;
			if (blockSize != 16) //we only support AES
			{
				ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption);
			}

			int keyBits = Convert.ToInt32(reader.GetAttribute("keyBits"), CultureInfo.InvariantCulture);
			dataInfo.KeyLength = keyBits / 8;
			switch (keyBits)
			{
				case 128:
					settings.Algorithm = TEncryptionAlgorithm.AES_128;
					break;
				case 192:
					settings.Algorithm = TEncryptionAlgorithm.AES_192;
					break;
				case 256:
					settings.Algorithm = TEncryptionAlgorithm.AES_256;
					break;
				default:
					ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption);
					break;
			}
			string cipherAlgorithm = reader.GetAttribute("cipherAlgorithm");
			if (!StringComparer.InvariantCulture.Equals(cipherAlgorithm, "AES"))
			{
				ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption);
			}

			string cipherChaining = reader.GetAttribute("cipherChaining");
			switch (cipherChaining)
			{
				case "ChainingModeCBC":
					settings.Mode = CipherMode.CBC;
					break;
				case "ChainingModeCFB":
					settings.Mode = CipherMode.CFB;
					break;
				default:
					ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption);
					break;
			}
			string hashAlgorithm = reader.GetAttribute("hashAlgorithm");
			// Both spellings of SHA-1 are accepted.
			if (hashAlgorithm != "SHA1" && hashAlgorithm != "SHA-1")
			{
				ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption);
			}

			dataInfo.Salt = Convert.FromBase64String(reader.GetAttribute("saltValue"));
			if (dataInfo.Salt == null || saltSize != dataInfo.Salt.Length)
			{
				ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption);
			}
		}
		#region Ecma
		private static Stream OpenStandardEncryptedFile(CompoundFileStream openFile, PasswordHolder passwordHolder)
		{	
			// After the version header the standard layout is a 4-byte header size, the header,
			// and then the salt and verifier data.
			byte[] headerSizeBytes = new byte[4];
			openFile.WriteStreamData(headerSizeBytes, headerSizeBytes.Length);
			long headerSize = ByteBufferHelper.ReadUInt32(headerSizeBytes, 0);
			byte[] headerBytes = new byte[headerSize];
			openFile.WriteStreamData(headerBytes, headerBytes.Length); 

			// The header carries the algorithm id at offset 8 and the key size in bits at offset
			// 16.
			long algorithmId = ByteBufferHelper.ReadUInt32(headerBytes, 8);
			long keyBits = ByteBufferHelper.ReadUInt32(headerBytes, 16);
			EncryptionSettings paras = EncryptionSettings.CreateStandard(GetAlgorithm(algorithmId));

			byte[] verifierArray = new byte[openFile.Length - openFile.Position];
			openFile.WriteStreamData(verifierArray, verifierArray.Length);

			StandardPasswordVerifier verifier = GetVerifierEcma(verifierArray);
			KeyDerivation info = new StandardKeyDerivation(GetSaltEcma(verifierArray), (int)keyBits / 8);

			AskOnPassword(passwordHolder, verifier, paras, info);

			return DecryptExcelFile(openFile, paras, info);
		}

		/// <summary>
		/// Salt size at offset 0, salt bytes from offset 4.
		/// </summary>
		private static byte[] GetSaltEcma(byte[] verifierArray)
		{
			int saltSize = (int)ByteBufferHelper.ReadUInt32(verifierArray, 0);
			byte[] salt = new byte[saltSize];
			Array.Copy(verifierArray, 4, salt, 0, salt.Length);
			return salt;
		}

		private static TEncryptionAlgorithm GetAlgorithm(long algorithmId)
		{
			switch (algorithmId)
			{
				case 0x660E:
					return TEncryptionAlgorithm.AES_128;
				case 0x660F:
					return TEncryptionAlgorithm.AES_192;
				case 0x6610:
					return TEncryptionAlgorithm.AES_256;
				default:
					ErrorHandler.ThrowException(XlsErr.ErrFileIsNotSupported);
					return TEncryptionAlgorithm.AES_256;
			}
		}

		/// <summary>
		/// The fixed offsets assume a 16-byte salt after its size (4 + 16 = 20). They give a
		/// 16-byte encrypted verifier at 20, the hash size at 36 and a 32-byte encrypted hash at
		/// 40.
		/// </summary>
		private static StandardPasswordVerifier GetVerifierEcma(byte[] verifierArray)
		{
			StandardPasswordVerifier i = new StandardPasswordVerifier();
			i.EncryptedVerifier = new byte[16];
			Array.Copy(verifierArray, 20, i.EncryptedVerifier, 0, i.EncryptedVerifier.Length);
			i.VerifierHashSize = (int)ByteBufferHelper.ReadUInt32(verifierArray, 36);
			i.EncryptedVerifierHash = new byte[32];
			Array.Copy(verifierArray, 40, i.EncryptedVerifierHash, 0, i.EncryptedVerifierHash.Length);
			return i;
		}

		#endregion
		#region Shared Helpers

		/// <summary>
		/// A fixed built-in password is tried first, so files protected with it open without
		/// prompting. Otherwise the stored password is used, unless an OnPassword handler is
		/// assigned. In that case the handler's answer replaces it and is written back to
		/// passwordHolder.
		/// </summary>
		private static void AskOnPassword(PasswordHolder passwordHolder, PasswordVerifier verifier, EncryptionSettings settings, KeyDerivation info)
		{			
			if (verifier.VerifyPassword("VelvetSweatshop", settings, info)) return;
			string password = passwordHolder.password;
			if (passwordHolder.AssignedOnPassword())
			{
				OnPasswordEventArgs args = new OnPasswordEventArgs(passwordHolder.Xls);
				passwordHolder.RaisePassword(args);
				passwordHolder.password = args.Password; //The event could have changed the password
				password = args.Password;
			}
			if (!verifier.VerifyPassword(password, settings, info))
			{
				ErrorHandler.ThrowException(XlsErr.ErrInvalidPassword);
			}
			
		}

		/// <summary>
		/// The first 8 bytes of EncryptedPackage give the plaintext size; only the low 32 bits are
		/// read. Standard files share one decryptor across all blocks. Agile files pass null, so
		/// DecryptingStream builds a decryptor per block. On failure the AES object and decryptor
		/// are disposed here; on success the stream takes them.
		/// </summary>
		private static Stream DecryptExcelFile(CompoundFileStream openFile, EncryptionSettings settings, KeyDerivation info)
		{
			openFile.OpenStream("EncryptedPackage");
			byte[] arLen = new byte[8];
			openFile.WriteStreamData(arLen, arLen.Length);

			AesManaged symAlg = null;
			ICryptoTransform enc = null;
			try
			{
				symAlg = CryptoHelper.CreateAes(settings);
				if (!info.IsAgile)
				{	
					enc = symAlg.CreateDecryptor(info.Key, info.IV);
				}				
				return new DecryptingStream(openFile, ByteBufferHelper.ReadUInt32(arLen, 0), symAlg, enc, info);
			}
			catch
			{
				if (symAlg != null) symAlg.Dispose();
				if (enc != null) enc.Dispose(); 
				throw;
			}
		}
		#endregion
		#endregion
	}
}
