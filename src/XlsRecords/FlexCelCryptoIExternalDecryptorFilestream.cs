/*
 * A read-only, seekable stream that decrypts EncryptedPackage on demand in 4096-byte blocks, which
 * start after the 8-byte size prefix. It keeps the last decrypted block in a cache. When a shared
 * decryptor is given, as for standard files, every block uses it. When it is null, as for agile
 * files, each block gets its IV from KeyDerivation.DeriveBlockKey and a short-lived decryptor.
 */
using System;
using System.IO;
using FlexCel.XlsAdapter;
using System.Security.Cryptography;

namespace XlsRecords
{
	internal class DecryptingStream : Stream
	{
		private const int ENCRYPTION_BLOCKSIZE = 4096;
		private const int ENCRYPTION_BLOCKSTART = 8;

		private long crLength;
		private long crPos;

		private byte[] crCachedBlock;
		private CompoundFileStream crPackageReader;
		private ICryptoTransform crDecryptor;
		private AesManaged crAlgorithm;
		private KeyDerivation crSymInfo;
		/// <summary>
		/// -1 means no block is cached yet.
		/// </summary>
		long crCachedBlockPos = -1;

		public DecryptingStream(CompoundFileStream packageReader, long aarLength, AesManaged symAlg, ICryptoTransform aarDecryptor, KeyDerivation symInfo)
		{
			crPackageReader = packageReader;

			crLength = aarLength;
			crAlgorithm = symAlg;
			crDecryptor = aarDecryptor;

			crCachedBlock = new byte[ENCRYPTION_BLOCKSIZE];
			crSymInfo = symInfo;
		}

		public override bool CanRead{get {return true;}}

		public override bool CanSeek{get {return true;}}

		public override bool CanWrite{get {return false;}}

		public override void Flush(){}

		public override long Length
		{
			get
			{
				return crLength;
			} 
		}

		public override long Position
		{
			get
			{
				return crPos;
			}
			set
			{
				if (value < 0)
					throw new IOException(ErrorHandler.GetString(XlsErr.ErrExcelInvalid));
				if (value > Length) throw new IOException(ErrorHandler.GetString(XlsErr.ErrEndOfStreamReached, crPos-Length));
				crPos = value;
			}
		}

		private void DecryptBlock(long block)
		{
			if (block == crCachedBlockPos) return; //This can happen since we loop to complete all read bytes

			// Block n starts at 8 + n * 4096; block 2, for example, starts at byte 8200.
			crPackageReader.Position = ENCRYPTION_BLOCKSTART + block*ENCRYPTION_BLOCKSIZE;
			// The last block may be shorter than 4096 bytes.
			byte[] encBlock = new byte[Math.Min(ENCRYPTION_BLOCKSIZE, crPackageReader.Length - crPackageReader.Position)];
			crPackageReader.WriteStreamData(encBlock, encBlock.Length);
			using (MemoryStream encMemBlock = new MemoryStream(encBlock))
			{
				ICryptoTransform decryptor = crDecryptor;
				try
				{
					if (decryptor == null)
					{
						crSymInfo.DeriveBlockKey(block);
						decryptor = crAlgorithm.CreateDecryptor(crSymInfo.Key, crSymInfo.IV);
					}
					using (CryptoStream decMemBlock = new CryptoStream(encMemBlock, decryptor, CryptoStreamMode.Read))
					{
						// Only the first encBlock.Length bytes of the cache are valid for this
						// block.
						decMemBlock.Read(crCachedBlock, 0, encBlock.Length);
					}
				}
				finally
				{
					// Only per-block decryptors are disposed here; the shared one lives until
					// Dispose.
					if (!Object.ReferenceEquals(decryptor, crDecryptor)) decryptor.Dispose();
				}
			}
			crCachedBlockPos = block;
		}

		private static long CalculateBlock(long pos)
		{
			return pos/ENCRYPTION_BLOCKSIZE;
		}

		#region Interface
		/// <summary>
		/// Clamps count to the bytes left and advances the position first, then copies block by
		/// block. For example, position 4000 and count 200 take 96 bytes from block 0 at offset
		/// 4000 and 104 from block 1 at offset 0. A null buffer returns 0 without moving.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			#region Check input parameters
			if (buffer == null) return 0;
			#endregion
			long aarOriginalPos = crPos;
			if (crPos + count > crLength) count = (int)(crLength - crPos);
			crPos += count;

			long Block = CalculateBlock(aarOriginalPos);
			long toPos = offset;
			for (int done = 0; done < count;)
			{
				DecryptBlock(Block);
				int toCopy = count - done;
				int fromPos = (int)(aarOriginalPos % ENCRYPTION_BLOCKSIZE);
				if (fromPos + toCopy > crCachedBlock.Length) toCopy = crCachedBlock.Length - fromPos;
				Array.Copy(crCachedBlock, fromPos, buffer, toPos, toCopy);
				done += toCopy;
				toPos += toCopy;
				aarOriginalPos += toCopy;
				Block++;
			}
			return count;
		}

		/// <summary>
		/// Goes through the Position setter, so seeks before 0 or past Length throw IOException.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin:
					Position = offset;
					break;
				case SeekOrigin.Current:
					Position += offset;
					break;
				case SeekOrigin.End:
					Position = Length + offset;
					break;
			}
			return Position;
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Disposes the shared decryptor and clears the AES object; both are then nulled.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				if (crDecryptor != null)
				{
					crDecryptor.Dispose();
					crDecryptor = null;
				}
				if (crAlgorithm != null)
				{
					crAlgorithm.Clear();
					crAlgorithm = null;
				}
			}
		}
		#endregion
	}
}
