using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FlexCel.Core;
using XlsRecords;

namespace Support
{
	/// <summary>
	/// One entry as the central directory lists it; the CRC and sizes come from there, not from the
	/// local header.
	/// </summary>
	internal class ZipFileEntry
	{
		private String fileName;
		private ErrorKind cMethod;
		private long localHeaderPosition;
		private DateTime modificationTime;
		private UInt32 crc32;
		private uint compressedSize;
		private uint uncompressedSize;

		public ZipFileEntry(String fileName, long localHeaderPosition, ErrorKind cMethod, DateTime modificationTime, uint crc32, uint compressedSize, uint uncompressedSize)
				 {
			this.fileName = fileName;
			this.localHeaderPosition = localHeaderPosition;
			this.cMethod = cMethod;
			this.modificationTime = modificationTime;
			this.crc32 = crc32;
			this.compressedSize = compressedSize;
			this.uncompressedSize = uncompressedSize;
				}

		public String FileName { get { return fileName; } }
		public long GetOffset() { return localHeaderPosition; }
		public ErrorKind GetCompressionMethod() { return cMethod; }
		public DateTime GetLastModified() { return modificationTime; }
		public UInt32 GetCrc() { return crc32; }
		public void SetCrc(UInt32 value) { crc32 = value; }
		public UInt32 GetCompressedSize() { return compressedSize; }
		public void SetCompressedSize(UInt32 value) { compressedSize = value; }
		public UInt32 GetUncompressedSize() { return uncompressedSize; }
		public void SetUncompressedSize(UInt32 value) { uncompressedSize = value; }
	}

	/// <summary>
	/// Keeps entries both in archive order and by name. A duplicate name appears twice in the list,
	/// while the name lookup returns the last one added.
	/// </summary>
	internal class ZipEntryCollection
	{
		private List<ZipFileEntry> entryList;
		private Dictionary<String, ZipFileEntry> entryIndex;

		public ZipEntryCollection()
		{
			entryList = new List<ZipFileEntry>();
			entryIndex = new Dictionary<string, ZipFileEntry>();
		}

		public void Add(ZipFileEntry item) { entryList.Add(item); entryIndex[item.FileName] = item; }
		public void Clear() { entryList.Clear(); entryIndex.Clear(); }
		public bool Contains(String fileName) { return entryIndex.ContainsKey(fileName); }
		public int Count { get { return entryList.Count; } }
		/// <summary>
		/// Throws KeyNotFoundException for an unknown name, so check Contains first.
		/// </summary>
		public ZipFileEntry GetByName(String fileName) { return entryIndex[fileName]; }
		public ZipFileEntry GetAt(int index) { return entryList[index]; }

		/// <summary>
		/// Returns the last element in the list
		/// </summary>
		public ZipFileEntry GetLast()
		{
			// ThrowException raises for an empty collection, so GetAt runs only when Count > 0.
			if (Count == 0) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, new object[0]);
			return GetAt(Count - 1);
		}
	}

	/// <summary>
	/// First 6 bytes of a central directory record: the 4-byte signature and the 2-byte version
	/// made by.
	/// </summary>
	internal struct ZipCentralSignature
	{
		public const int HeaderLength = 6;
		public Byte[] bytes;

		/// <summary>
		/// Returns a new empty PkSignature structure
		/// </summary>
		public static ZipCentralSignature Create()
		{
			ZipCentralSignature result = new ZipCentralSignature();
			result.bytes = new Byte[HeaderLength];
			return result;
		}

		/// <summary>
		/// Central directory header signature (4 bytes )
		/// </summary>
		public UInt32 GetSignature() { return (UInt32)ByteBufferHelper.ReadUInt32(bytes, 0); }
		public void SetSignature(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 0, value); }

		/// <summary>
		/// Version made by (2 bytes)
		/// </summary>
		public void SetVersion(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 4, value); }
	}

	internal struct ZipLocalSignature
	{
		public const int HeaderLength = 4;
		public Byte[] bytes;

		/// <summary>
		/// Returns a new empty PkLocalSignature structure
		/// </summary>
		public static ZipLocalSignature Create()
		{
			ZipLocalSignature result = new ZipLocalSignature();
			result.bytes = new Byte[HeaderLength];
			return result;
		}

		/// <summary>
		/// Local file header signature (4 bytes)
		/// </summary>
		public UInt32 GetSignature() { return (UInt32)ByteBufferHelper.ReadUInt32(bytes, 0); }
		public void SetSignature(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 0, value); }
	}

	/// <summary>
	/// These 26 bytes have the same layout in central and local headers. In a central record they
	/// follow ZipCentralSignature; in a local record they follow the 4-byte local signature.
	/// </summary>
	internal struct ZipCentralFileHeader
	{
		public const int HeaderLength = 26;
		public Byte[] bytes;

		/// <summary>
		/// Returns a new empty ZipLocalFileHeader structure
		/// </summary>
		public static ZipCentralFileHeader Create()
		{
			ZipCentralFileHeader result = new ZipCentralFileHeader();
			result.bytes = new Byte[HeaderLength];
			return result;
		}


		/// <summary>
		///  Version needed to extract (2 bytes)
		/// </summary>
		public void SetVersionMadeBy(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 0, value); }

		/// <summary>
		///  General purpose bit flag (2 bytes)
		/// </summary>
		public UInt16 GetFlags() { return (UInt16)ByteBufferHelper.ReadUInt16(bytes, 2); }
		public void SetFlags(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 2, value); }

		/// <summary>
		/// Compression method (2 bytes)
		/// </summary>
		public UInt16 CompressionMethod { get { return (UInt16)ByteBufferHelper.ReadUInt16(bytes, 4); } set { ByteBufferHelper.WriteUInt16(bytes, 4, value); } }

		/// <summary>
		/// File last modification time (2 bytes)
		/// </summary>
		public UInt16 GetModTime() { return (UInt16)ByteBufferHelper.ReadUInt16(bytes, 6); }
		public void SetModTime(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 6, value); }

		/// <summary>
		/// File last modification date (2 bytes)
		/// </summary>
		public UInt16 GetModDate() { return (UInt16)ByteBufferHelper.ReadUInt16(bytes, 8); }
		public void SetModDate(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 8, value); }

		/// <summary>
		/// CRC-32 of uncompressed data (4 bytes)
		/// </summary>
		public UInt32 GetCrc() { return (UInt32)ByteBufferHelper.ReadUInt32(bytes, 10); }
		public void SetCrc(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 10, value); }

		/// <summary>
		/// Compressed size  (4 bytes)
		/// </summary>
		public UInt32 GetCompressedSize() { return (UInt32)ByteBufferHelper.ReadUInt32(bytes, 14); }
		public void SetCompressedSize(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 14, value); }

		/// <summary>
		/// Uncompressed size (4 bytes)
		/// </summary>
		public UInt32 GetUncompressedSize() { return (UInt32)ByteBufferHelper.ReadUInt32(bytes, 18); }
		public void SetUncompressedSize(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 18, value); }

		/// <summary>
		/// File name length (2 bytes)
		/// </summary>
		public UInt16 GetFileNameLength() { return (UInt16)ByteBufferHelper.ReadUInt16(bytes, 22); }
		public void SetFileNameLength(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 22, value); }

		/// <summary>
		/// Extra field length (2 bytes)
		/// </summary>
		public UInt16 GetExtraLength() { return (UInt16)ByteBufferHelper.ReadUInt16(bytes, 24); }
		public void SetExtraLength(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 24, value); }
	}

	/// <summary>
	/// Last 14 bytes of the fixed central record, so 6 + 26 + 14 = 46 bytes come before the name.
	/// </summary>
	internal struct ZipEntryLocation
	{
		public const int HeaderLength = 14;
		public Byte[] bytes;

		/// <summary>
		/// Returns a new empty ZipEntryLocation structure
		/// </summary>
		public static ZipEntryLocation Create()
		{
			ZipEntryLocation result = new ZipEntryLocation();
			result.bytes = new Byte[HeaderLength];
			return result;
		}

		/// <summary>
		/// File comment length (2 bytes)
		/// </summary>
		public UInt16 GetCommentLength() { return (UInt16)ByteBufferHelper.ReadUInt16(bytes, 0); }

		/// <summary>
		/// File comment length (2 bytes)
		/// </summary>
		public void SetCommentLength(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 0, value); }

		/// <summary>
		/// Disk number start (2 bytes)
		/// </summary>
		public void SetDiskNumber(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 2, value); }

		/// <summary>
		/// Internal file attributes (2 bytes)
		/// </summary>
		public void SetInternalAttributes(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 4, value); }

		/// <summary>
		/// External file attributes (4 bytes)
		/// </summary>
		public void SetExternalAttributes(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 6, value); }

		/// <summary>
		/// Relative offset of local header (4 bytes)
		/// </summary>
		public UInt32 GetLocalHeaderOffset() { return (UInt32)ByteBufferHelper.ReadUInt32(bytes, 10); }
		public void SetLocalHeaderOffset(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 10, value); }
	}

	/// <summary>
	/// End-of-central-directory record without its trailing comment. Entry counts are 16-bit, so at
	/// most 65535 entries can be listed.
	/// </summary>
	internal struct ZipEndOfCentralDirectory
	{
		public const int HeaderLength = 22;
		public Byte[] bytes;

		/// <summary>
		/// Returns a new empty CentralDirEnd structure
		/// </summary>
		public static ZipEndOfCentralDirectory Create()
		{
			ZipEndOfCentralDirectory result = new ZipEndOfCentralDirectory();
			result.bytes = new Byte[HeaderLength];
			return result;
		}

		/// <summary>
		/// End of central dir signature (4 bytes)
		/// </summary>
		public UInt32 GetSignature() { return (UInt32)ByteBufferHelper.ReadUInt32(bytes, 0); }
		public void SetSignature(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 0, value); }

		/// <summary>
		/// disk number 
		/// </summary>
		public void SetDiskNumber(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 4, value); }

		/// <summary>
		/// disk start number 
		/// </summary>
		public void SetCentralDirectoryDisk(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 6, value); }

		/// <summary>
		/// number of entries on this disk 
		/// </summary>
		public void SetEntriesOnDisk(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 8, value); }

		/// <summary>
		/// total number of entries 
		/// </summary>
		public UInt16 GetTotalEntries() { return (UInt16)ByteBufferHelper.ReadUInt16(bytes, 10); }
		public void SetTotalEntriesValue(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 10, value); }

		/// <summary>
		/// central directory size 
		/// </summary>
		public void SetCentralDirectorySize(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 12, value); }

		/// <summary>
		/// offset of start of central directory 
		/// </summary>
		public UInt32 GetCentralDirectoryOffset() { return (UInt32)ByteBufferHelper.ReadUInt32(bytes, 16); }
		public void SetCentralDirectoryOffset(UInt32 value) { ByteBufferHelper.WriteUInt32(bytes, 16, value); }

		/// <summary>
		/// zipfile comment length 
		/// </summary>
		public UInt16 GetCommentLength() { return (UInt16)ByteBufferHelper.ReadUInt16(bytes, 20); }
		public void SetCommentLengthValue(UInt16 value) { ByteBufferHelper.WriteUInt16(bytes, 20, value); }
	}

	/// <summary>
	/// All entries are read from one shared stream, and every GetFile moves that stream's position.
	/// </summary>
	internal class ZipArchiveReader : IDisposable
	{
		#region Variables
		private ZipEntryCollection entries;
		private Stream baseStream;
		private bool ownsStream;
		#endregion

		#region Constructor
		public ZipArchiveReader()
		{
			entries = new ZipEntryCollection();
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Opens a file in Zip format. Throws a FlxException if the fie isn't a valid zip file.
		/// The fille will be opened in read only position, and data will be read progressively as needed.
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="disposeStream">
		/// If true, the stream will be disposed along with this zip object.
		/// </param>
		public void Open(Stream stream, bool disposeStream)
		{
			if (!TryOpen(stream, disposeStream)) FlxMessages.ThrowException(FlxErr.ErrInvalidZip, new object[0]);
		}

		/// <summary>
		/// Opens a file in Zip format. Returns false if the file is not a valid Zip file.
		/// </summary>
		/// <param name="disposeStream">
		/// If true, the stream will be disposed along with this zip object.
		/// </param>
		public bool TryOpen(Stream stream, bool disposeStream)
		{
			// Releases any previous archive, including its stream if owned, before taking the new
			// one.
			Reset();

			try
			{
				ownsStream = disposeStream;
				baseStream = stream;

				// On a false return the stream stays attached with the requested ownership; Reset
				// or Dispose releases it.
				if (!ReadContents(stream, entries)) return false;
			}
			catch (Exception)
			{
				// Drops half-read entries and an owned stream, then rethrows the original
				// exception.
				Reset();
				throw;
			}

			return true;
		}

		/// <summary>
		/// Clears the zip file, releasing all temporary resources used (including disposing the parent
		/// stream if necessary).
		/// </summary>
		public void Reset()
		{
			if (entries != null) entries.Clear();
			// A stream opened with disposeStream false is never disposed here, and its reference
			// is kept.
			if (ownsStream && baseStream != null)
			{
				baseStream.Dispose();
				baseStream = null;
			}
		}

		public bool Contains(String fileName)
		{
			return entries.Contains(fileName);
		}

		public Stream GetFile(String fileName)
		{
			return GetFile(entries.GetByName(fileName));
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Returns a stream with the contents of an entry.
		/// </summary>
		private Stream GetFile(ZipFileEntry de)
		{
			// CheckLocalHeader leaves the position at the first data byte, which is where the
			// returned stream starts reading.
			baseStream.Position = de.GetOffset();
			if (!CheckLocalHeader(baseStream)) FlxMessages.ThrowException(FlxErr.ErrInvalidLocalHeader, new object[0]);

			// Only stored and deflated entries can be read; any other method throws.
			switch (de.GetCompressionMethod())
			{
				case ErrorKind.Stored:
					return new ZipStoredStream(baseStream, de, false);

				case ErrorKind.Deflate:
					return new ZipInflateStream(baseStream, de);
			}
			FlxMessages.ThrowException(FlxErr.ErrCompressionNotSupported, new object[0]);
			return null;//Note this won't be reached, but it is needed.
		}

		/// <summary>
		/// Reads in the table of contents of the zip file.
		/// </summary>
		private static bool ReadContents(Stream stream, ZipEntryCollection zipContents)
		{

			// Scans backwards for the end record. It has no fixed place, because a comment of up
			// to 65535 bytes may follow it.
			const int CentralDirStructSize = ZipEndOfCentralDirectory.HeaderLength;

			long fileLen = stream.Length;

			//Search for the end of the central dir.
			int offset = 0;
			int bytesRead = 0;
			int disknumber = 0;
			// CentralDirPos counts back from the buffer end to the candidate start. disknumber is
			// the number of bytes after the candidate, and a candidate counts only when its
			// comment length equals that number.
			int CentralDirPos = CentralDirStructSize;
			byte[] MyArray = null;
			while (disknumber <= 0xffff)
			{
				if (bytesRead - CentralDirPos < 0)
				{
					CentralDirPos = CentralDirStructSize;
					// Windows of up to 1024 bytes are read from the end and overlap by 21 bytes,
					// so the next candidate, one byte further back, is still read whole.
					bytesRead = 1024;
					if (fileLen - offset < bytesRead) bytesRead = (int)(fileLen - offset);

					// Fewer than 22 bytes left means the file start was reached, or the file is
					// shorter than one record: not a zip.
					if (bytesRead < CentralDirStructSize) return false;

					MyArray = new byte[bytesRead];
					stream.Seek(-offset - bytesRead, SeekOrigin.End);
					stream.Read(MyArray, 0, bytesRead);
					offset += bytesRead - CentralDirStructSize + 1;
				}

				if (MyArray == null) return false;
                ZipEndOfCentralDirectory EndCentralDir = ZipEndOfCentralDirectory.Create();
                Array.Copy(MyArray, bytesRead - CentralDirPos, EndCentralDir.bytes, 0, CentralDirStructSize);

                if (EndCentralDir.GetSignature() == 0x06054b50 && EndCentralDir.GetCommentLength() == disknumber)
				{
					// The third value is derived from the record position and serves as the limit
					// for every central directory read.
					return ParseCentralDir(stream, zipContents, (fileLen - offset) + bytesRead - CentralDirPos, EndCentralDir.GetCentralDirectoryOffset(), EndCentralDir.GetTotalEntries());
				}
				disknumber++;
				CentralDirPos++;
			}

			return false;
		}

		private static bool ParseCentralDir(Stream stream, ZipEntryCollection zipContents, long cdEndPositionLen, long startofCDPosition, int totalEntries)
		{
			// Rejects a central directory offset that is negative or not before that limit.
			if (startofCDPosition < 0 || startofCDPosition >= cdEndPositionLen) return false;

			stream.Seek(startofCDPosition, SeekOrigin.Begin);

			if (zipContents != null) zipContents.Clear();

            // Any entry that fails makes the whole open fail; entries already added stay in the
            // collection.
            for (int i = 0; i < totalEntries; i++)
			{
				ZipFileEntry zf = ReadCentralEntry(stream, cdEndPositionLen);
				if (zf == null) return false;
				if (zipContents != null) zipContents.Add(zf);
			}
			return true;
		}

		private static ZipFileEntry ReadCentralEntry(Stream stream, long cdEndPositionLen)
		{
			//Read the center directory header
			ZipCentralSignature centralHeader = ZipCentralSignature.Create();
			// Each part is checked against the limit before it is read, and crossing it yields
			// null.
			if (stream.Position + ZipCentralSignature.HeaderLength > cdEndPositionLen) return null;
			stream.Read(centralHeader.bytes, 0, ZipCentralSignature.HeaderLength);
			if (centralHeader.GetSignature() != 0x02014b50) return null;

			//Read the local header structure
			ZipCentralFileHeader LocalHead = ZipCentralFileHeader.Create();
			if (stream.Position + ZipCentralFileHeader.HeaderLength > cdEndPositionLen) return null;
			stream.Read(LocalHead.bytes, 0, ZipCentralFileHeader.HeaderLength);

			//Read the rest of the central header
			ZipEntryLocation CentralInfo = ZipEntryLocation.Create();
			if (stream.Position + ZipEntryLocation.HeaderLength > cdEndPositionLen) return null;
			stream.Read(CentralInfo.bytes, 0, ZipEntryLocation.HeaderLength);

			//Read the name
			bool supported;
			String fileName = ReadFileName(stream, LocalHead.GetFileNameLength(), IsUtf8Name(LocalHead.GetFlags()), out supported);
			if (!supported) return null;

			//skip extra field.
			if (stream.Position + LocalHead.GetExtraLength() + CentralInfo.GetCommentLength() > cdEndPositionLen) return null;
			// The extra field and the entry comment follow the name and are skipped together.
			stream.Seek(LocalHead.GetExtraLength() + CentralInfo.GetCommentLength(), SeekOrigin.Current);

			return new ZipFileEntry(fileName, CentralInfo.GetLocalHeaderOffset(), (ErrorKind)LocalHead.CompressionMethod, ConvertDosDateTime(LocalHead.GetModDate(), LocalHead.GetModTime()), LocalHead.GetCrc(), LocalHead.GetCompressedSize(), LocalHead.GetUncompressedSize());
		}

		/// <summary>
		/// Reads and checks a local header signature. returns false if the header is not correct.
		/// </summary>
		private static bool CheckLocalHeader(Stream stream)
		{
			// Local headers are bounded by the stream length, not by the central directory limit.
			long cdEndPositionLen = stream.Length;
			ZipLocalSignature PkSignature = ZipLocalSignature.Create();
			if (stream.Position + ZipLocalSignature.HeaderLength > cdEndPositionLen) return false;
			stream.Read(PkSignature.bytes, 0, ZipLocalSignature.HeaderLength);
			if (PkSignature.GetSignature() != 0x04034b50) return false;

			ZipCentralFileHeader LocalHead = ZipCentralFileHeader.Create();
			if (stream.Position + ZipCentralFileHeader.HeaderLength > cdEndPositionLen) return false;
			stream.Read(LocalHead.bytes, 0, ZipCentralFileHeader.HeaderLength);

			if (stream.Position + LocalHead.GetFileNameLength() + LocalHead.GetExtraLength() > cdEndPositionLen) return false;
			// The local name and extra field are skipped unread, so the entry keeps the central
			// directory's name, sizes and CRC.
			stream.Seek(LocalHead.GetFileNameLength() + LocalHead.GetExtraLength(), SeekOrigin.Current);

			return true;
		}

		/// <summary>
		/// Extracts the current file name from the stream. If possible, it will interpret UTF-8, else it will use
		/// the standard PC set (IBM 437).
		/// </summary>
		private static String ReadFileName(Stream stream, uint entryNameLen, bool unicode, out bool supported)
		{
			supported = false;
			String FileName = "";
			// A name running past the stream end leaves supported false, which rejects the entry.
			if (stream.Position + entryNameLen > stream.Length) return FileName;
			Byte[] buffer = new Byte[entryNameLen];
			stream.Read(buffer, 0, (int)entryNameLen);
			if (unicode)
			{
				FileName = Encoding.UTF8.GetString(buffer);
			}
			else //Old compatibility mode.
			{
				Encoding Latin = Encoding.GetEncoding("IBM437");
				FileName = Latin.GetString(buffer);
			}
			supported = true;
			return FileName;
		}

		private static bool IsUtf8Name(UInt16 generalPurposeFlag)
		{
			// General purpose bit 11 marks a UTF-8 name.
			return (generalPurposeFlag & 0x800) != 0;
		}

		internal static DateTime ConvertDosDateTime(UInt16 dosDate, UInt16 dosTime)
		{
			// DOS date: day in bits 0-4, month in bits 5-8, years since 1980 in bits 9-15. A zero
			// month or day becomes 1, so an all-zero date still converts.
			int month = (dosDate >> 5) & 15;
			if (month <= 0) month = 1;

			int day = (dosDate & 31);
			if (day <= 0) day = 1;

			// DOS time: hours in bits 11-15, minutes in bits 5-10, halved seconds in bits 0-4, so
			// seconds are always even; 27189 gives 13:17:42. An hour above 23, a minute or second
			// above 59, or a day past the month's end makes the DateTime constructor throw.
			return new DateTime(1980 + (dosDate >> 9), month, day, dosTime >> 11, (dosTime >> 5) & 63, (dosTime & 31) << 1, 0);
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// There is no finalizer, so an owned stream is disposed only by an explicit Dispose or
		/// Reset.
		/// </summary>
		protected void Dispose(bool itIsSafeToAlsoFreeManagedObjects)
		{
			if (itIsSafeToAlsoFreeManagedObjects)
			{
				Reset();
			}
		}

		#endregion

	}
}
