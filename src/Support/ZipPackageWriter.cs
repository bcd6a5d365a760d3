using System;
using System.IO;
using System.IO.Compression;

namespace Support
{
	/// <summary>
	/// Writes the parts of an OPC package (xlsx) into a zip file, one part after the other.
	/// </summary>
	internal class ZipPackageWriter : IDisposable
	{
		private ZipArchive archive;
		private Stream currentEntry;

		internal ZipPackageWriter()
		{
		}

		/// <summary>Starts a zip file in stream; closeStream closes the stream on Dispose, else it stays open for the caller.</summary>
		internal void Create(Stream stream, bool closeStream)
		{
			archive = new ZipArchive(stream, ZipArchiveMode.Create, !closeStream);
		}

		/// <summary>Adds a part and returns the stream its data is written to. The part before it is closed.</summary>
		internal Stream Add(string name)
		{
			CloseEntry();
			currentEntry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
			return currentEntry;
		}

		private void CloseEntry()
		{
			if (currentEntry == null) return;
			currentEntry.Dispose();
			currentEntry = null;
		}

		public void Dispose()
		{
			CloseEntry();
			if (archive != null) archive.Dispose();
			archive = null;
		}
	}
}
