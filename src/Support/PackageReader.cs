/*
 * Reads an Open Packaging Conventions zip lazily. PackageReader opens the archive at construction.
 * It loads the content-types part only on the first GetPart, and each source part's relationships
 * only when first requested, caching them by path. PackagePart bundles an open entry stream with
 * its name, resolved content type and relationship map. Its static helpers parse relationships XML
 * and filter relationships by type. ContentTypeTable resolves a part name first against Override
 * entries, then against Default entries by extension, and throws when neither matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using FlexCel.Core;

namespace Support
{
	internal class PackagePart
	{
		private string filePath;
		private string contentType;
		private Stream fileStream;
		private RelationshipMap relations;

		public PackagePart(Stream fileStream, string filePath, string contentType, RelationshipMap relations)
		{
			this.fileStream = fileStream;
			this.filePath = filePath;
			this.contentType = contentType;
			this.relations = relations;
		}

		/// <summary>
		/// Skips text, comments and other nodes until the reader sits on a start or end element.
		/// Returns false when input runs out.
		/// </summary>
		internal static bool AdvanceToElement(XmlReader xr)
		{
			bool read = xr.Read();
			while (read && xr.NodeType != XmlNodeType.Element && xr.NodeType != XmlNodeType.EndElement)
			{
				read = xr.Read();
			}
			return read;
		}

		/// <summary>
		/// Expects a Relationships root. Each Relationship child becomes a TextRun stored under its
		/// Id; a missing TargetMode means internal. Any other child element throws an invalid-file
		/// error.
		/// </summary>
		internal static void LoadRelationships(Stream stream, RelationshipMap relations)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreWhitespace = true;
			using (XmlReader xr = XmlReader.Create(stream, settings))
			{
				xr.MoveToContent();
				if (xr.LocalName != "Relationships") FlxMessages.ThrowException(FlxErr.ErrInvalidXlsxFile);
				// An empty root such as <Relationships/> leaves the map untouched.
				if (xr.IsEmptyElement) return; //here there are no relations...
				AdvanceToElement(xr);

				// The loop ends once the reader lands on the closing Relationships element.
				while (xr.LocalName != "Relationships")
				{
					if (xr.LocalName != "Relationship") FlxMessages.ThrowException(FlxErr.ErrInvalidXlsxFile);
					TextRun r;
					r.Text = xr.GetAttribute("Id");
					r.FontName = xr.GetAttribute("Target");
					if (xr.GetAttribute("TargetMode") == "External") r.Kind = SheetVisibility.External;
					else r.Kind = SheetVisibility.Internal;

					// Type is read with an explicit empty namespace, while the other attributes
					// are read by plain name.
					r.Color = xr.GetAttribute("Type", "");
					relations.Add(r.Text, r);
					// After a self-closing Relationship this lands on the next sibling or the
					// closing root. After one with an explicit end tag it lands on that end tag,
					// which the lines below step past.
					AdvanceToElement(xr);

					if (xr.LocalName == "Relationships") break;
					if (!xr.IsEmptyElement && xr.NodeType == XmlNodeType.EndElement)
					{
						xr.Read(); //Relationship endelement
					}

				}
			}
		}

		public TextRun GetRelationship(string id)
		{
			return relations[id];
		}

		public TextRun[] GetRelationshipsOfType(string type)
		{
			return GetRelationshipsOfType(type, relations);
		}

		/// <summary>
		/// Uses two passes: the first counts matches, the second fills an array of exactly that
		/// size. Order follows the map's Values enumeration. No match gives an empty array, not
		/// null.
		/// </summary>
		public static TextRun[] GetRelationshipsOfType(string type, RelationshipMap relations)
		{
			int count = 0;
			foreach (var v in relations.Values)
			{
				if (v.Color == type) count++;
			}

			TextRun[] ret = new TextRun[count];
			count = 0;
			foreach (var v in relations.Values)
			{
				if (v.Color == type) ret[count++] = v;
			}
			return ret;
		}

		public Stream GetStream()
		{
			return fileStream;
		}

		public string PartName { get { return filePath; } }
		public string ContentType { get { return contentType; } }
	}

	internal class ContentTypeTable
	{
		Dictionary<string, string> defaultTypes;
		Dictionary<string, string> overrideTypes;
		/// <summary>
		/// Override keys are full part names exactly as written in the content-types part. Default
		/// keys are extensions as returned by PackageUris.GetExtension.
		/// </summary>
		public string GetContentType(string part)
		{
			string type;
			if (overrideTypes.TryGetValue(part, out type)) return type;
			if (defaultTypes.TryGetValue(PackageUris.GetExtension(part), out type)) return type;
			FlxMessages.ThrowException(FlxErr.ErrInvalidContentType);
			return null;
		}

		/// <summary>
		/// Runs once per table: a later call returns at once because defaultTypes is already set.
		/// Any element under Types other than Default or Override throws.
		/// </summary>
		public void Load(Stream stream)
		{
			if (defaultTypes != null) return;
			defaultTypes = new Dictionary<string, string>();
			overrideTypes = new Dictionary<string, string>();
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreWhitespace = true;
			using (XmlReader xr = XmlReader.Create(stream, settings))
			{
				// The first advance moves past the XML declaration onto the root element.
				PackagePart.AdvanceToElement(xr);

				if (xr.Name != "Types") FlxMessages.ThrowException(FlxErr.ErrInvalidXlsxFile);
				PackagePart.AdvanceToElement(xr);

				while (xr.LocalName != "Types")
				{
					if (xr.LocalName == "Default")
					{
						defaultTypes.Add(xr.GetAttribute("Extension"), xr.GetAttribute("ContentType"));
					}
					else if (xr.LocalName == "Override")
					{
						overrideTypes.Add(xr.GetAttribute("PartName"), xr.GetAttribute("ContentType"));
					}
					else FlxMessages.ThrowException(FlxErr.ErrInvalidXlsxFile);

					// For an element with a closing tag, this extra advance steps onto that end
					// tag before the next advance reaches the following sibling.
					if (!xr.IsEmptyElement) PackagePart.AdvanceToElement(xr);
					PackagePart.AdvanceToElement(xr);
				}
			}
		}

		internal bool IsLoaded()
		{
			return defaultTypes != null;
		}
	}

	internal class PackageReader: IDisposable
	{
        private ZipArchiveReader zipFile;
		Dictionary<string, RelationshipMap> relations;
		ContentTypeTable contentTypes;
		System.IO.Stream inputStream;

		public PackageReader(System.IO.Stream stream)
		{
			this.zipFile = new ZipArchiveReader();
			inputStream = stream;
			zipFile.Open(inputStream, false);
			contentTypes = new ContentTypeTable();

			relations = new Dictionary<string, RelationshipMap>();
		}

		/// <summary>
		/// Package-level relationships are cached under the empty-string key, the same key
		/// GetRelations would use for an empty path.
		/// </summary>
		void InitRelations()
		{
			if (relations.ContainsKey(string.Empty)) return;
			RelationshipMap result = null;
			LoadRelations(PackageUris.GetRoot(string.Empty), ref result);
			relations.Add(string.Empty, result);
		}

		/// <summary>
		/// Fills the map only when it is null. A package with no relationships part for this path
		/// yields an empty map rather than an error.
		/// </summary>
		void LoadRelations(string filePath, ref RelationshipMap relations)
		{
			if (relations == null)
			{
				relations = new RelationshipMap();
				if (zipFile.Contains(PackageUris.GetZipPath(filePath)))
				{
					using (Stream s = zipFile.GetFile(PackageUris.GetZipPath(filePath)))
						PackagePart.LoadRelationships(s, relations);
				}
			}
		}

		/// <summary>
		/// Caches by source path, empty maps included, so each relationships part is parsed at most
		/// once per reader.
		/// </summary>
		private RelationshipMap GetRelations(string filePath)
		{
			RelationshipMap ret;
			if (relations.TryGetValue(filePath, out ret)) return ret;

			ret = null;
			LoadRelations(PackageUris.GetRoot(filePath), ref ret);
			relations.Add(filePath, ret);
			return ret;
		}

		public TextRun[] GetRelationshipsOfType(string filePath, string queryType)
		{
			return PackagePart.GetRelationshipsOfType(queryType, GetRelations(filePath));
		}

		public TextRun GetRelationship(string filePath, string relId)
		{
			return GetRelations(filePath)[relId];
		}

		/// <summary>
		/// Content types are loaded before the lookup that needs them. The entry stream is handed
		/// to the PackagePart and is not disposed here.
		/// </summary>
		public PackagePart GetPart(string filePath)
		{
			string zipPath = PackageUris.GetZipPath(filePath);
			LoadContentTypes();
			Stream s = zipFile.GetFile(zipPath);
			return new PackagePart(s, filePath, GetContentType(filePath), GetRelations(filePath));
		}

		private void LoadContentTypes()
		{
			if (contentTypes.IsLoaded()) return;
			using (Stream s = zipFile.GetFile("[Content_Types].xml"))
				contentTypes.Load(s);
		}

		string GetContentType(string part)
		{
			return contentTypes.GetContentType(part);
		}

		/// <summary>
		/// Returns the first matching relationship in Values order, with its target combined
		/// against "/" into an absolute part name. Returns null when none match.
		/// </summary>
		public string GetRootTargetOfType(string queryType)
		{
			InitRelations();
			RelationshipMap ourRel = relations[string.Empty];
			foreach (TextRun r in ourRel.Values)
			{
				if (r.Color == queryType) return PackageUris.Combine("/", r.FontName);
			}
			return null;
		}

		public bool PartExists(string filePath)
		{
			string zipPath = PackageUris.GetZipPath(filePath);
			return zipFile.Contains(zipPath);
		}

        /// <summary>
        /// Closes the underlying files. This should only be called when all files have been closed.
        /// </summary>
        public void CloseZip()
        {
            if (zipFile != null) zipFile.Dispose();
        }

        #region IDisposable
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseZip();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

    }
}
