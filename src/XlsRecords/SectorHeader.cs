using System;
using System.IO;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	/// <summary>
	/// The 512 byte header of an OLE compound file: sector sizes, where the FAT, directory and mini FAT start.
	/// </summary>
	internal class SectorHeader
	{
		private static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
		internal const int HeaderSize = 512;
		/// <summary>Size of the part written by Save; the DIFAT array follows it.</summary>
		internal const int FixedSize = 76;

		private readonly byte[] Data = new byte[HeaderSize];
		internal bool Invalid;
		/// <summary>Position of the header in the stream.</summary>
		internal long HeaderOffset;

		/// <summary>
		/// Reads in a loop because Stream.Read may return fewer bytes than asked. A short read, a
		/// wrong signature, or a sector shift other than 9 or 12 (512 or 4096 byte sectors) is
		/// rejected.
		/// </summary>
		internal SectorHeader(Stream aStream, bool avoidExceptions)
		{
			HeaderOffset = aStream.Position;
			int read = 0;
			while (read < HeaderSize)
			{
				int r = aStream.Read(Data, read, HeaderSize - read);
				if (r <= 0) break;
				read += r;
			}
			bool ok = read == HeaderSize;
			for (int i = 0; ok && i < Signature.Length; i++) ok = Data[i] == Signature[i];
			if (ok) ok = SectorShift == 9 || SectorShift == 12;
			if (!ok)
			{
				// With avoidExceptions set, callers must check Invalid, because the header data is
				// then unusable.
				if (avoidExceptions) { Invalid = true; return; }
				ErrorHandler.ThrowException(XlsErr.ErrFileIsNotXLS);
			}
		}

		internal int SectorShift { get { return ByteBufferHelper.ReadUInt16(Data, 30); } }
		internal uint SectorSize { get { return 1u << SectorShift; } }
		internal uint BlockSize { get { return SectorSize; } }
		internal int MiniSectorShift() { return ByteBufferHelper.ReadUInt16(Data, 32); }
		internal int MiniSectorSize() { return 1 << MiniSectorShift(); }
		internal uint MiniStreamCutoff { get { return (uint)ByteBufferHelper.ReadUInt32(Data, 56); } }

		internal long FatSectorCount() { return ByteBufferHelper.ReadUInt32(Data, 44); }
		internal long RootStartSector() { return ByteBufferHelper.ReadUInt32(Data, 48); }
		internal long MiniFatStartSector() { return ByteBufferHelper.ReadUInt32(Data, 60); }
		internal long DifatStartSector() { return ByteBufferHelper.ReadUInt32(Data, 68); }
		/// <summary>Entry i of the DIFAT array in the header (the first 109 FAT sectors).</summary>
		internal long HeaderDifat(int i) { return ByteBufferHelper.ReadUInt32(Data, FixedSize + (i << 2)); }

		internal void SetDirectorySectorCount(uint value) { ByteBufferHelper.WriteUInt32(Data, 40, value); }
		internal void SetFatSectorCount(uint value) { ByteBufferHelper.WriteUInt32(Data, 44, value); }
		internal void SetRootStartSector(uint value) { ByteBufferHelper.WriteUInt32(Data, 48, value); }
		internal void SetMiniFatStartSector(uint value) { ByteBufferHelper.WriteUInt32(Data, 60, value); }
		internal void SetMiniFatSectorCount(uint value) { ByteBufferHelper.WriteUInt32(Data, 64, value); }
		internal void SetDifatStartSector(uint value) { ByteBufferHelper.WriteUInt32(Data, 68, value); }
		internal void SetDifatSectorCount(uint value) { ByteBufferHelper.WriteUInt32(Data, 72, value); }

		/// <summary>Position in the stream of sector sid.</summary>
		internal long SectorOffset(long sid)
		{
			return SectorOffset(sid, HeaderOffset);
		}

		internal long SectorOffset(long sid, long headerOffset)
		{
			// Sector 0 starts right after the 512 byte header, hence sid + 1. With shift 9, sector
			// 3 is at headerOffset + 2048.
			return headerOffset + ((sid + 1) << SectorShift);
		}

		internal long BlockOffset(long sid)
		{
			return SectorOffset(sid);
		}

		/// <summary>Writes the fixed part of the header; the DIFAT array is written after it.</summary>
		internal void Save(Stream aStream)
		{
			// Only the first 76 bytes are written; the caller must write the DIFAT array.
			aStream.Write(Data, 0, FixedSize);
		}
	}

	/// <summary>
	/// The sector allocation table of a compound file: for each sector, the next one of its chain.
	/// </summary>
	internal class FatTable : System.Collections.Generic.List<uint>
	{
		private const long EndOfChain = 0xFFFFFFFEL;
		private int SectorShift;

		/// <summary>Reads the table of the file, or makes an empty one when aStream is null.</summary>
		internal static FatTable Load(SectorHeader header, Stream aStream)
		{
			FatTable Result = new FatTable();
			Result.SectorShift = header.SectorShift;
			if (aStream == null) return Result;

			// Each sector holds SectorSize / 4 entries, so 128 for 512 byte sectors.
			int perSector = (int)(header.SectorSize >> 2);
			byte[] sector = new byte[header.SectorSize];
			long fatSectors = header.FatSectorCount();
			long difat = header.DifatStartSector();
			for (long i = 0; i < fatSectors; i++)
			{
				long sid;
				// The header lists the first 109 FAT sectors. The rest come from chained DIFAT
				// sectors, whose last entry points to the next one, so each holds perSector - 1
				// entries.
				if (i < 109) sid = header.HeaderDifat((int)i);
				else
				{
					long k = (i - 109) % (perSector - 1);
					// With 512 byte sectors, i = 236 gives k = 0, so the reader moves to the
					// second DIFAT sector.
					if (k == 0 && i > 109) difat = ReadEntry(header, aStream, difat, perSector - 1);
					sid = ReadEntry(header, aStream, difat, (int)k);
				}
				aStream.Seek(header.SectorOffset(sid), SeekOrigin.Begin);
				ReadFull(aStream, sector);
				for (int p = 0; p < sector.Length; p += 4) Result.Add((uint)ByteBufferHelper.ReadUInt32(sector, p));
			}
			return Result;
		}

		private static long ReadEntry(SectorHeader header, Stream aStream, long sid, int index)
		{
			byte[] b = new byte[4];
			aStream.Seek(header.SectorOffset(sid) + (index << 2), SeekOrigin.Begin);
			ReadFull(aStream, b);
			return ByteBufferHelper.ReadUInt32(b, 0);
		}

		internal static void ReadFull(Stream aStream, byte[] buffer)
		{
			int read = 0;
			while (read < buffer.Length)
			{
				int r = aStream.Read(buffer, read, buffer.Length - read);
				if (r <= 0) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrEofReached, buffer.Length - read);
				read += r;
			}
		}

		internal int EntriesPerSectorShift()
		{
			// Entries are 4 bytes, so shift 9 gives 7, that is 128 entries per sector.
			return SectorShift - 2;
		}

		/// <summary>The sector after sid in its chain.</summary>
		internal long NextSector(long sid)
		{
			// A sector number outside the table is reported as an invalid file.
			if (sid < 0 || sid >= Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrFileIsNotXLS);
			return this[(int)sid];
		}

		/// <summary>The index-th sector of the chain that starts at startSector.</summary>
		internal long GetSector(long startSector, long index)
		{
			long Result = startSector;
			for (long i = 0; i < index; i++)
			{
				Result = NextSector(Result);
				// Reaching the end of the chain before index steps is an end-of-file error.
				if (Result == EndOfChain) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrEofReached, index);
			}
			return Result;
		}
	}

	/// <summary>
	/// The allocation table of the mini stream, where the streams smaller than the cutoff live.
	/// </summary>
	internal class MiniFatTable : FatTable
	{
		/// <summary>Reads the mini table of the file, or makes an empty one when aStream is null.</summary>
		internal static MiniFatTable Load(SectorHeader header, Stream aStream, FatTable fat)
		{
			MiniFatTable Result = new MiniFatTable();
			if (aStream == null) return Result;
			const long EndOfChain = 0xFFFFFFFEL;
			byte[] sector = new byte[header.SectorSize];
			long sid = header.MiniFatStartSector();
			// Follows the FAT chain of the mini table's sectors; a start equal to the end marker
			// gives an empty table.
			while (sid != EndOfChain)
			{
				aStream.Seek(header.SectorOffset(sid), SeekOrigin.Begin);
				ReadFull(aStream, sector);
				for (int p = 0; p < sector.Length; p += 4) Result.Add((uint)ByteBufferHelper.ReadUInt32(sector, p));
				sid = fat.NextSector(sid);
			}
			return Result;
		}
	}
}
