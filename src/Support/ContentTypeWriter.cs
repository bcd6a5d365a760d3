/*
 * Builds an Open Packaging Conventions zip. PackageWriter creates each part as a zip entry,
 * records the part's name and content type in a ContentTypeWriter, and returns an OutputPart that
 * wraps the entry stream. Relationships are collected per source part. No relationships or
 * content-types XML is written until Close runs. Close writes one relationships part for each
 * source that has entries, then the content-types part, then disposes the zip writer. Dispose
 * calls Close, so every part stream must be finished first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Support
{
	/// <summary>
	/// One part name paired with its content type, kept in the order Add received them.
	/// </summary>
	internal struct ContentTypeEntry
	{
		public string partName;
		public string contentType;

		public ContentTypeEntry(string path, string mime)
		{
			this.partName = path;
			this.contentType = mime;
		}
	}
	/// <summary>
	/// Collects part/content-type pairs and serializes them as the package content-types document.
	/// </summary>
	internal class ContentTypeWriter
	{
		List<ContentTypeEntry> values;

		public ContentTypeWriter()
		{
			values = new List<ContentTypeEntry>();
		}

		public void Add(string path, string mime)
		{
			values.Add(new ContentTypeEntry(path, mime));
		}

		/// <summary>
		/// Writes in two passes, because overrides can only be chosen once the whole extension map
		/// is known. Example: adding "/a.xml" as type X and then "/b.xml" as type Y yields Default
		/// xml=X and Override "/b.xml"=Y. "/a.xml" needs no entry of its own.
		/// </summary>
		public void Save(Stream stream)
		{
			using (XmlWriter xw = XmlWriter.Create(stream))
			{
				xw.WriteStartDocument(true);
				xw.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");

				//Use Default extensions for commons files.
				Dictionary<string, string> defaultExts = new Dictionary<string, string>();
				// The first part seen with a given extension decides that extension's Default type
				// for every later part.
				foreach (var v in values)
				{

                    string ext = PackageUris.GetExtension(v.partName);
					if (!defaultExts.ContainsKey(ext))
					{
						defaultExts.Add(ext, v.contentType);

						//<Default Extension="jpeg" ContentType="image/jpeg"/>
						xw.WriteStartElement("Default");
						xw.WriteAttributeString("Extension", ext);
						xw.WriteAttributeString("ContentType", v.contentType);
						xw.WriteEndElement();
					}
				}
				
				//Now add the rest as Overrides
				foreach (var v in values)
				{
                    string ext = PackageUris.GetExtension(v.partName);
					// The indexer always finds the key, because the first pass added every
					// extension in values. Parts whose type equals their extension's Default are
					// left out.
					if (defaultExts[ext] != v.contentType)
					{
						//<Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/>
						xw.WriteStartElement("Override");
						xw.WriteAttributeString("PartName", v.partName);
						xw.WriteAttributeString("ContentType", v.contentType);
						xw.WriteEndElement();
					}
				}

				xw.WriteEndElement();
			}
		}
	}

	/// <summary>
	/// Constructing one adds the entry to the zip at once. The caller writes the part's bytes
	/// through GetStream.
	/// </summary>
	internal class OutputPart
	{
		Stream s;
		string mime;
		string filePath;

		public OutputPart(string filePath, string mime, ZipPackageWriter zip)
		{
            s = zip.Add(PackageUris.GetZipPath(filePath));
			this.filePath = filePath;
			this.mime = mime;
		}

		public string PartName { get { return filePath; } }
        public Stream GetStream() { return s; }

    }
	internal class PackageWriter: IDisposable
	{
        private ZipPackageWriter zipFile;
		ContentTypeWriter values;
		Dictionary<string, RelationshipList> relations;

		public PackageWriter(Stream stream)
		{
			this.zipFile = new ZipPackageWriter();
            zipFile.Create(stream, false);
			values = new ContentTypeWriter();
			relations = new Dictionary<string, RelationshipList>();
		}

		private void AddContentTypes()
		{
			// Must run after every CreatePart and AddRelationship call, since it serializes
			// whatever ContentTypeWriter holds at that moment.
			Stream s = zipFile.Add("[Content_Types].xml");
			values.Save(s);
		}

		private void AddRelations()
		{
			foreach (var v in relations.Keys)
				AddRelations(v, relations[v]);
		}

		private void AddRelations(string filePath, RelationshipList relations)
		{
			// A source part with an empty list gets no relationships part at all.
			if (relations.Count == 0) return;
			// The relationships part location is derived with PackageUris.GetRoot, the same
			// mapping AddRelationship uses to register its content type.
			Stream s = zipFile.Add(PackageUris.GetZipPath(PackageUris.GetRoot(filePath)));
			AddRelations(s, relations);
		}

		private void AddRelations(Stream stream, RelationshipList relations)
		{
			//"application/vnd.openxmlformats-package.relationships+xml"
			//should be added for _rels 

			using (XmlWriter xw = XmlWriter.Create(stream))
			{
				xw.WriteStartDocument(true);
				xw.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");

				foreach (var r in relations)
				{
					xw.WriteStartElement("Relationship");
					// The TextRun fields carry the relationship attributes: Text is the Id, Color
					// is the Type and FontName is the Target.
					xw.WriteAttributeString("Id", r.Text);
					xw.WriteAttributeString("Type", r.Color);
					xw.WriteAttributeString("Target", r.FontName);
					// TargetMode is written only for external targets. LoadRelationships reads a
					// missing TargetMode as internal.
					if (r.Kind == SheetVisibility.External) xw.WriteAttributeString("TargetMode", "External");
					xw.WriteEndElement();
				}
				xw.WriteEndElement();
				xw.WriteEndDocument();
			}
		}

		public OutputPart CreatePart(string filePath, string mime)
		{
			values.Add(filePath, mime);
			return new OutputPart(filePath, mime, this.zipFile);
		}

		/// <summary>
		/// Creates the source's list on first use. The relationships part's content type is
		/// registered again on every call; Save then drops any entry whose type equals its
		/// extension's Default.
		/// </summary>
		public void AddRelationship(string filePath, string target, SheetVisibility targetMode, string type, string id)
		{
			if (!relations.ContainsKey(filePath))
			{
				relations.Add(filePath, new RelationshipList());
			}
			TextRun rel;
			rel.Text = id;
			rel.FontName = target;
			rel.Color = type;
			rel.Kind = targetMode;
			relations[filePath].Add(rel);
			values.Add(PackageUris.GetRoot(filePath), "application/vnd.openxmlformats-package.relationships+xml");
		}
		#region IDisposable
        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }
        #endregion


        /// <summary>
        /// Closes the underlying files. This should only be called when all files have been closed.
        /// </summary>
        public void Close()
        {
            // Relationship parts come first, then content types, then the zip is closed. Anything
            // added after this point is not written.
            AddRelations();
            AddContentTypes();
            if (zipFile != null) zipFile.Dispose();
        }

    }
}
