using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using FlexCel.XlsAdapter;
using Support;
using SysInt = System.Int32;

namespace XlsRecords
{
	/// <summary>
	/// Provides support for OLE structured storage.
	/// </summary>
	/// <remarks>
	/// <para>OLE structured storage defines an implementation of a file system within a single physical file.</para>
	/// <para>This class doesn't extend <b>Stream</b> because it implements a complete virtual file system.</para>
	/// </remarks>
	internal class CompoundFileStream: IDisposable, IBinaryWriter
	{
		/// <summary>
		/// Chain markers come in two forms: the long ones are compared with sector ids read as
		/// long, and the uint ones are stored as FAT entries.
		/// </summary>
		private const long EndOfChain = 0xFFFFFFFEL;
		private const uint EndOfChainEntry = 0xFFFFFFFEu;
		private const long FreeSector = 0xFFFFFFFFL;
		private const uint FatSectorEntry = 0xFFFFFFFDu;
		private const uint DifatSectorEntry = 0xFFFFFFFCu;

		internal bool IsInvalid;
		private Stream csvStream;
		private SectorHeader header;
		private FatTable fat;
		private MiniFatTable miniFat;
		private BlockCache namedSector;
		private NodeRecord root;
		private PasswordHolder compressingData;
		/// <summary>
		/// Used only as the object name in ObjectDisposedException.
		/// </summary>
		private string className = "TOle2File";
		private bool disposed;
		private NodeRecord currStream;
		private long currStreamPos;
		private bool isExport;
		private long rootEntryPosition = -1;

		#region Constructors

		internal CompoundFileStream(Stream aStream): this(aStream, false)
		{
		}

		internal CompoundFileStream(Stream aStream, bool avoidExceptions)
		{
			csvStream = aStream;
			long startPos = aStream.Position;
			header = new SectorHeader(csvStream, avoidExceptions);
			if (header.Invalid)
			{
				IsInvalid = true;
				// With an invalid header only IsInvalid is set and the stream is rewound, so the
				// caller can read the same bytes another way. The tables stay null, so no other
				// member may be used.
				csvStream.Position = startPos;
				return;
			}
			fat = FatTable.Load(header, csvStream);
			// The mini FAT is loaded after the FAT because its load takes the FAT.
			miniFat = MiniFatTable.Load(header, csvStream, fat);
			root = ReadRootEntry();
			namedSector = new BlockCache(header, csvStream);
			compressingData = new PasswordHolder(null);
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Frees the unmanaged resources used by this object and optionally, the object itself.
		/// </summary>
		/// <param name="disposing">Free also the object itself if disposing is true.</param>
		protected virtual void Dispose(bool disposing)
		{
			lock(this)
			{
				// Only an explicit Dispose finishes the file. With disposing false nothing is
				// written, and in read mode SaveAndClose returns at once.
				if (disposing)
				{
					if (!disposed)
					{
						//Finish writing the file.
						SaveAndClose();

						disposed = true;
					}
				}
			}
		}


		/// <summary>
		/// Frees all resources used by this object.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);		
		}

		#endregion

		#region Miscelaneous

		/// <summary>
		/// Gets the encryption data used when writing.
		/// </summary>
		/// <returns>The encryption data of this document.</returns>
		public PasswordHolder GetEncryption()
		{
			return compressingData;
		}
		#endregion

		#region Export

		
		/// <summary>
		/// Returns a stream in the OLE storage file or Null if the stream is not found.
		/// </summary>
		/// <param name="name">Name of the stream, in unicode.</param>
		/// <seealso cref="OpenEntry(string)"/>
		internal NodeRecord FindEntry(string name)
		{
			if (disposed) throw new ObjectDisposedException(className);

			byte[] piece = new byte[header.SectorSize];
			long SID = header.RootStartSector();
			// This is a flat scan of every directory sector, 128 bytes per entry. The first
			// case-insensitive name match is returned, whichever storage holds it.
			while (SID != EndOfChain)
			{
				csvStream.Seek(header.SectorOffset(SID), SeekOrigin.Begin);
				ImageStreamUtil.ReadBytes(csvStream, piece, 0, piece.Length, false);
				for (SysInt off = 0; off < header.SectorSize; off += 128)
				{
					if (string.Equals(NodeRecord.GetName(piece, off), name, StringComparison.InvariantCultureIgnoreCase))
					{
						// The entry is copied because piece is reused for the next sector.
						byte[] newpiece = new byte[128];
						System.Array.Copy(piece, off, newpiece, 0, newpiece.Length);
						return new NodeRecord(newpiece);
					}
				}
				SID = fat.NextSector(SID);

			}
			return null;
		}

		internal NodeRecord OpenEntry(string streamName)
		{
			EntryList dummy;
			NodeInfo info = OpenEntry(streamName, out dummy);
			if (info == null) return null;
			return info.Record;
		}
		
		/// <summary>
		/// Returns the NodeInfo for a stream or storage, given the full path.
		/// </summary>
		/// <param name="name">Full path of the stream separated by '\0'</param>
		/// <param name="entries">All the entries in the directory</param>
		/// <returns></returns>
		internal NodeInfo OpenEntry(string name, out EntryList entries)
		{
			entries = null;
			if (disposed) throw new ObjectDisposedException(className);
			// An empty path returns null and leaves entries null.
			if (name.Length < 1) return null;

			entries = ReadDirectory(true);
			
			// The path starts with '\0', and its first part is matched against the root entry
			// itself; e.g. "\0A\0B" splits into "A" and "B".
			string[] relPath = name.Substring(1).Split('\0');
			return ParseRootRecursive(entries, entries[0], relPath, 0);
		}

		/// <summary>
		/// Position holds the left sibling, Length the right sibling and Flags the child; a
		/// negative value means none. A name match descends into the child with the next path part.
		/// Otherwise both siblings are searched, so the tree's sort order is never relied on.
		/// </summary>
		private NodeInfo ParseRootRecursive(EntryList VarList, NodeInfo current, string[] relPath, int cIndex)
		{
			if (cIndex >= relPath.Length) return null;
			if (string.Equals(current.Name, relPath[cIndex], StringComparison.InvariantCultureIgnoreCase))
			{
				if (cIndex == relPath.Length - 1) return current;

				if (current.Flags < 0) return null;
				return ParseRootRecursive(VarList, VarList[current.Flags], relPath, cIndex + 1);
			}

			if (current.Position >= 0)
			{
				NodeInfo v = ParseRootRecursive(VarList, VarList[current.Position], relPath, cIndex);
				if (v != null) return v;
			}

			if (current.Length >= 0)
			{
				NodeInfo v = ParseRootRecursive(VarList, VarList[current.Length], relPath, cIndex);
				if (v != null) return v;
			}
			return null;
		}

		/// <summary>
		/// Lists streams as '\0'-separated paths in the form OpenEntry takes. Siblings share the
		/// parent path, and only the child link adds this entry's name. Out-of-range indexes end
		/// the walk.
		/// </summary>
		private void RecurseStoragePath(EntryList VarList, List<string> paths, int current, string parentStoragePath)
		{
			if (current >= VarList.Count || current < 0) return;
			NodeInfo v = VarList[current];
			if (v.Kind == ObjectKind.Stream)
				paths.Add(parentStoragePath + '\0' + v.Name);

			if (v.Position >= 0) RecurseStoragePath(VarList, paths, v.Position, parentStoragePath);
			if (v.Length >= 0) RecurseStoragePath(VarList, paths, v.Length, parentStoragePath);
			if (v.Flags >= 0) RecurseStoragePath(VarList, paths, v.Flags, parentStoragePath + '\0' + v.Name);
		}
		
		internal string[] GetStreamNames()
		{
			List<string> result = new List<string>();
			EntryList VarList = ReadDirectory(false);

			RecurseStoragePath(VarList, result, 0, "");
			return result.ToArray();
		}

		//only for read !!
		internal NodeRecord ReadRootEntry()
		{
			if (disposed) throw new ObjectDisposedException(className);
			
			// The root is entry 0, the first 128 bytes of the first directory sector.
			byte[] sector = new byte[128];
			long sid = header.RootStartSector();
			csvStream.Seek(header.SectorOffset(sid), SeekOrigin.Begin);
			ImageStreamUtil.ReadBytes(csvStream, sector, 0, sector.Length, false);
			return new NodeRecord(sector);
		}

		internal void OpenStream(string name)
		{
			OpenStream(name, false);
		}

		internal bool OpenStream(string name, bool returnFalseIfMissing)
		{
			if (disposed) throw new ObjectDisposedException(className);

			if (isExport) ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { name });

			// A leading '\0' marks a full path; any other name is looked up alone with FindEntry.
			if (name.StartsWith('\0'.ToString(), StringComparison.Ordinal))
				currStream = OpenEntry(name);
			else
				currStream = FindEntry(name);
			if (currStream == null) 
			{
				if (returnFalseIfMissing) return false;
				ErrorHandler.ThrowException(XlsErr.ErrFileIsNotXLS, new object[0]);
			}
			currStreamPos = 0;
			return true;
		}
		
		//only for read !!
		internal long Length
		{
			get
			{
				// While reading, ChainPointer holds the stream size from the directory entry;
				// storages and the root report 0.
				if (currStream == null || currStream.Kind() != ObjectKind.Stream) return 0;
				return currStream.ChainPointer;
			}
		}

		/// <summary>
		/// The file position inside the stream we are reading or writing.
		/// </summary>
		public long Position
		{
			// In export mode ChainPointer counts the bytes written so far, so it doubles as the
			// write position.
			get {return isExport ? currStream.ChainPointer: currStreamPos;}
			set 
			{
				if (isExport || currStreamPos < 0 || currStreamPos > Length) 
					ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });

				currStreamPos = value;
			}
		}

		/// <summary>
		/// Returns true if there are no more bytes to read in the stream, false otherwise.
		/// </summary>
		/// <param name="count">Count of bytes we pretend to read starting at currStreamPos.</param>
		/// <returns>True if there are no more bytes to read in the stream, false otherwise.</returns>
		/// <remarks>This method doesn't modify the position of the file pointer.</remarks>
		internal bool IsAtEnd(int count)
		{
			if (disposed) throw new ObjectDisposedException(className);
			if (isExport) 
				ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });
			// Returns true when count more bytes would reach or pass the end; e.g. position 10,
			// length 12 and count 2 give true.
			return (currStreamPos + count) >= Length;
		}

		/// <summary>
		/// Name of the file
		/// </summary>
		public string FileName
		{
			get
			{
				if (disposed) throw new ObjectDisposedException(className);
				FileStream f = csvStream as FileStream;
				if (f != null) return f.Name;
				return string.Empty;
			}
		}
		
		/// <summary>
		/// Reads a specified number of bytes from the stream into an array.
		/// </summary>
		/// <param name="buffer">The specified array to be written.</param>
		/// <param name="count">The number of bytes to be written.</param>
		internal void WriteStreamData(byte[] buffer, int count)
		{
			if (buffer != null && buffer.Length == 0) return;
			if (currStream == null) return;
			if (isExport) ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });

			long originalLen = currStream.ChainPointer;
			// The range must lie within the stream; the exception reports how many bytes are
			// missing.
			if (currStreamPos + count > originalLen) 
				throw new System.IO.IOException(ErrorHandler.GetString(XlsErr.ErrEofReached, new object[] { currStreamPos + count - originalLen }));

			if (originalLen < header.MiniStreamCutoff)
			{
				// Streams under MiniStreamCutoff live in mini sectors inside the root entry's
				// data. With 512-byte sectors and 64-byte mini sectors there are 8 per sector.
				// Position 200 is mini sector 3 of this stream; if its chain maps that to mini
				// sector 13, that is sector 1 of the root chain at offset 320, plus 200 % 64 = 8.
				long SectorsPerMinisector = 1 << (header.SectorShift - header.MiniSectorShift());
				long InitialMinisectorIndex = currStreamPos >> header.MiniSectorShift();

				long InitialMinisectorIndexInSector = miniFat.GetSector(currStream.DataSize(), InitialMinisectorIndex);
				long InitialSectorIndex = InitialMinisectorIndexInSector >> (header.SectorShift - header.MiniSectorShift());
				long SID = fat.GetSector(root.DataSize(), InitialSectorIndex);

				long bytes = 0;
				long localBytes = 0;

				while (bytes < count)
				{
					namedSector.LoadBlock(SID);
					long OffsetInSector = (InitialMinisectorIndexInSector % SectorsPerMinisector) << header.MiniSectorShift();
					long OffsetInCurrentMinisector = currStreamPos % header.MiniSectorSize() + OffsetInSector;
					// The last argument marks where the current mini sector ends in the loaded
					// block.
					namedSector.CopyFromBuffer(buffer, bytes, ref localBytes, OffsetInCurrentMinisector, count - bytes, header.MiniSectorSize() + OffsetInSector);
					currStreamPos+= localBytes;
					bytes += localBytes;
					if (bytes < count)
					{
						// The next mini sector comes from the mini FAT and is then mapped again to
						// a physical sector through the root chain.
						InitialMinisectorIndexInSector = miniFat.NextSector(InitialMinisectorIndexInSector);
						InitialSectorIndex = InitialMinisectorIndexInSector >> (header.SectorShift - header.MiniSectorShift());
						SID = fat.GetSector(root.DataSize(), InitialSectorIndex); 
					}
				}
				return;
			}

			// For regular sectors with 512-byte sectors, position 1300 falls in sector index 2 of
			// the stream's chain at offset 276.
			long SectorIndex = currStreamPos >> header.SectorShift;
			long SectorStart = fat.GetSector(currStream.DataSize(), SectorIndex);
			long localBytes2 = 0;
			long bytes2 = 0;
			while (bytes2 < count)
			{
				namedSector.LoadBlock(SectorStart);
				namedSector.CopyFromBuffer(buffer, bytes2, ref localBytes2, currStreamPos % header.SectorSize, count - bytes2, header.SectorSize);
				currStreamPos += localBytes2;

				if (bytes2 < count)
				{
					bytes2 += localBytes2;
					SectorStart = fat.NextSector(SectorStart);
				}
			}
		}

		/// <summary>
		/// Writes a sequence of bytes into the stream without encoding them.
		/// </summary>
		/// <param name="buffer">Bytes to be written to the stream.</param>
		/// <param name="count">Number of bytes to be written to the stream.</param>
		public void WriteRaw(byte[] buffer, int count)
		{
			if (disposed) throw new ObjectDisposedException(className);
			if (currStream == null) return;
			// Writing is allowed only after RemoveStreams has switched to export mode. Bytes go
			// straight to the output at its current position, and ChainPointer grows by count.
			if (!isExport) ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });

			ImageStreamUtil.Write(csvStream, buffer, 0, count);
			currStream.ChainPointer += count;
		}
		
		/// <summary>
		/// Writes a sequence of bytes into the stream.
		/// </summary>
		/// <param name="buffer">Bytes to be written to the stream.</param>
		/// <param name="count">Number of bytes to be written to the stream.</param>
		/// <remarks>If the stream is encrypted, the bytes in buffer are encoded prior to writing them.
		///</remarks>
		public void Write(byte[] buffer, int count)
		{
			// Position is read before WriteRaw advances it, so the transform sees the offset these
			// bytes land at. passwordLength is the length from the last WriteKeyedPair.
			if (compressingData != null && compressingData.passwordStore != null)
				buffer = compressingData.passwordStore.Decrypt(buffer, Position, 0, buffer.Length, compressingData.passwordLength);

			WriteRaw(buffer, count);
		}

		/// <summary>
		/// Writes a sequence of bytes into the stream. Used to write strings.
		/// </summary>
		/// <param name="buffer">Bytes to be written to the stream.</param>
		/// <param name="offset">Index in the buffer array pointing to the first byte to be written to the stream.</param>
		/// <param name="count">Number of bytes to be written to the stream.</param>
		/// <remarks>This method doesn't encode bytes.</remarks>
		public void WriteRaw(byte[] buffer, int offset, int count)
		{
			if (disposed) throw new ObjectDisposedException(className);
			if (currStream == null) return;
			if (!isExport) ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });

			ImageStreamUtil.Write(csvStream, buffer, offset, count);
			currStream.ChainPointer += count;
		}
		
		/// <summary>
		/// Writes the record ID and the Length of a record step.
		/// </summary>
		/// <param name="id">Id of the record to write.</param>
		/// <param name="length">Length of the record.</param>
		public void WriteKeyedPair(ushort id, ushort length)
		{
			// The record header is little-endian; e.g. id 0x0809 with length 16 gives 09 08 10 00.
			// It is written raw, never encoded, and the length is kept for encoding the record's
			// data.
			byte[] buffer = new byte[4] {(byte)(id),(byte)((id>>8)),(byte)(length),(byte)((length>>8))};
			WriteRaw(buffer, buffer.Length);
			compressingData.passwordLength = length;
		}

		/// <summary>
		/// Writes a sequence of bytes into the stream, encoding them if the stream is encrypted.
		/// </summary>
		/// <param name="buffer">Bytes to be written to the stream.</param>
		/// <param name="offset">Index in the buffer array pointing to the first byte to be written to the stream.</param>
		/// <param name="count">Number of bytes to be written to the stream.</param>
		public void Write(byte[] buffer, int offset, int count)
		{
			if (disposed) throw new ObjectDisposedException(className);
			if (currStream == null) return;
			if (!isExport) ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });

			if (compressingData != null && compressingData.passwordStore != null)
				buffer = compressingData.passwordStore.Decrypt(buffer, Position, offset, count, compressingData.passwordLength);

			ImageStreamUtil.Write(csvStream, buffer, offset, count);
			currStream.ChainPointer += count;
		}

		/// <summary>
		/// Writes a 16 bit integer into the stream.
		/// </summary>
		/// <param name="sh">16 bit integer to be written into the stream.</param>
		/// <remarks>This is a very slow method, as each bytes are written separately. Use it only one or two times in a row.</remarks>
		public void WriteUInt16(ushort sh)
		{
			if (disposed) throw new ObjectDisposedException(className);
			// Encoding uses Position before the two bytes are written; the low byte goes out
			// first.
			if (compressingData != null && compressingData.passwordStore != null) sh = compressingData.passwordStore.Decrypt(sh, Position, compressingData.passwordLength);
			if (currStream == null) return;
			if (!isExport) ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });            
			csvStream.WriteByte((byte)(sh));
			csvStream.WriteByte((byte)(sh >> 8));

			currStream.ChainPointer += 2;
		}

		/// <summary>
		/// Writes a 32 bit integer into the stream.
		/// </summary>
		/// <param name="u">32 bit integer to be written into the stream.</param>
		/// <remarks>This is a very slow method, as each byte is written separately. Use it only once or twice in a row.</remarks>
		public void WriteUInt32(uint u)
		{
			if (disposed) throw new ObjectDisposedException(className);
			if (compressingData != null && compressingData.passwordStore != null) u = compressingData.passwordStore.Decrypt(u, Position, compressingData.passwordLength);
			if (currStream == null) return;
			if (!isExport) ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });  
			csvStream.WriteByte((byte)(u));
			csvStream.WriteByte((byte)(u >> 8));
			csvStream.WriteByte((byte)(u >> 16));
			csvStream.WriteByte((byte)(u >> 24));

			currStream.ChainPointer += 4;
		}


		/// <summary>
		/// Writes a 32 bit integer into the stream.
		/// </summary>
		/// <param name="n">32 bit integer to be written into the stream.</param>
		/// <remarks>This is a very slow method, as each byte is written separately. Use it only once or twice in a row.</remarks>
		public void WriteUInt32(int n)
		{
			WriteUInt32((uint)n);
		}

		/// <summary>
		/// Writes a 16 bit unsigend integer into the stream.
		/// </summary>
		/// <param name="u">16 bit unsigned integer to be written into the stream.</param>
		/// <remarks>This method is used when writing a file using the BIFF format.
		/// It allows you to decompose integers in bytes and write then into the stream without having to do the job by hand.
		/// Note that the stream length will be automatically updated.
		/// Since each byte are written separately, use it only once or twice.
		///</remarks>
		public void WriteInt16(int u)
		{
			// The check runs before the cast, which keeps only the low 16 bits.
			IndexLimits.CheckRowIndex(u);
			WriteUInt16((ushort)u);
		}

		/// <summary>
		/// Writes a 16 bit signed integer into the stream.
		/// </summary>
		/// <param name="i">16 bit signed integer to be written into the stream.</param>
		/// <remarks>This method is used when writing a file using the BIFF format.
		/// It allows you to decompose integers in bytes and write then into the stream without having to do the job by hand.
		/// Note that the stream length will be automatically updated.
		/// Since each byte are written separately, use it only once or twice.
		///</remarks>
		public void WriteInt16Checked(int i)
		{
			IndexLimits.CheckColIndex(i);
			WriteUInt16((ushort)i);
		}

		/// <summary>
		/// Writes a  8 bit signed integer into the stream.
		/// </summary>
		/// <param name="i">8 bit signed integer to be written into the stream.</param>
		/// <remarks>This method is used when writing a file using the BIFF format.
		/// It allows you to decompose integers in bytes and write then into the stream without having to do the job by hand.
		/// Note that the stream length will be automatically updated.
		///</remarks>
		public void WriteByte(int i)
		{
			// The same applies to the cast to byte. The byte goes through Write, so it is encoded
			// like record data.
			IndexLimits.CheckColIndex(i);
			byte[] b = new byte[1] {(byte)i};
			Write(b, 1);
		}
		#endregion

		#region Others
		
		/// <summary>
		/// Equals here is ordinal and case-sensitive, unlike the case-insensitive lookups in
		/// FindEntry and OpenEntry.
		/// </summary>
		internal static bool ContainsName(string s, string[] capacity)
		{
			for (int i = 0; i < capacity.Length; i++)
			{
				if (s.Equals(capacity[i])) return true;
			}
			return false;
		}

		/// <summary>
		/// If position is greater than the length, the stream is extended filling the gap with zeros.
		/// If position is lower than the length, an exception is thrown.
		/// </summary>
		/// <param name="position"></param>
		internal void PadTo(long position)
		{
			// Moving backwards is an error. While reading only the position moves. While writing,
			// the gap is filled with zeros through Write, so they are encoded too; e.g. Position
			// 100 and PadTo(128) writes 28 bytes.
			if (Position > position) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid, new object[0]);
			if (!isExport) Position = position;
			else if (position > Position) Write(new byte[position - Position], (int)(position-Position));			 
		}

		#endregion

		#region DirTree

		/// <summary>
		/// Marks an entry and its whole child subtree. Siblings are followed only below depth 0, so
		/// the named entry's own neighbours stay. An entry already marked is not visited again.
		/// </summary>
		void MarkNode(int varIndex, EntryList VarList, int depth)
		{
			if (VarList[varIndex].IsModified) return;
			VarList[varIndex].IsModified = true;
			if (VarList[varIndex].Flags >= 0) MarkNode(VarList[varIndex].Flags, VarList, depth + 1);
			if (depth > 0 && VarList[varIndex].Position >= 0) MarkNode(VarList[varIndex].Position, VarList, depth + 1);
			if (depth > 0 && VarList[varIndex].Length >= 0) MarkNode(VarList[varIndex].Length, VarList, depth + 1);
		}

		/// <summary>
		/// Finds the entry that takes the removed entry's place among its siblings. No side gives
		/// -1, and one side gives that side. Two sides give the leftmost entry of the right side,
		/// which is detached and takes over the removed entry's left side. When it was not the
		/// direct right child, it also takes the right side and hands its own right side to its old
		/// parent.
		/// </summary>
		static void Successor(EntryList VarList, ref int currentIndex)
		{
			if (VarList[currentIndex].Position < 0 && VarList[currentIndex].Length < 0)	
			{
				currentIndex = -1;
				return;
			}

			if (VarList[currentIndex].Position < 0)
			{
				currentIndex = VarList[currentIndex].Length;
				return;
			}
			
			if (VarList[currentIndex].Length < 0)
			{
				currentIndex = VarList[currentIndex].Position;
				return;
			}

			int current = VarList[currentIndex].Length;
			int last = -1;
			while (VarList[current].Position >= 0)
			{
				last = current;
				current = VarList[current].Position;
			}
			VarList[current].Position = VarList[currentIndex].Position;
			if (last >= 0)
			{
				if (VarList[current].Length >= 0) VarList[last].Position = VarList[current].Length;
				else VarList[last].Position = -1;
				VarList[current].Length = VarList[currentIndex].Length;
			}
			currentIndex = current;
		}

		/// <summary>
		/// current is a reference to the parent's link field, so replacing a removed entry rewrites
		/// that link in place. The loop repeats because the replacement may be marked too. Index 0,
		/// the root, is never replaced.
		/// </summary>
		void RecurseRemove(EntryList VarList, ref int current)
		{
			while (current > 0 && VarList[current].IsModified) 
			{
				Successor(VarList, ref current);
			}
			if(current < 0) return;

			if (VarList[current].Position >= 0) RecurseRemove(VarList, ref VarList[current].Position);
			if (VarList[current].Length >= 0) RecurseRemove(VarList, ref VarList[current].Length);
			if (VarList[current].Flags >= 0) RecurseRemove(VarList, ref VarList[current].Flags);
		}

		private EntryList LookForStream(string[] capacity, ref bool foundBlack)
		{
			EntryList var = ReadDirectory(false);
			// Starts at 1 so the root is never removed; the tree is mended only after all matches
			// are marked.
			for (int i = 1; i < var.Count; i++)
			{
				if (ContainsName(var[i].Name, capacity))
				{
					MarkNode(i, var, 0);
					// Removing a black entry can upset the red-black coloring, so RemoveStreams
					// then paints every entry black.
					if (var[i].Color == HorizontalKind.Black) foundBlack = true;
				}
			}
			int i2 = 0;
			RecurseRemove(var, ref i2);
			return var;
		}

		/// <summary>
		/// Empty 128-byte slots are listed too, so a list index equals the entry id used by sibling
		/// and child links. keepData false skips copying the raw entries.
		/// </summary>
		private EntryList ReadDirectory(bool keepData)
		{
			EntryList result = new EntryList();
			long SID = header.RootStartSector();
			byte[] sector = new byte[header.SectorSize];
			while (SID != EndOfChain)
			{
				csvStream.Seek(header.SectorOffset(SID), SeekOrigin.Begin);
				ImageStreamUtil.ReadBytes(csvStream, sector, 0, sector.Length, false);
				for (int off = 0; off < sector.Length; off += 128)
				{
					NodeRecord record = null;
					if (keepData)
					{
						byte[] data = new byte[128];
						System.Array.Copy(sector, off, data, 0, data.Length);
						record = new NodeRecord(data);
					}
					result.Add(new NodeInfo(NodeRecord.GetName(sector, off), NodeRecord.GetFirstIndex(sector, off), NodeRecord.GetSecondIndex(sector, off),
						NodeRecord.GetThirdIndex(sector, off), NodeRecord.GetColor(sector, off), NodeRecord.GetKind(sector, off), record));
				}
				SID = fat.NextSector(SID);
			}
			return result;
		}
		#endregion

		#region Rewrite

		/// <summary>
		/// Copies the file into outStream without the streams in streamsToRemove, and prepares streamName to be written again.
		/// </summary>
		internal void RemoveStreams(Stream outStream, string streamName, string[] streamsToRemove)
		{
			if (disposed) throw new ObjectDisposedException(className);
			if (isExport) ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });

			// Output layout: the header at startPos, then for each directory sector the data of
			// its large streams and of the root's mini stream, followed by the sector itself, then
			// the mini FAT. The FAT is built from scratch.
			rootEntryPosition = -1;
			int entryOffset = -1;
			FatTable newFat = FatTable.Load(header, null);
			int lastDirSector = -1;
			long startPos = outStream.Position;
			byte[] dirSector = new byte[header.SectorSize];
			byte[] dataSector = new byte[header.SectorSize];
			currStream = null;
			bool makeBlack = false;
			EntryList entries = null;
			if (streamsToRemove.Length > 0) entries = LookForStream(streamsToRemove, ref makeBlack);

			long SID = header.RootStartSector();
			outStream.Seek(header.SectorOffset(0, startPos), SeekOrigin.Begin);
			int entryIndex = 0;
			while (SID != EndOfChain)
			{
				csvStream.Seek(header.SectorOffset(SID), SeekOrigin.Begin);
				ImageStreamUtil.ReadBytes(csvStream, dirSector, 0, dirSector.Length, false);
				for (int off = 0; off < dirSector.Length; off += 128)
				{
					ObjectKind kind = NodeRecord.GetKind(dirSector, off);
					if (makeBlack) NodeRecord.SetColor(dirSector, off, HorizontalKind.Black);
					// Entries that stay get their sibling and child links from the mended tree.
					if (entries != null && !entries[entryIndex].IsModified)
					{
						NodeRecord.SetFirstIndex(dirSector, off, entries[entryIndex].Position);
						NodeRecord.SetSecondIndex(dirSector, off, entries[entryIndex].Length);
						NodeRecord.SetThirdIndex(dirSector, off, entries[entryIndex].Flags);
					}

					// Removed entries are zeroed. Otherwise only large streams, the root (whose
					// data is the mini stream) and the target are handled; small streams stay in
					// the copied mini stream.
					if (entries != null && entries[entryIndex].IsModified)
					{
						NodeRecord.Clear(dirSector, off);
					}
					else if (kind == ObjectKind.Stream && (NodeRecord.GetLink(dirSector, off) >= header.MiniStreamCutoff || string.Equals(NodeRecord.GetName(dirSector, off), streamName, StringComparison.InvariantCultureIgnoreCase)) || kind == ObjectKind.Root)
					{
						// Every stream but the target keeps its data. The target keeps its entry
						// with start EndOfChain and size 0, to be written again.
						if (string.Compare(NodeRecord.GetName(dirSector, off), streamName, true, CultureInfo.InvariantCulture) != 0)
						{
							// Here GetDataSize gives the start sector and GetLink the byte size.
							// The new start is the index of the next appended sector.
							long sector = NodeRecord.GetDataSize(dirSector, off);
							long size = NodeRecord.GetLink(dirSector, off);
							long copied = 0;
							if (sector != EndOfChain) NodeRecord.SetDataSize(dirSector, off, newFat.Count);
							while (sector != EndOfChain && copied < size)
							{
								csvStream.Seek(header.SectorOffset(sector), SeekOrigin.Begin);
								ImageStreamUtil.ReadBytes(csvStream, dataSector, 0, dataSector.Length, false);
								ImageStreamUtil.Write(outStream, dataSector, 0, dataSector.Length);
								sector = fat.NextSector(sector);
								copied += header.SectorSize;
								// Sectors are appended one after another, so each FAT entry points
								// to the next index. Whole sectors are copied; e.g. size 5000 with
								// 512-byte sectors copies 10.
								if (sector != EndOfChain && copied < size) newFat.Add((uint)(newFat.Count + 1));
								else newFat.Add(EndOfChainEntry);
							}
						}
						else
						{
							NodeRecord.SetDataSize(dirSector, off, EndOfChain);
							NodeRecord.SetLink(dirSector, off, 0);
							byte[] data = new byte[128];
							System.Array.Copy(dirSector, off, data, 0, data.Length);
							currStream = new NodeRecord(data);
							entryOffset = off;
						}
					}
					entryIndex++;
				}

				if (entryOffset >= 0)
				{
					// This is the absolute offset of the target's entry, taken before its
					// directory sector is written; SaveAndClose rewrites the entry there.
					rootEntryPosition = outStream.Position + entryOffset;
					entryOffset = -1;
				}
				ImageStreamUtil.Write(outStream, dirSector, 0, dirSector.Length);
				newFat.Add(EndOfChainEntry);
				// Each directory sector is linked from the one before; the first becomes the
				// directory start in the header.
				if (lastDirSector > 0) newFat[lastDirSector] = (uint)(newFat.Count - 1);
				else header.SetRootStartSector((uint)(newFat.Count - 1));
				SID = fat.NextSector(SID);
				lastDirSector = newFat.Count - 1;
			}

			// The target must be a stream in the directory.
			if (currStream == null) ErrorHandler.ThrowException(XlsErr.ErrReadOnlyStream, new object[] { string.Empty });

			int lastMiniFatSector = -1;
			// Mini FAT sectors are copied unchanged, since the copied mini stream keeps every mini
			// sector in place.
			long miniSID = header.MiniFatStartSector();
			while (miniSID != EndOfChain)
			{
				csvStream.Seek(header.SectorOffset(miniSID), SeekOrigin.Begin);
				ImageStreamUtil.ReadBytes(csvStream, dataSector, 0, dataSector.Length, false);
				ImageStreamUtil.Write(outStream, dataSector, 0, dataSector.Length);
				newFat.Add(EndOfChainEntry);
				if (lastMiniFatSector > 0) newFat[lastMiniFatSector] = (uint)(newFat.Count - 1);
				else header.SetMiniFatStartSector((uint)(newFat.Count - 1));
				miniSID = fat.NextSector(miniSID);
				lastMiniFatSector = newFat.Count - 1;
			}

			// From here on the object writes. New data goes to the end of outStream after every
			// copied sector, so the target starts at sector newFat.Count. Its FAT entries are not
			// added to newFat; WriteFat produces them from the stream's sector count.
			csvStream = outStream;
			header.HeaderOffset = startPos;
			fat = newFat;
			namedSector = new BlockCache(header, csvStream);
			// root is cleared, so RewriteStream cannot follow this call.
			root = null;
			isExport = true;
			currStream.DataSize(newFat.Count);
			currStream.ChainPointer = 0;
		}

		private void SaveAndClose()
		{
			if (disposed) throw new ObjectDisposedException(className);
			if (!isExport) return;

			// The target is padded to at least MiniStreamCutoff so it is stored in regular
			// sectors, and this padding counts in its size.
			if (currStream.ChainPointer < header.MiniStreamCutoff)
			{
				byte[] padding = new byte[header.MiniStreamCutoff - currStream.ChainPointer];
				WriteRaw(padding, padding.Length);
			}

			// Padding to a whole sector is written but taken back off the size. E.g. 5000 bytes
			// with 512-byte sectors gets 120 zero bytes, keeps size 5000 and spans 10 sectors.
			if (currStream.ChainPointer % header.SectorSize > 0)
			{
				byte[] padding = new byte[header.SectorSize - currStream.ChainPointer % header.SectorSize];
				WriteRaw(padding, padding.Length);
				currStream.ChainPointer -= padding.Length;
			}

			long streamSectors = ((currStream.ChainPointer - 1) >> header.SectorShift) + 1;
			long difatCount, fatCount;
			// The counts must be known before the header is saved, since CalcFatSectors stores
			// them in it.
			CalcFatSectors(fat, header, streamSectors, out difatCount, out fatCount);
			csvStream.Seek(rootEntryPosition, SeekOrigin.Begin);
			currStream.Save(csvStream);
			WriteHeader(csvStream, header);
			// WriteDifat continues where WriteHeader leaves the stream, so its first 436 bytes
			// land in the header's DIFAT array.
			long fatStart = WriteDifat(csvStream, header, fat, streamSectors, difatCount, fatCount);
			WriteFat(csvStream, header, fat, streamSectors, difatCount, fatCount, fatStart);
		}

		/// <summary>
		/// After the copied sectors come the stream sectors, one free sector, the DIFAT sectors,
		/// then the FAT sectors. E.g. with 20 copied, 10 stream and no DIFAT, both DIFAT and FAT
		/// start at 31.
		/// </summary>
		private static long WriteDifat(Stream aStream, SectorHeader hdr, FatTable fatTable, long streamSectors, long difatCount, long fatCount)
		{
			byte[] headerDifat = new byte[436];
			long difatStart = fatTable.Count + 1 + streamSectors;
			long fatStart = difatStart + difatCount;
			// The header holds the first 109 FAT sector ids; unused slots are filled with 0xFF
			// bytes.
			int inHeader = fatCount <= 109 ? (int)fatCount : 109;

			for (int k = 0; k < inHeader; k++)
			{
				ByteBufferHelper.WriteUInt32(headerDifat, k << 2, fatStart + k);
			}
			for (int l = inHeader << 2; l < headerDifat.Length; l++)
			{
				headerDifat[l] = 0xFF;
			}
			ImageStreamUtil.Write(aStream, headerDifat, 0, headerDifat.Length);

			byte[] sector = new byte[hdr.SectorSize];
			// The stream is extended up to the DIFAT start so the free sector exists. WriteFat
			// then writes from where this leaves the position, the start of sector fatStart.
			aStream.Seek(hdr.SectorOffset(difatStart), SeekOrigin.Begin);
			if (aStream.Position > aStream.Length) aStream.SetLength(aStream.Position);

			for (int n = 0; n < difatCount; n++)
			{
				int used = (int)hdr.SectorSize - 4;
				// Each DIFAT sector holds SectorSize/4 - 1 ids plus a link to the next. With
				// 512-byte sectors and 200 FAT sectors, the one DIFAT sector holds (200 - 110) %
				// 127 + 1 = 91 ids.
				if (n == difatCount - 1) used = (int)(((fatCount - 109 - 1) % (hdr.SectorSize / 4 - 1) + 1) << 2);

				for (int p = 0; p < used; p += 4)
				{
					ByteBufferHelper.WriteUInt32(sector, p, fatStart + (p >> 2) + 109 + n * (hdr.SectorSize / 4 - 1));
				}
				for (int q = used; q < hdr.SectorSize - 4; q += 4)
				{
					ByteBufferHelper.WriteUInt32(sector, q, FreeSector);
				}

				if (n == difatCount - 1) ByteBufferHelper.WriteUInt32(sector, (int)hdr.SectorSize - 4, FreeSector);
				else ByteBufferHelper.WriteUInt32(sector, (int)hdr.SectorSize - 4, difatStart + n + 1);

				ImageStreamUtil.Write(aStream, sector, 0, sector.Length);
			}
			return fatStart;
		}

		private static void WriteHeader(Stream aStream, SectorHeader hdr)
		{
			aStream.Seek(hdr.HeaderOffset, SeekOrigin.Begin);
			hdr.Save(aStream);
		}

		private static void WriteFat(Stream aStream, SectorHeader hdr, FatTable fatTable, long streamSectors, long difatCount, long fatCount, long fatStart)
		{
			// Entry order follows the layout from WriteDifat: copied sectors, the stream chain,
			// the free sector, DIFAT marks, then FAT marks.
			for (int i = 0; i < fatTable.Count; i++)
			{
				ImageStreamUtil.WriteUInt32(aStream, fatTable[i]);
			}
			for (int i = 0; i < streamSectors - 1; i++)
			{
				ImageStreamUtil.WriteUInt32(aStream, (uint)(fatTable.Count + i + 1));
			}
			// With no stream sectors, as in RewriteStream, no chain end is written.
			if (streamSectors > 0) ImageStreamUtil.WriteUInt32(aStream, EndOfChainEntry);
			ImageStreamUtil.WriteUInt32(aStream, (uint)FreeSector);

			for (int i = 0; i < difatCount; i++)
			{
				ImageStreamUtil.WriteUInt32(aStream, DifatSectorEntry);
			}
			for (int i = 0; i < fatCount; i++)
			{
				ImageStreamUtil.WriteUInt32(aStream, FatSectorEntry);
			}

			// fatStart + fatCount entries have been written; the rest of the last FAT sector is
			// filled with 0xFF bytes, i.e. free entries.
			for (int i = (int)(((fatStart + fatCount) << 2) % hdr.SectorSize); i < hdr.SectorSize; i++)
			{
				ImageStreamUtil.WriteByte(aStream, 255);
			}
		}

		/// <summary>
		/// This is a fixed point: FAT sectors must also cover themselves and the DIFAT sectors, and
		/// DIFAT sectors appear once more than 109 FAT sectors are needed. With 128 entries per FAT
		/// sector, 255 used sectors need 3 FAT sectors, since 255 + 2 = 257 entries no longer fit
		/// in 256.
		/// </summary>
		private static void CalcFatSectors(FatTable fatTable, SectorHeader hdr, long streamSectors, out long difatCount, out long fatCount)
		{
			long lastDifatCount = 0;
			difatCount = 0;
			fatCount = 0;
			do
			{
				long usedSectors = fatTable.Count + 1 + streamSectors + difatCount;
				long fatSectors = ((usedSectors - 1) >> fatTable.EntriesPerSectorShift()) + 1;
				long lastFatSectors;
				do
				{
					lastFatSectors = fatSectors;
					fatSectors = ((usedSectors + fatSectors - 1) >> fatTable.EntriesPerSectorShift()) + 1;
				}
				while (fatSectors != lastFatSectors);

				fatCount = ((usedSectors + fatSectors - 1) >> fatTable.EntriesPerSectorShift()) + 1;
				lastDifatCount = difatCount;
				if (fatCount > 109) difatCount = (fatCount - 109 - 1) / (hdr.SectorSize / 4 - 1) + 1;
			}
			while (lastDifatCount != difatCount);

			hdr.SetFatSectorCount((uint)fatCount);
			hdr.SetDifatSectorCount((uint)difatCount);
			// The DIFAT starts right after the free sector that follows the stream.
			if (difatCount > 0) hdr.SetDifatStartSector((uint)(fatTable.Count + 1 + streamSectors));
			else hdr.SetDifatStartSector(EndOfChainEntry);
		}

		/// <summary>
		/// Writes the storage with the given path, and everything inside it, as a new file into outStream.
		/// </summary>
		internal void RewriteStream(string name, Stream outStream)
		{
			if (disposed) throw new ObjectDisposedException(className);

			// Builds a standalone file: header, large-stream data, mini stream, mini FAT,
			// directory, then DIFAT and FAT. No stream is appended, so streamSectors is 0.
			FatTable newFat = FatTable.Load(header, null);
			MiniFatTable newMiniFat = MiniFatTable.Load(header, null, null);
			long startPos = outStream.Position;
			byte[] buffer = new byte[header.SectorSize];
			currStream = null;
			EntryList entries;
			NodeInfo storage = OpenEntry(name, out entries);
			// An unknown path returns without writing anything.
			if (storage == null) return;

			outStream.Seek(header.SectorOffset(0, startPos), SeekOrigin.Begin);
			// root must still be loaded; RemoveStreams clears it.
			NodeRecord newRoot = new NodeRecord(root.Data);
			using (MemoryStream miniStream = new MemoryStream())
			{
				CopyStreams(storage, entries, outStream, newFat, buffer, miniStream, newMiniFat, true);
				WriteMiniStream(outStream, miniStream, newFat, newMiniFat, newRoot);
			}

			long streamSectors = 0;
			long difatCount, fatCount;
			CalcFatSectors(newFat, header, streamSectors, out difatCount, out fatCount);
			WriteMiniFat(outStream, header, newFat, newMiniFat);
			WriteDirectory(outStream, storage, entries, header, newFat, newRoot);
			// The header goes out after the blocks whose writers set its fields.
			WriteHeader(outStream, header);
			long fatStart = WriteDifat(outStream, header, newFat, streamSectors, difatCount, fatCount);
			WriteFat(outStream, header, newFat, streamSectors, difatCount, fatCount, fatStart);
		}

		private void WriteDirectory(Stream aStream, NodeInfo storage, EntryList entries, SectorHeader hdr, FatTable newFat, NodeRecord newRoot)
		{
			// The storage's children become children of the new root; the storage entry itself is
			// not written.
			int firstChild = storage.Record.ThirdIndex();
			storage.Record.ThirdIndex(-1);
			long rootPos = aStream.Position;
			newRoot.Save(aStream);
			// The new root takes index 0, so entries written after it count from 1.
			int entryCount = 1;
			hdr.SetRootStartSector((uint)newFat.Count);
			WriteDirectoryEntries(aStream, firstChild, entries, ref entryCount);

			long entriesPerSector = hdr.SectorSize / 128;
			// With 512-byte sectors 4 entries fit per sector, so 6 entries take 2 sectors and 2
			// empty entries pad the last one.
			long dirSectors = 1 + (entryCount - 1) / entriesPerSector;
			long usedInLast = entryCount % entriesPerSector;
			if (usedInLast > 0)
			{
				long emptyEntries = entriesPerSector - usedInLast;
				byte[] empty = new byte[128];
				for (int i = 0; i < emptyEntries; i++)
				{
					aStream.Write(empty, 0, empty.Length);
				}
			}
			AddChain(newFat, dirSectors);

			// The root is written again now that its child index, the last entry written, is
			// known; then the stream returns to the end.
			aStream.Position = rootPos;
			newRoot.ThirdIndex(entryCount - 1);
			newRoot.Save(aStream);
			aStream.Seek(0, SeekOrigin.End);
			hdr.SetDirectorySectorCount(0);
		}

		/// <summary>
		/// Entries are written post-order, so entryCount - 1 after each call is the index of that
		/// subtree's top entry, which the parent then links to.
		/// </summary>
		private void WriteDirectoryEntries(Stream aStream, int index, EntryList entries, ref int entryCount)
		{
			NodeInfo node = entries[index];
			int child = node.Flags;
			if (child >= 0)
			{
				WriteDirectoryEntries(aStream, child, entries, ref entryCount);
				node.Record.ThirdIndex(entryCount - 1);
			}

			int left = node.Position;
			if (left >= 0)
			{
				WriteDirectoryEntries(aStream, left, entries, ref entryCount);
				node.Record.FirstIndex(entryCount - 1);
			}

			int right = node.Length;
			if (right >= 0)
			{
				WriteDirectoryEntries(aStream, right, entries, ref entryCount);
				node.Record.SecondIndex(entryCount - 1);
			}

			node.Record.Save(aStream);
			entryCount = entryCount + 1;
		}

		private void WriteMiniFat(Stream aStream, SectorHeader hdr, FatTable newFat, MiniFatTable newMiniFat)
		{
			// The mini FAT starts at the next free sector. 130 entries take 520 bytes, so 2
			// sectors with 504 bytes of 0xFF, meaning free entries.
			hdr.SetMiniFatStartSector((uint)newFat.Count);
			int byteCount = newMiniFat.Count * 4;
			for (int i = 0; i < newMiniFat.Count; i++)
			{
				ImageStreamUtil.WriteUInt32(aStream, newMiniFat[i]);
			}

			byte[] filler = new byte[] { 255 };
			long used = byteCount % hdr.SectorSize;
			if (used > 0)
			{
				long missing = hdr.SectorSize - used;
				for (int i = 0; i < missing; i++)
				{
					ImageStreamUtil.Write(aStream, filler, 0, filler.Length);
				}
			}

			hdr.SetMiniFatSectorCount(1u + (uint)(byteCount - 1) / hdr.SectorSize);
			long miniFatSectors = 1 + (byteCount - 1) / hdr.SectorSize;
			AddChain(newFat, miniFatSectors);
		}

		private void WriteMiniStream(Stream aStream, MemoryStream miniStream, FatTable newFat, MiniFatTable newMiniFat, NodeRecord newRoot)
		{
			// With no small streams, the root gets no data chain and size 0.
			if (miniStream.Length == 0)
			{
				newRoot.DataSize(EndOfChain);
				newRoot.Link(0);
				return;
			}

			newRoot.DataSize(newFat.Count);
			newRoot.Link(miniStream.Length);
			// The mini stream holds whole mini sectors only, so newMiniFat.Count tells how full
			// the last sector is. 13 mini sectors at 8 per sector leave 5 in the last, needing 192
			// bytes of padding and 2 sectors.
			miniStream.WriteTo(aStream);

			long miniPerSector = 1 << (header.SectorShift - header.MiniSectorShift());
			long used = newMiniFat.Count % miniPerSector;
			if (used > 0)
			{
				long padding = (miniPerSector - used) << header.MiniSectorShift();
				byte[] filler = new byte[padding];
				ImageStreamUtil.Write(aStream, filler, 0, filler.Length);
			}

			long sectors = 1 + (newMiniFat.Count - 1) / miniPerSector;
			AddChain(newFat, sectors);
		}

		/// <summary>
		/// Builds a chain of consecutive sectors from the current end; e.g. Count 40 and 3 sectors
		/// adds 41, 42 and an end mark. At least one entry is always added.
		/// </summary>
		private static void AddChain(FatTable fatTable, long sectorCount)
		{
			for (long i = 0; i < sectorCount - 1; i++)
			{
				fatTable.Add((uint)(fatTable.Count + 1));
			}
			fatTable.Add(EndOfChainEntry);
		}

		private void CopyStreams(NodeInfo node, EntryList entries, Stream outStream, FatTable newFat, byte[] buffer, MemoryStream miniStream, MiniFatTable newMiniFat, bool isTop)
		{
			if (node == null) return;

			// Every copied entry is painted black.
			NodeRecord.SetColor(node.Record.Data, 0, HorizontalKind.Black);
			if (node.Kind == ObjectKind.Stream)
			{
				CopyStream(node.Record, outStream, newFat, buffer, miniStream, newMiniFat);
			}

			// The top storage's siblings lie outside it and are skipped; below it, siblings and
			// children are followed.
			if (!isTop)
			{
				int left = node.Position;
				if (left >= 0) CopyStreams(entries[left], entries, outStream, newFat, buffer, miniStream, newMiniFat, false);

				int right = node.Length;
				if (right >= 0) CopyStreams(entries[right], entries, outStream, newFat, buffer, miniStream, newMiniFat, false);
			}

			int child = node.Flags;
			if (child >= 0) CopyStreams(entries[child], entries, outStream, newFat, buffer, miniStream, newMiniFat, false);
		}

		private void CopyStream(NodeRecord record, Stream outStream, FatTable newFat, byte[] buffer, MemoryStream miniStream, MiniFatTable newMiniFat)
		{
			// Size decides the storage as when reading: data under MiniStreamCutoff goes to the
			// new mini stream.
			if (record.Link() < header.MiniStreamCutoff)
			{
				CopyMiniStream(record, miniStream, newMiniFat);
				return;
			}

			long sector = record.DataSize();
			long size = record.Link();
			long copied = 0;
			if (sector != EndOfChain) record.DataSize(newFat.Count);

			while (sector != EndOfChain && copied < size)
			{
				csvStream.Seek(header.SectorOffset(sector), SeekOrigin.Begin);
				ImageStreamUtil.ReadBytes(csvStream, buffer, 0, buffer.Length, false);
				ImageStreamUtil.Write(outStream, buffer, 0, buffer.Length);
				sector = fat.NextSector(sector);
				copied += header.SectorSize;
				if (sector != EndOfChain && copied < size) newFat.Add((uint)(newFat.Count + 1));
				else newFat.Add(EndOfChainEntry);
			}
		}

		private void CopyMiniStream(NodeRecord record, MemoryStream miniStream, MiniFatTable newMiniFat)
		{
			byte[] miniSector = new byte[header.MiniSectorSize()];
			long miniPerSector = 1 << (header.SectorShift - header.MiniSectorShift());
			long start = record.DataSize();
			// The new start is the next mini sector index, and the chain is appended consecutively
			// like the FAT chains.
			if (start != EndOfChain) record.DataSize(newMiniFat.Count);

			long miniSID = start;
			while (miniSID != EndOfChain)
			{
				// This is the same mapping as in WriteStreamData: mini sector 13 at 8 per sector
				// is sector 1 of the root chain, offset 320 with 64-byte mini sectors.
				long sectorIndex = miniSID >> (header.SectorShift - header.MiniSectorShift());
				long SID = fat.GetSector(root.DataSize(), sectorIndex);
				long offset = (miniSID % miniPerSector) << header.MiniSectorShift();
				csvStream.Seek(header.SectorOffset(SID) + offset, SeekOrigin.Begin);
				ImageStreamUtil.ReadBytes(csvStream, miniSector, 0, miniSector.Length, true);
				ImageStreamUtil.Write(miniStream, miniSector, 0, miniSector.Length);
				miniSID = miniFat.NextSector(miniSID);
				if (miniSID != EndOfChain) newMiniFat.Add((uint)(newMiniFat.Count + 1));
				else newMiniFat.Add(EndOfChainEntry);
			}
		}
		#endregion
	}
}
