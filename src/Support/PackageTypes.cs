/*
 * Holds a relationship record with its map and list containers, string helpers for part paths
 * inside a zip package, and a memory stream over one zip entry's bytes. ZipStoredStream reads the
 * entry's compressed size in bytes from the base stream's current position. It inflates them when
 * asked, so the base stream must already sit at the entry's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Support
{
	/// <summary>
	/// A relationship of a package part: Text is the Id, FontName the target, Color the type.
	/// </summary>
	internal struct TextRun
	{
		public string Text;
		public string FontName;
		public string Color;
		public SheetVisibility Kind;
	}

	/// <summary>
	/// Target mode of a relationship.
	/// </summary>
	internal enum SheetVisibility
	{
		Internal,
		External
	}

	/// <summary>
	/// Compression method of a zip entry.
	/// </summary>
	internal enum ErrorKind
	{
		Stored = 0,
		Deflate = 8
	}

	internal class RelationshipMap: Dictionary<string, TextRun>
	{
	}

	internal class RelationshipList: List<TextRun>
	{
	}

	internal static class PackageUris
	{
		public static string GetExtension(string part)
		{
			int slash = part.LastIndexOf('/');
			int dot = part.LastIndexOf('.');
			// A dot before the last slash belongs to a folder. "/a.b/file" gives "" and
			// "/xl/media/image1.png" gives "png".
			if (dot <= slash) return string.Empty;
			return part.Substring(dot + 1);
		}

		/// <summary>
		/// Returns the relationships part of a part ("/xl/workbook.xml" -> "/xl/_rels/workbook.xml.rels").
		/// </summary>
		public static string GetRoot(string filePath)
		{
			int slash = filePath.LastIndexOf('/');
			return filePath.Substring(0, slash + 1) + "_rels/" + filePath.Substring(slash + 1) + ".rels";
		}

		public static string GetZipPath(string filePath)
		{
			return filePath.TrimStart('/');
		}

		public static string Combine(string basePath, string target)
		{
			if (target.StartsWith("/")) return target;
			// Example: base "/xl/worksheets/sheet1.xml" with target "../drawings/d1.xml" gives
			// parts [xl, worksheets]. ".." drops worksheets, and the result is
			// "/xl/drawings/d1.xml". Extra ".." segments at the root are ignored.
			List<string> parts = new List<string>(basePath.Substring(0, basePath.LastIndexOf('/') + 1).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
			foreach (string s in target.Split('/'))
			{
				if (s == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
				else if (s != "." && s.Length > 0) parts.Add(s);
			}
			return "/" + string.Join("/", parts.ToArray());
		}
	}

	internal class ZipStoredStream: MemoryStream
	{
		public ZipStoredStream(Stream baseStream, ZipFileEntry entry, bool compressed)
			: base(ReadEntry(baseStream, entry, compressed), false)
		{
		}

		private static byte[] ReadEntry(Stream baseStream, ZipFileEntry entry, bool compressed)
		{
			byte[] data = new byte[entry.GetCompressedSize()];
			int read = 0;
			while (read < data.Length)
			{
				int n = baseStream.Read(data, read, data.Length - read);
				// A stream that ends early stops the loop and leaves the rest of data as zeros.
				if (n <= 0) break;
				read += n;
			}
			if (!compressed) return data;
			using (MemoryStream result = new MemoryStream((int)entry.GetUncompressedSize()))
			{
				using (DeflateStream inflater = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
				{
					inflater.CopyTo(result);
				}
				return result.ToArray();
			}
		}
	}

	internal class ZipInflateStream: ZipStoredStream
	{
		public ZipInflateStream(Stream baseStream, ZipFileEntry entry)
			: base(baseStream, entry, true)
		{
		}
	}
}
