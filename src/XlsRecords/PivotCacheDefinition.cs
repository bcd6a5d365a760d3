/*
 * Reads pivot cache definitions and pivot table definitions from the workbook package, keeps the
 * parts it understands as typed objects and every other child element as raw XML, and writes them
 * back in the same order. PivotCacheStore.AddCache reads each cache and indexes it by cache id.
 * PivotTable.ReadPivotTable then resolves its cacheId through FindCache, so caches must be loaded
 * before tables. PivotTableCollection.RemoveUnlinked marks the caches that are still used with
 * keepAlive, and PivotCacheStore.RemoveUnused then drops unmarked caches and clears the flags, so
 * the two calls must run in that order. Cell inserts and deletes are passed from each collection
 * down to the ranges held by WorksheetSource and PivotLocation. The rest of the code holds binary
 * records for encryption, file, workbook and sheet protection, plus a formula payload and a
 * formula token block; each record registers itself with the model or sheet context through AddTo
 * or Accept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FlexCel.Core;

namespace XlsRecords
{
    /// <summary>
    /// Shared base for a cache definition and a pivot table. It stores the root element's
    /// attributes, minus a few that are rebuilt on write, and an ordered list of child items.
    /// WriteCache replays both. CacheId is abstract so that the cacheId attribute is always written
    /// from the live link rather than from the captured text.
    /// </summary>
    abstract class PivotCacheCollection<TItem> where TItem : PivotElement
    {
        [global::System.Runtime.CompilerServices.SpecialName]
        internal abstract long CacheId();
        /// <summary>
        /// Stays null until CaptureAttributes runs; while it is null, WriteCache writes nothing at
        /// all, not even the children.
        /// </summary>
        private XmlAttributeData[] attributes;
        /// <summary>
        /// Children in document order. Typed items and raw-XML items share this list, so the write
        /// order matches the read order.
        /// </summary>
        protected List<TItem> items;

        protected PivotCacheCollection()
        {
            this.items = new List<TItem>();
        }

        /// <summary>
        /// Copies every attribute of the reader's current element except id, invalid, refreshOnLoad
        /// and upgradeOnRefresh. WriteCache can add invalid and the two refresh flags itself, so
        /// dropping the originals keeps each one from appearing twice. The relationship id is not
        /// written back.
        /// </summary>
        protected void CaptureAttributes(WorkbookReader reader, bool markInvalid)
        {
            List<XmlAttributeData> list = new List<XmlAttributeData>();
            if (markInvalid)
            {
                // Cache definitions pass true, so invalid="true" goes first in place of whatever
                // invalid value the file had. Pivot tables pass false and lose any invalid
                // attribute.
                list.Add(new XmlAttributeData("", "invalid", "true", ""));
            }
            foreach (XmlAttributeData attribute in reader.GetAllAttributes())
            {
                if (!(attribute.Name == "id" || attribute.Name == "invalid" || attribute.Name == "refreshOnLoad" || attribute.Name == "upgradeOnRefresh"))
                {
                    list.Add(attribute);
                }
            }
            this.attributes = list.ToArray();
        }

        /// <summary>
        /// Writes the root element, then the captured attributes in their original order, then each
        /// item through its own WriteTo, and finally closes the root. Attributes in the xmlns
        /// namespace are not replayed. The cacheId attribute is replaced by the current CacheId()
        /// value.
        /// </summary>
        internal void WriteCache(ZipPackageWriter writer, string elementName, bool refreshOnLoad)
        {
            if (this.attributes == null)
            {
                return;
            }
            writer.WriteStartMainElement(elementName, true);
            foreach (XmlAttributeData attribute in this.attributes)
            {
                if (!(attribute.NamespaceUri == "http://www.w3.org/2000/xmlns/"))
                {
                    if (attribute.Name == "cacheId")
                    {
                        // The value comes from CacheId() rather than the stored text. A pivot
                        // table therefore writes the id of the cache it is linked to, or -1 when
                        // it has none.
                        writer.WriteAttr("cacheId", this.CacheId());
                    }
                    else
                    {
                        writer.WritePrefixedAttribute(attribute.Prefix, attribute.NamespaceUri, attribute.Name, attribute.Value);
                    }
                }
            }
            // These are appended after the captured attributes. CaptureAttributes removed any
            // original copies, so each flag appears at most once.
            if (refreshOnLoad)
            {
                writer.WriteAttr("refreshOnLoad", true);
                writer.WriteAttr("upgradeOnRefresh", true);
            }
            // Raw items write their stored XML. CacheSource and PivotLocation override WriteTo to
            // rebuild their elements from fields.
            foreach (TItem item in this.items)
            {
                PivotElement element = item;
                element.WriteTo(writer);
            }
            writer.EndRoot();
        }

        /// <summary>
        /// Passes a cell insertion to every item, skipping null entries. Only the typed items
        /// (CacheSource, PivotLocation) are shown to react.
        /// </summary>
        internal void ForwardCellInserted(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            for (int i = 0; i < this.items.Count; i++)
            {
                TItem item = this.items[i];
                if (item != null)
                {
                    item.ForwardCellChange(cellRange, rowCount, columnCount, link);
                }
            }
        }

        /// <summary>
        /// Same walk as ForwardCellInserted, but calls ForwardCellRemove on each non-null item.
        /// </summary>
        internal void ForwardCellDeleted(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            for (int i = 0; i < this.items.Count; i++)
            {
                TItem item = this.items[i];
                if (item != null)
                {
                    item.ForwardCellRemove(cellRange, rowCount, columnCount, link);
                }
            }
        }

        /// <summary>
        /// Passes the recalculation notice to each non-null item. Of the typed items, only
        /// CacheSource overrides ForwardRecalc.
        /// </summary>
        internal void ForwardRowColumnShift(int fromIndex, int toIndex, ChangeNotice notice)
        {
            for (int i = 0; i < this.items.Count; i++)
            {
                TItem item = this.items[i];
                if (item != null)
                {
                    item.ForwardRecalc(fromIndex, toIndex, notice);
                }
            }
        }
    }

    /// <summary>
    /// Holds every cache definition in the list, plus a lookup by cache id used when pivot tables
    /// resolve their cache.
    /// </summary>
    internal class PivotCacheStore : PivotCollectionList<CacheSourceItem, PivotCacheDefinition>
    {
        /// <summary>
        /// Reads one cache and registers it in both the list and the dictionary. The indexer
        /// assignment means a repeated id replaces the earlier lookup entry, while both caches stay
        /// in the list.
        /// </summary>
        internal void AddCache(WorkbookReader reader)
        {
            PivotCacheDefinition cache = PivotCacheDefinition.ReadCache(reader);
            this.get_List().Add(cache);
            this.cachesById[cache.CacheId()] = cache;
        }

        /// <summary>
        /// The sweep half of a mark-and-sweep with PivotTableCollection.RemoveUnlinked. A marked
        /// cache survives and has its flag cleared, so the next pass starts unmarked. An unmarked
        /// cache is removed. The loop runs backwards so RemoveAt does not shift entries that have
        /// not been visited yet.
        /// </summary>
        internal void RemoveUnused()
        {
            for (int i = this.get_List().Count - 1; i >= 0; i--)
            {
                if (this.get_List()[i].keepAlive)
                {
                    this.get_List()[i].keepAlive = false;
                }
                else
                {
                    this.get_List().RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns null for an id that was never added, instead of throwing.
        /// </summary>
        internal PivotCacheDefinition FindCache(long cacheId)
        {
            PivotCacheDefinition result;
            if (!this.cachesById.TryGetValue(cacheId, out result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Keyed by the cacheId read from the workbook element; that key is -1 when the attribute
        /// was missing.
        /// </summary>
        private Dictionary<long, PivotCacheDefinition> cachesById;

        internal PivotCacheStore()
        {
            this.cachesById = new Dictionary<long, PivotCacheDefinition>();
        }
    }

    /// <summary>
    /// A child of pivotCacheDefinition kept as raw XML text. CacheSource passes null here because
    /// it writes its element from fields.
    /// </summary>
    internal class CacheSourceItem : PivotElement
    {
        internal CacheSourceItem(string xml) : base(xml)
        {
        }
    }

    /// <summary>
    /// One workbook-level pivotCache entry together with its separately stored definition part.
    /// </summary>
    internal class PivotCacheDefinition : PivotCacheCollection<CacheSourceItem>
    {
        [global::System.Runtime.CompilerServices.SpecialName]
        internal override long CacheId()
        {
            return this.cacheId;
        }

        /// <summary>
        /// The reader is on the workbook's pivotCache element. The cache id (-1 if absent) and the
        /// relationship id are read before the related part is opened. Only after that part is
        /// closed is the workbook element skipped.
        /// </summary>
        internal static PivotCacheDefinition ReadCache(WorkbookReader reader)
        {
            PivotCacheDefinition result = new PivotCacheDefinition();
            result.cacheId = reader.GetAttributeLong("cacheId", -1);
            result.ReadCacheDefinition(reader, reader.GetRelationshipAttribute("id"));
            reader.SkipCurrentElement();
            return result;
        }

        /// <summary>
        /// Opens the definition part in the main spreadsheet namespace and scans its top-level
        /// tags. The pivotCacheDefinition root is parsed; any other top-level element is read and
        /// its XML discarded. The part is closed once the scan ends.
        /// </summary>
        internal void ReadCacheDefinition(WorkbookReader reader, string relationId)
        {
            reader.OpenRelatedPart(relationId, "http://schemas.openxmlformats.org/spreadsheetml/2006/main", false);
            while (reader.MoveToNextTag())
            {
                string localName;
                if ((localName = reader.GetElementLocalName()) != null && localName == "pivotCacheDefinition")
                {
                    this.ReadDefinitionBody(reader);
                }
                else
                {
                    reader.ReadElementXml();
                }
            }
            reader.ClosePart();
        }

        /// <summary>
        /// Captures the root attributes with the invalid flag set. An empty root yields no items.
        /// Otherwise each child is read until the root's end tag: cacheSource gets typed handling
        /// and every other child is stored verbatim.
        /// </summary>
        private void ReadDefinitionBody(WorkbookReader reader)
        {
            this.CaptureAttributes(reader, true);
            if (reader.IsEmptyTag())
            {
                reader.MoveToNextTag();
                return;
            }
            string endTag = reader.GetQualifiedName();
            // The end-tag check runs only after one child has been consumed. Every branch must
            // advance the reader past its child, or the loop would never reach the end tag.
            if (reader.MoveToNextTag()) {
                do
                {
                    string localName;
                    if ((localName = reader.GetElementLocalName()) != null)
                    {
                        // The name table is built once, on first use, and shared through
                        // RegistryTables. Only kind 0 (cacheSource) is handled specially. For
                        // example, "cacheFields" maps to 1, so it falls through and is stored as a
                        // raw CacheSourceItem.
                        if (RegistryTables.NameTables.PivotCacheDefinitionElements == null)
                        {
                            Dictionary<string, int> dictionary = new Dictionary<string, int>(11);
                            dictionary.Add("cacheSource", 0);
                            dictionary.Add("cacheFields", 1);
                            dictionary.Add("cacheHierarchies", 2);
                            dictionary.Add("kpis", 3);
                            dictionary.Add("tupleCache", 4);
                            dictionary.Add("calculatedItems", 5);
                            dictionary.Add("calculatedMembers", 6);
                            dictionary.Add("dimensions", 7);
                            dictionary.Add("measureGroups", 8);
                            dictionary.Add("maps", 9);
                            dictionary.Add("extLst", 10);
                            RegistryTables.NameTables.PivotCacheDefinitionElements = dictionary;
                        }
                        int elementKind;
                        if (RegistryTables.NameTables.PivotCacheDefinitionElements.TryGetValue(localName, out elementKind))
                        {
                            if (elementKind == 0)
                            {
                                this.ReadCacheSource(reader);
                                // In a do-while, continue jumps to the ReachedEndTag test, so the
                                // loop still stops at the root's end tag.
                                continue;
                            }
                        }
                    }
                    // Children with other names or kinds are kept as their exact XML so they can
                    // be written back unchanged.
                    this.items.Add(new CacheSourceItem(reader.ReadElementXml()));
                } while (!reader.ReachedEndTag(endTag));
            }
        }

        /// <summary>
        /// A cacheSource of type "external" is kept verbatim with no typed handling. Other types
        /// become a CacheSource, whose worksheetSource and consolidation children are parsed into
        /// objects so their ranges can follow cell edits.
        /// </summary>
        private void ReadCacheSource(WorkbookReader reader)
        {
            string sourceType = reader.GetAttributeValue("type");
            if (sourceType == "external")
            {
                this.items.Add(new CacheSourceItem(reader.ReadElementXml()));
                return;
            }
            if (reader.IsEmptyTag())
            {
                reader.MoveToNextTag();
                return;
            }
            string endTag = reader.GetQualifiedName();
            if (!reader.MoveToNextTag())
            {
                return;
            }
            CacheSource source = new CacheSource(sourceType, reader.GetAttributeLong("connectionId", -1));
            // The CacheSource is added to items at the cacheSource element's position, which keeps
            // its place among the raw siblings on write.
            this.items.Add(source);
            // worksheetSource and consolidation are parsed. extLst is tested explicitly only so
            // that it falls through, together with unknown names, into extraElements as raw XML.
            while (!reader.ReachedEndTag(endTag))
            {
                string localName;
                if ((localName = reader.GetElementLocalName()) != null)
                {
                    if (!(localName == "extLst"))
                    {
                        if (!(localName == "consolidation"))
                        {
                            if (localName == "worksheetSource")
                            {
                                this.ReadWorksheetSource(reader, source);
                                continue;
                            }
                        }
                        else
                        {
                            this.ReadConsolidation(reader, source);
                            continue;
                        }
                    }
                }
                ObjectList.Add(ref source.extraElements, new FormatItem(reader.ReadElementXml()));
            }
        }

        /// <summary>
        /// Creates a new ConsolidationSource each time, so a second consolidation element replaces
        /// the first.
        /// </summary>
        private void ReadConsolidation(WorkbookReader reader, CacheSource source)
        {
            source.consolidation = new ConsolidationSource();
            source.consolidation.ReadConsolidationBody(reader);
        }

        /// <summary>
        /// Creates a new WorksheetSource each time, so a repeated worksheetSource element replaces
        /// the earlier one.
        /// </summary>
        private void ReadWorksheetSource(WorkbookReader reader, CacheSource source)
        {
            source.worksheetSource = new WorksheetSource();
            source.worksheetSource.ReadSourceElement(reader);
        }

        internal string caption;

        /// <summary>
        /// Taken from the workbook's pivotCache element, with -1 when it is missing. It serves as
        /// the store's lookup key and is written back through CacheId().
        /// </summary>
        private long cacheId;

        /// <summary>
        /// Set to true by PivotTableCollection.RemoveUnlinked when some table still uses this
        /// cache. PivotCacheStore.RemoveUnused reads it and resets it.
        /// </summary>
        public bool keepAlive;
    }

    /// <summary>
    /// The typed form of a cacheSource element. It keeps the type, the connection id, optional
    /// worksheet and consolidation sources and any other children as raw XML.
    /// </summary>
    internal class CacheSource : CacheSourceItem
    {
        public CacheSource(string sourceType, long connectionId) : base(null)
        {
            this.sourceType = sourceType;
            this.connectionId = connectionId;
        }

        /// <summary>
        /// Always writes type. Then it writes connectionId only when positive, the worksheet source
        /// before the consolidation, and any raw extra children last. The extra children therefore
        /// always follow the typed ones, whatever their original order.
        /// </summary>
        internal override void WriteTo(ZipPackageWriter writer)
        {
            writer.OpenElement("cacheSource");
            writer.WriteAttr("type", this.sourceType);
            // A missing id (stored as -1) or 0 leaves the attribute out.
            if (this.connectionId > 0L)
            {
                writer.WriteAttr("connectionId", this.connectionId, 0L);
            }
            if (this.worksheetSource != null)
            {
                this.worksheetSource.WriteSourceElement(writer);
            }
            if (this.consolidation != null)
            {
                this.consolidation.WriteConsolidation(writer);
            }
            writer.WriteExtraElements(this.extraElements);
            writer.CloseElement();
        }

        /// <summary>
        /// Both sources are checked independently, so a source holding both a worksheet range and
        /// consolidation range sets updates all of them.
        /// </summary>
        internal override void ForwardCellChange(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            if (this.worksheetSource != null)
            {
                this.worksheetSource.ForwardCellInsertedToSheet(cellRange, rowCount, columnCount, link);
            }
            if (this.consolidation != null)
            {
                this.consolidation.ForwardRangeInserted(cellRange, rowCount, columnCount, link);
            }
        }

        internal override void ForwardCellRemove(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            if (this.worksheetSource != null)
            {
                this.worksheetSource.ForwardCellDeletedFromSheet(cellRange, rowCount, columnCount, link);
            }
            if (this.consolidation != null)
            {
                this.consolidation.ForwardRangeDeleted(cellRange, rowCount, columnCount, link);
            }
        }

        /// <summary>
        /// Only a worksheet source reacts to recalculation; consolidation range sets are not
        /// touched here.
        /// </summary>
        internal override void ForwardRecalc(int fromIndex, int toIndex, ChangeNotice notice)
        {
            if (this.worksheetSource != null)
            {
                this.worksheetSource.RefreshSource(fromIndex, toIndex, notice);
            }
        }

        private string sourceType;

        private long connectionId;

        internal WorksheetSource worksheetSource;

        internal ConsolidationSource consolidation;

        internal ObjectList extraElements;
    }

    /// <summary>
    /// Holds the ref range, defined name and sheet name of a worksheetSource element. Each
    /// consolidation rangeSet reuses the same three attributes, which is why reading and writing of
    /// attributes are split from handling the element.
    /// </summary>
    internal class WorksheetSource
    {
        internal void WriteSourceElement(ZipPackageWriter writer)
        {
            writer.OpenElement("worksheetSource");
            this.WriteSourceAttributes(writer);
            writer.CloseElement();
        }

        internal void WriteSourceAttributes(ZipPackageWriter writer)
        {
            writer.WriteRangeAttribute("ref", this.range, true);
            writer.WriteAttr("name", this.name);
            writer.WriteAttr("sheet", this.sheet);
        }

        /// <summary>
        /// Reads the three attributes and then skips the element and anything inside it.
        /// </summary>
        internal void ReadSourceElement(WorkbookReader reader)
        {
            this.ReadSourceAttributes(reader);
            reader.SkipTag();
        }

        internal void ReadSourceAttributes(WorkbookReader reader)
        {
            this.range = reader.GetAttributeRange("ref", true);
            this.name = reader.GetAttributeValue("name");
            this.sheet = reader.GetAttributeValue("sheet");
        }

        /// <summary>
        /// Shifts the stored range only when there is one and the sheet being edited matches the
        /// sheet attribute. The sheet is found by name through link.SourceWorkbook and
        /// link.ObjectId, and compared with a case-insensitive invariant comparison. For example,
        /// an edit on sheet "DATA" shifts a source whose sheet is "Data". Name-based sources have
        /// no range and are left alone.
        /// </summary>
        internal void ForwardCellInsertedToSheet(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            if (this.range == null)
            {
                return;
            }
            if (!string.Equals(link.SourceWorkbook.GetSheetName(link.ObjectId), this.sheet, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            RangeBoundsUpdater.ShiftRangeOnInsert(this.range, cellRange, rowCount, columnCount);
        }

        /// <summary>
        /// Same guards as ForwardCellInsertedToSheet, but it calls RangeBoundsUpdater.MoveRangeTo
        /// to handle the deletion.
        /// </summary>
        internal void ForwardCellDeletedFromSheet(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            if (this.range == null)
            {
                return;
            }
            if (!string.Equals(link.SourceWorkbook.GetSheetName(link.ObjectId), this.sheet, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            RangeBoundsUpdater.MoveRangeTo(this.range, cellRange, rowCount, columnCount);
        }

        /// <summary>
        /// Acts only on sources that refer to a defined name. The name is looked up with a sheet
        /// index of -1. Nothing happens when the name is not found or the notice reports that names
        /// were deleted. Otherwise the name is marked as referenced and the notice is applied as a
        /// formula visitor to that name's record.
        /// </summary>
        internal void RefreshSource(int fromIndex, int toIndex, ChangeNotice notice)
        {
            if (this.name == null)
            {
                return;
            }
            int sheetIndex = -1;
            int nameIndex = notice.Names.IndexOfNameInSheet(sheetIndex, this.name);
            if (nameIndex < 0)
            {
                return;
            }
            if (notice.NamesDeleted)
            {
                return;
            }
            NameRecord nameRecord = notice.Names[nameIndex];
            notice.MarkReferenced(nameIndex);
            nameRecord.ApplyFormulaVisitor(notice);
        }

        /// <summary>
        /// Both cell-edit forwarders check this for null before any shift.
        /// </summary>
        private global::FlexCel.Core.TXlsCellRange range;

        private string name;

        private string sheet;
    }

    /// <summary>
    /// Holds a consolidation element: the autoPage flag, the pages child as raw XML and the parsed
    /// range sets.
    /// </summary>
    internal class ConsolidationSource
    {
        public ConsolidationSource()
        {
            this.rangeSets = new List<ConsolidationRangeSet>();
        }

        /// <summary>
        /// Writes autoPage, then the raw pages XML when present, then a rangeSets element only when
        /// there is at least one set. The count attribute is recomputed from the list, so it always
        /// matches the sets written.
        /// </summary>
        internal void WriteConsolidation(ZipPackageWriter writer)
        {
            writer.OpenElement("consolidation");
            writer.WriteAttr("autoPage", this.autoPage);
            if (!string.IsNullOrEmpty(this.pages))
            {
                writer.WriteRaw(this.pages);
            }
            if (this.rangeSets.Count > 0)
            {
                writer.OpenElement("rangeSets");
                writer.WriteAttr("count", this.rangeSets.Count);
                foreach (ConsolidationRangeSet rangeSet in this.rangeSets)
                {
                    rangeSet.WriteRangeSet(writer);
                }
                writer.CloseElement();
            }
            writer.CloseElement();
        }

        /// <summary>
        /// autoPage defaults to false when missing. The pages child is stored as raw XML and
        /// rangeSets is parsed. Any other child is read and discarded, so it will not be written
        /// back.
        /// </summary>
        internal void ReadConsolidationBody(WorkbookReader reader)
        {
            this.autoPage = reader.GetBoolAttribute("autoPage", false);
            if (reader.IsEmptyTag())
            {
                reader.MoveToNextTag();
                return;
            }
            string endTag = reader.GetQualifiedName();
            if (reader.MoveToNextTag()) {
                do
                {
                    string localName;
                    if ((localName = reader.GetElementLocalName()) != null)
                    {
                        if (localName == "pages")
                        {
                            this.pages = reader.ReadElementXml();
                            continue;
                        }
                        if (localName == "rangeSets")
                        {
                            this.ReadRangeSets(reader);
                            continue;
                        }
                    }
                    // Consumes an unhandled child; the loop needs this to advance, and the
                    // returned XML is not kept.
                    reader.ReadElementXml();
                } while (!reader.ReachedEndTag(endTag));
            }
        }

        /// <summary>
        /// Keeps only rangeSet children and discards anything else. The original count attribute is
        /// not read, because WriteConsolidation recomputes it.
        /// </summary>
        private void ReadRangeSets(WorkbookReader reader)
        {
            if (reader.IsEmptyTag())
            {
                reader.MoveToNextTag();
                return;
            }
            string endTag = reader.GetQualifiedName();
            if (reader.MoveToNextTag()) {
                do
                {
                    string localName;
                    if ((localName = reader.GetElementLocalName()) != null && localName == "rangeSet")
                    {
                        this.rangeSets.Add(ConsolidationRangeSet.ReadRangeSet(reader));
                    }
                    else
                    {
                        reader.ReadElementXml();
                    }
                } while (!reader.ReachedEndTag(endTag));
            }
        }

        /// <summary>
        /// Passes the insertion to every range set; each one applies its own sheet-name check
        /// through its WorksheetSource.
        /// </summary>
        internal void ForwardRangeInserted(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            foreach (ConsolidationRangeSet rangeSet in this.rangeSets)
            {
                rangeSet.ForwardRangeInsertedToSheet(cellRange, rowCount, columnCount, link);
            }
        }

        /// <summary>
        /// Passes the deletion to every range set in list order; the sheet-name check happens
        /// inside each set's WorksheetSource.
        /// </summary>
        internal void ForwardRangeDeleted(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            foreach (ConsolidationRangeSet rangeSet in this.rangeSets)
            {
                rangeSet.ForwardRangeDeletedFromSheet(cellRange, rowCount, columnCount, link);
            }
        }

        private string pages;

        private List<ConsolidationRangeSet> rangeSets;

        private bool autoPage;
    }

    /// <summary>
    /// One rangeSet element. It holds up to four page-item indexes (i1 to i4) and the same ref,
    /// name and sheet attributes as a worksheetSource.
    /// </summary>
    internal class ConsolidationRangeSet
    {
        public ConsolidationRangeSet()
        {
            // -1 marks an index attribute that was absent. WriteRangeSet writes only non-negative
            // entries, so absent attributes stay absent.
            this.indexes = new int[4];
            for (int i = 0; i < this.indexes.Length; i++)
            {
                this.indexes[i] = -1;
            }
        }

        internal void WriteRangeSet(ZipPackageWriter writer)
        {
            writer.OpenElement("rangeSet");
            for (int i = 0; i < this.indexes.Length; i++)
            {
                if (this.indexes[i] >= 0)
                {
                    // The attribute name comes from the 1-based position: indexes[0] is written as
                    // "i1" and indexes[3] as "i4". The invariant culture keeps the digit text
                    // fixed.
                    writer.WriteAttr("i" + (i + 1).ToString(CultureInfo.InvariantCulture), this.indexes[i]);
                }
            }
            if (this.source != null)
            {
                this.source.WriteSourceAttributes(writer);
            }
            writer.CloseElement();
        }

        /// <summary>
        /// Missing i1 to i4 read as -1. A source object is always created here, so the forwarders'
        /// null checks never skip a set read from a file. The element is skipped after its
        /// attributes are read.
        /// </summary>
        internal static ConsolidationRangeSet ReadRangeSet(WorkbookReader reader)
        {
            ConsolidationRangeSet rangeSet = new ConsolidationRangeSet();
            for (int i = 0; i < rangeSet.indexes.Length; i++)
            {
                rangeSet.indexes[i] = reader.GetIntAttribute("i" + (i + 1).ToString(CultureInfo.InvariantCulture), -1);
            }
            rangeSet.source = new WorksheetSource();
            rangeSet.source.ReadSourceAttributes(reader);
            reader.SkipTag();
            return rangeSet;
        }

        internal void ForwardRangeInsertedToSheet(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            // A set built through the constructor alone has no source, so it ignores range edits.
            if (this.source == null)
            {
                return;
            }
            this.source.ForwardCellInsertedToSheet(cellRange, rowCount, columnCount, link);
        }

        internal void ForwardRangeDeletedFromSheet(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            if (this.source == null)
            {
                return;
            }
            this.source.ForwardCellDeletedFromSheet(cellRange, rowCount, columnCount, link);
        }

        private int[] indexes;

        private WorksheetSource source;
    }

    /// <summary>
    /// The list of pivot tables; it works with PivotCacheStore to prune tables and caches together.
    /// </summary>
    internal class PivotTableCollection : PivotCollectionList<PivotTableItem, PivotTable>
    {
        /// <summary>
        /// Appends an empty PivotTable and returns it; the caller fills it through ReadPivotTable.
        /// </summary>
        internal PivotTable Add()
        {
            this.get_List().Add(new PivotTable());
            return this.get_List()[this.get_List().Count - 1];
        }

        /// <summary>
        /// The mark half of the prune. Tables without a resolved cache are removed, and each
        /// remaining table's cache gets keepAlive set. Example: table A uses cache 1 and table B
        /// has none. B is removed and cache 1 is marked, so the following RemoveUnused keeps cache
        /// 1 and drops any other. Because RemoveUnused clears the flags, marking done after it has
        /// no effect on that sweep.
        /// </summary>
        internal void RemoveUnlinked()
        {
            for (int i = this.get_List().Count - 1; i >= 0; i--)
            {
                if (this.get_List()[i].GetCache() == null)
                {
                    this.get_List().RemoveAt(i);
                }
                else
                {
                    this.get_List()[i].GetCache().keepAlive = true;
                }
            }
        }
    }

    /// <summary>
    /// A raw-XML child of a pivot table definition.
    /// </summary>
    internal class PivotTableItem : PivotElement
    {
        internal PivotTableItem(string xml) : base(xml)
        {
        }
    }

    /// <summary>
    /// A pivot table definition linked to the PivotCacheDefinition whose id matches its cacheId
    /// attribute.
    /// </summary>
    internal class PivotTable : PivotCacheCollection<PivotTableItem>
    {
        [global::System.Runtime.CompilerServices.SpecialName]
        internal PivotCacheDefinition GetCache()
        {
            return this.cache;
        }

        /// <summary>
        /// Returns -1 when no cache is linked, and WriteCache then writes cacheId="-1".
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        internal override long CacheId()
        {
            if (this.cache == null)
            {
                return -1L;
            }
            return this.cache.CacheId();
        }

        /// <summary>
        /// Captures the root attributes without the invalid flag and resolves the cache from the
        /// store. The store must already hold the caches; a negative or unknown id leaves cache
        /// null, and RemoveUnlinked later drops the table. The location child is typed and every
        /// other child is stored verbatim, in order.
        /// </summary>
        internal void ReadPivotTable(WorkbookReader reader, PivotCacheStore caches)
        {
            this.CaptureAttributes(reader, false);
            long cacheId = reader.GetAttributeLong("cacheId", -1L);
            if (cacheId >= 0L)
            {
                this.cache = caches.FindCache(cacheId);
            }
            if (reader.IsEmptyTag())
            {
                reader.MoveToNextTag();
                return;
            }
            string endTag = reader.GetQualifiedName();
            if (reader.MoveToNextTag()) {
                do
                {
                    string localName;
                    if ((localName = reader.GetElementLocalName()) != null)
                    {
                        // Built on first use and shared through RegistryTables. Only kind 0
                        // (location) gets typed handling; the other recognised names are stored
                        // raw just like unknown ones.
                        if (RegistryTables.NameTables.PivotTableDefinitionElements == null)
                        {
                            Dictionary<string, int> dictionary = new Dictionary<string, int>(17);
                            dictionary.Add("location", 0);
                            dictionary.Add("pivotFields", 1);
                            dictionary.Add("rowFields", 2);
                            dictionary.Add("rowItems", 3);
                            dictionary.Add("colFields", 4);
                            dictionary.Add("colItems", 5);
                            dictionary.Add("pageFields", 6);
                            dictionary.Add("dataFields", 7);
                            dictionary.Add("formats", 8);
                            dictionary.Add("conditionalFormats", 9);
                            dictionary.Add("chartFormats", 10);
                            dictionary.Add("pivotHierarchies", 11);
                            dictionary.Add("pivotTableStyleInfo", 12);
                            dictionary.Add("filters", 13);
                            dictionary.Add("rowHierarchiesUsage", 14);
                            dictionary.Add("colHierarchiesUsage", 15);
                            dictionary.Add("extLst", 16);
                            RegistryTables.NameTables.PivotTableDefinitionElements = dictionary;
                        }
                        int elementKind;
                        if (RegistryTables.NameTables.PivotTableDefinitionElements.TryGetValue(localName, out elementKind))
                        {
                            if (elementKind == 0)
                            {
                                this.ReadLocation(reader);
                                continue;
                            }
                        }
                    }
                    // Children other than location keep their exact XML, so they are written back
                    // unchanged.
                    this.items.Add(new PivotTableItem(reader.ReadElementXml()));
                } while (!reader.ReachedEndTag(endTag));
            }
        }

        /// <summary>
        /// Adds the location at its document position, so it is written back in the same place
        /// among the raw children.
        /// </summary>
        private void ReadLocation(WorkbookReader reader)
        {
            this.items.Add(PivotLocation.ReadLocationRecord(reader));
        }

        /// <summary>
        /// Null when the cacheId was negative or not in the store.
        /// </summary>
        private PivotCacheDefinition cache;
    }

    /// <summary>
    /// The typed location element, parsed so that its ref range follows cell inserts and deletes.
    /// </summary>
    internal class PivotLocation : PivotTableItem
    {
        private PivotLocation() : base(null)
        {
        }

        /// <summary>
        /// Integer attributes that are missing read as 0. The element is then skipped, including
        /// any content.
        /// </summary>
        internal static PivotLocation ReadLocationRecord(WorkbookReader reader)
        {
            PivotLocation location = new PivotLocation();
            location.reference = reader.GetAttributeRange("ref", true);
            location.firstHeaderRow = reader.GetIntAttribute("firstHeaderRow", 0);
            location.firstDataRow = reader.GetIntAttribute("firstDataRow", 0);
            location.firstDataCol = reader.GetIntAttribute("firstDataCol", 0);
            location.rowPageCount = reader.GetIntAttribute("rowPageCount", 0);
            location.colPageCount = reader.GetIntAttribute("colPageCount", 0);
            reader.SkipTag();
            return location;
        }

        /// <summary>
        /// firstHeaderRow, firstDataRow and firstDataCol are written unconditionally. The two page
        /// counts are passed with a default of 0.
        /// </summary>
        internal override void WriteTo(ZipPackageWriter writer)
        {
            writer.OpenElement("location");
            writer.WriteRangeAttribute("ref", this.reference, true);
            writer.WriteAttr("firstHeaderRow", this.firstHeaderRow);
            writer.WriteAttr("firstDataRow", this.firstDataRow);
            writer.WriteAttr("firstDataCol", this.firstDataCol);
            writer.WriteAttr("rowPageCount", this.rowPageCount, 0);
            writer.WriteAttr("colPageCount", this.colPageCount, 0);
            writer.CloseElement();
        }

        /// <summary>
        /// The range is shifted only when link.ObjectId equals link.SecondIndex; otherwise the
        /// location stays as it is.
        /// </summary>
        internal override void ForwardCellChange(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            if (link.ObjectId != link.SecondIndex)
            {
                return;
            }
            RangeBoundsUpdater.ShiftRangeOnInsert(this.reference, cellRange, rowCount, columnCount);
        }

        /// <summary>
        /// Applies the same ObjectId and SecondIndex guard as ForwardCellChange before
        /// RangeBoundsUpdater.MoveRangeTo adjusts the reference for the deletion.
        /// </summary>
        internal override void ForwardCellRemove(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
            if (link.ObjectId != link.SecondIndex)
            {
                return;
            }
            RangeBoundsUpdater.MoveRangeTo(this.reference, cellRange, rowCount, columnCount);
        }

        private global::FlexCel.Core.TXlsCellRange reference;

        private int firstHeaderRow;

        private int firstDataRow;

        private int firstDataCol;

        private int rowPageCount;

        private int colPageCount;
    }

    /// <summary>
    /// An encryption header record. It decides which scheme the file uses and builds the matching
    /// decryptor from a password.
    /// </summary>
    internal class FilePassRecord : BiffRecord2
    {
        internal FilePassRecord(int recordId, byte[] data, bool legacyXor) : base(recordId, data)
		{
            this.legacyXor = legacyXor;
        }

        /// <summary>
        /// Checks are made in this order. legacyXor always means Xor. Otherwise a zero word at
        /// offset 0 means Xor. Otherwise a word equal to 2 at offset 4 means Strong, and anything
        /// else is Standard. Example: words 1 at offset 0 and 2 at offset 4 give Strong, while 1
        /// and 1 give Standard.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        internal global::FlexCel.Core.TEncryptionType get_EncryptionType()
        {
            if (this.legacyXor)
            {
                return global::FlexCel.Core.TEncryptionType.Xor;
            }
            if (this.ReadWord(0) == 0)
            {
                return global::FlexCel.Core.TEncryptionType.Xor;
            }
            if (this.ReadWord(4) == 2)
            {
                return global::FlexCel.Core.TEncryptionType.Strong;
            }
            return global::FlexCel.Core.TEncryptionType.Standard;
        }

        /// <summary>
        /// The legacy layout takes its two words from offsets 0 and 2. The newer Xor layout starts
        /// after the type word, at offsets 2 and 4. Standard passes three 16-byte blocks copied
        /// from offsets 6, 22 and 38. Strong is not handled and goes to
        /// ErrorHandler.ThrowException.
        /// </summary>
        internal EncryptionProvider CreateCrypto(string password)
        {
            if (this.legacyXor)
            {
                return new XorEncryption(this.ReadWord(0), this.ReadWord(2), password);
            }
            if (this.get_EncryptionType() == global::FlexCel.Core.TEncryptionType.Xor)
            {
                return new XorEncryption(this.ReadWord(2), this.ReadWord(4), password);
            }
            if (this.get_EncryptionType() == global::FlexCel.Core.TEncryptionType.Standard)
            {
                return new Rc4Encryption(this.CopyData(6, 16), this.CopyData(22, 16), this.CopyData(38, 16));
            }
            ErrorHandler.ThrowException(global::FlexCel.XlsAdapter.XlsErr.ErrNotSupportedEncryption, new object[0]);
            return null;
        }

        /// <summary>
        /// Chosen by whoever builds the record; it selects the older layout both in
        /// get_EncryptionType and in CreateCrypto.
        /// </summary>
        private bool legacyXor;
    }

    /// <summary>
    /// On load it registers itself as the file protection's WriteProtect. The parameterless
    /// constructor makes a record with an empty payload.
    /// </summary>
    internal class WriteProtectRecord : BiffRecord2
    {
        internal WriteProtectRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal WriteProtectRecord() : base(134, new byte[0])
        {
        }

        internal override void AddTo(WorkbookModel model, ApplyContext context)
        {
            model.GetFileProtection().WriteProtect = this;
        }
    }

    /// <summary>
    /// A record whose payload starts with an XLS string. On load it is registered as the file
    /// protection's WriteAccess, and it is not written when WriteAccess is in the excluded records.
    /// </summary>
    internal class SheetNameRecord : BiffRecord2
    {
        internal SheetNameRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        /// <summary>
        /// Decodes the XLS string that starts at offset 0 of the payload.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        internal string GetSheetName()
        {
            string result = string.Empty;
            long length = 0L;
            XlsStringCodec.ReadXlsString(true, this.fData, 0, false, 0L, ref result, ref length);
            return result;
        }

        /// <summary>
        /// Null becomes empty and text longer than 31 characters is cut to the first 31. The string
        /// is written into the existing buffer at offset 0, and every byte after it is filled with
        /// spaces, so the payload length never changes. Example: a 40-character value is stored as
        /// its first 31 characters, followed by space padding.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        internal void SetSheetName(string value)
        {
            string text = (value == null) ? string.Empty : value;
            if (text.Length > 31)
            {
                text = text.Substring(0, 31);
            }
            XlsString xlsString = new XlsString((ScopeKind)2, text, null, false);
            xlsString.WriteTo(this.fData, 0);
            for (int i = xlsString.GetByteCount(); i < this.fData.Length; i++)
            {
                this.fData[i] = 32;
            }
        }

        /// <summary>
        /// When the WriteAccess exclusion flag is set in the write context, the record is left out
        /// of the output.
        /// </summary>
        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int index)
        {
            if ((context.fExcludedRecords & global::FlexCel.Core.TExcludedRecords.WriteAccess) != 0)
            {
                return;
            }
            base.WriteTo(writer, context, index);
        }

        internal override void AddTo(WorkbookModel model, ApplyContext context)
        {
            model.GetFileProtection().WriteAccess = this;
        }
    }

    /// <summary>
    /// Payload layout: word 0 is the recommend-read-only flag, word 2 is a password hash, and an
    /// XLS user-name string starts at offset 4.
    /// </summary>
    internal class FileSharingRecord : BiffRecord2
    {
        internal FileSharingRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        /// <summary>
        /// Sizes the buffer as 4 bytes plus the encoded user name. With passwordIsHash, the
        /// password is hexadecimal text of an existing hash, and only text of up to 4 characters is
        /// parsed. For example, "CC3D" is stored as 0xCC3D, while longer text leaves the word at 0
        /// from the new zeroed array. Otherwise the plain password is hashed through
        /// SetUserPassword.
        /// </summary>
        internal FileSharingRecord(bool recommendReadOnly, string password, string userName, bool passwordIsHash) : base(91, new byte[0])
        {
            if (userName == null)
            {
                userName = string.Empty;
            }
            XlsString xlsString = new XlsString((ScopeKind)2, userName, null, false);
            this.fData = new byte[4 + xlsString.GetByteCount()];
            this.set_RecommendReadOnly(recommendReadOnly);
            if (passwordIsHash)
            {
                if (password == null || password.Length == 0)
                {
                    this.WriteWord(2, 0);
                }
                else if (password.Length <= 4)
                {
                    this.WriteWord(2, RuntimeCompat.ParseHexInt(password));
                }
            }
            else
            {
                this.SetUserPassword(password);
            }
            xlsString.WriteTo(this.fData, 4);
        }

        /// <summary>
        /// True only when the word is exactly 1; any other value reads as false.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        internal bool get_RecommendReadOnly()
        {
            return this.ReadWord(0) == 1;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        internal void set_RecommendReadOnly(bool value)
        {
            if (value)
            {
                this.WriteWord(0, 1);
                return;
            }
            this.WriteWord(0, 0);
        }

        /// <summary>
        /// Writes 0 for a null or empty password and otherwise the hash from
        /// XorEncryption.GetPasswordHash.
        /// </summary>
        internal void SetUserPassword(string password)
        {
            if (password == null || password.Length == 0)
            {
                this.WriteWord(2, 0);
                return;
            }
            this.WriteWord(2, XorEncryption.GetPasswordHash(password));
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        internal int PasswordHash()
        {
            return this.ReadWord(2);
        }

        /// <summary>
        /// Decodes the user name starting after the 4 fixed bytes.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        internal string GetUserName()
        {
            string result = null;
            long length = 0L;
            XlsStringCodec.ReadXlsString(true, this.fData, 4, false, 0L, ref result, ref length);
            return result;
        }

        internal override void AddTo(WorkbookModel model, ApplyContext context)
        {
            model.GetFileProtection().FileSharing = this;
        }
    }

    /// <summary>
    /// A record whose first word is a boolean. Only the value 1 reads as true, and SetFlag writes
    /// exactly 0 or 1.
    /// </summary>
    internal class FlagRecord : BiffRecord2
    {
        internal FlagRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        internal bool GetFlag()
        {
            return this.ReadWord(0) == 1;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        internal void SetFlag(bool value)
        {
            if (value)
            {
                this.WriteWord(0, 1);
                return;
            }
            this.WriteWord(0, 0);
        }
    }

    /// <summary>
    /// Registered as the workbook protection's Protect when loaded at workbook level, and as the
    /// sheet protection's Protect when visited through Accept.
    /// </summary>
    internal class ProtectRecord : FlagRecord
    {
        internal ProtectRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal ProtectRecord() : base(18, new byte[2])
        {
        }

        internal ProtectRecord(bool value) : this()
        {
            this.SetFlag(value);
        }

        internal override void AddTo(WorkbookModel model, ApplyContext context)
        {
            model.GetWorkbookProtection().Protect = this;
        }

        internal override void Accept(ChartBuildContext context, int index, XlsWriterBase writer, ref SheetEntry entry)
        {
            context.SheetProtection.Protect = this;
        }
    }

    /// <summary>
    /// Handled only through Accept, where it becomes the sheet protection's ObjectProtect.
    /// </summary>
    internal class ObjectProtectRecord : FlagRecord
    {
        internal ObjectProtectRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal ObjectProtectRecord() : base(99, new byte[2])
        {
        }

        internal override void Accept(ChartBuildContext context, int index, XlsWriterBase writer, ref SheetEntry entry)
        {
            context.SheetProtection.ObjectProtect = this;
        }
    }

    /// <summary>
    /// Registered only at workbook level, as the workbook protection's WindowProtect.
    /// </summary>
    internal class WindowProtectRecord : FlagRecord
    {
        internal WindowProtectRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal WindowProtectRecord() : base(25, new byte[2])
        {
        }

        internal WindowProtectRecord(bool value) : this()
        {
            this.SetFlag(value);
        }

        internal override void AddTo(WorkbookModel model, ApplyContext context)
        {
            model.GetWorkbookProtection().WindowProtect = this;
        }
    }

    /// <summary>
    /// Handled only through Accept, where it becomes the sheet protection's ScenarioProtect.
    /// </summary>
    internal class ScenarioProtectRecord : FlagRecord
    {
        internal ScenarioProtectRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal ScenarioProtectRecord() : base(221, new byte[2])
        {
        }

        internal override void Accept(ChartBuildContext context, int index, XlsWriterBase writer, ref SheetEntry entry)
        {
            context.SheetProtection.ScenarioProtect = this;
        }
    }

    /// <summary>
    /// A single-word password hash, registered with workbook protection on load or with sheet
    /// protection through Accept.
    /// </summary>
    internal class PasswordRecord : BiffRecord2
    {
        internal PasswordRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal PasswordRecord() : base(19, new byte[2])
        {
        }

        /// <summary>
        /// Takes an already computed hash and stores it unchanged in word 0.
        /// </summary>
        internal PasswordRecord(int passwordHash) : this()
        {
            this.WriteWord(0, passwordHash);
        }

        /// <summary>
        /// Writes 0 for null or empty input; otherwise stores the XorEncryption hash of the text.
        /// </summary>
        internal void SetPassword(string password)
        {
            if (password == null || password.Length == 0)
            {
                this.WriteWord(0, 0);
                return;
            }
            this.WriteWord(0, XorEncryption.GetPasswordHash(password));
        }

        internal int PasswordHash()
        {
            return this.ReadWord(0);
        }

        internal override void AddTo(WorkbookModel model, ApplyContext context)
        {
            model.GetWorkbookProtection().Password = this;
        }

        internal override void Accept(ChartBuildContext context, int index, XlsWriterBase writer, ref SheetEntry entry)
        {
            context.SheetProtection.Password = this;
        }
    }

    /// <summary>
    /// A record kept as bytes and collected as a feature header, in the model on load or in the
    /// sheet context through Accept.
    /// </summary>
    internal class ShapeRecord : BiffRecord2
    {
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        internal static ShapeRecord Create(int recordId, byte[] data)
        {
            // Payloads shorter than 14 bytes are not inspected. Otherwise byte 12 picks the class:
            // only value 2 produces a ShapeRecordTyped, and 3, 4, 5 and every other value give the
            // plain class.
            if (data.Length < 14)
            {
                return new ShapeRecord(recordId, data);
            }
            switch ((LineKind)data[12])
            {
                case (LineKind)2:
                    return new ShapeRecordTyped(recordId, data);
                case (LineKind)3:
                    return new ShapeRecord(recordId, data);
                case (LineKind)4:
                    return new ShapeRecord(recordId, data);
                case (LineKind)5:
                    return new ShapeRecord(recordId, data);
                default:
                    return new ShapeRecord(recordId, data);
            }
        }

        protected ShapeRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal override void AddTo(WorkbookModel model, ApplyContext context)
        {
            model.GetFeatureHeaders().Add(this);
        }

        internal override void Accept(ChartBuildContext context, int index, XlsWriterBase writer, ref SheetEntry entry)
        {
            context.FeatHeaders.Add(this);
        }
    }

    /// <summary>
    /// A typed variant with a fixed 23-byte layout and an option word at offset 19. When Accept
    /// visits it, it becomes the sheet's FeatHeader instead of being appended to FeatHeaders.
    /// </summary>
    internal class ShapeRecordTyped : ShapeRecord
    {
        internal ShapeRecordTyped(int recordId, byte[] data) : base(recordId, data)
        {
            // Short payloads are padded to 23 bytes. Byte 19 is preset, then the original bytes
            // are copied over the start, then InitDefaults runs. An input of at least 20 bytes
            // therefore overwrites the preset byte 19, and the InitDefaults values at offsets 0
            // and 11 to 18 replace copied bytes.
            if (this.fData.Length < 23)
            {
                this.fData = new byte[23];
                this.fData[19] = 68;
                Array.Copy(data, 0, this.fData, 0, data.Length);
                this.InitDefaults();
            }
        }

        /// <summary>
        /// Writes a word at offset 0 and two 4-byte values at offsets 11 and 15.
        /// </summary>
        internal void InitDefaults()
        {
            this.WriteWord(0, 2151);
            this.WriteCardinal(11, 16777728L);
            this.WriteCardinal(15, 4294967295L);
        }

        internal ShapeRecordTyped() : base(2151, new byte[23])
        {
            this.InitDefaults();
            this.fData[19] = 68;
        }

        /// <summary>
        /// Tests one bit of the option word; for example, bit 2 tests the mask 4.
        /// </summary>
        internal bool GetOption(int bit)
        {
            return (this.ReadWord(19) & 1 << bit) != 0;
        }

        /// <summary>
        /// Reads the option word, sets or clears the single bit, and writes the word back, so other
        /// bits keep their values.
        /// </summary>
        internal void SetOption(int bit, bool value)
        {
            if (value)
            {
                this.WriteWord(19, this.ReadWord(19) | 1 << bit);
                return;
            }
            this.WriteWord(19, this.ReadWord(19) & ~(1 << bit));
        }

        internal override void Accept(ChartBuildContext context, int index, XlsWriterBase writer, ref SheetEntry entry)
        {
            context.SheetProtection.FeatHeader = this;
        }
    }

    /// <summary>
    /// A flag record registered as the workbook protection's ProtectionRevision.
    /// </summary>
    internal class ProtectionRevisionRecord : FlagRecord
    {
        internal ProtectionRevisionRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal ProtectionRevisionRecord() : base(431, new byte[2])
        {
        }

        internal ProtectionRevisionRecord(bool value) : this()
        {
            this.SetFlag(value);
        }

        internal override void AddTo(WorkbookModel model, ApplyContext context)
        {
            model.GetWorkbookProtection().ProtectionRevision = this;
        }
    }

    /// <summary>
    /// A single-word password hash registered as the workbook protection's
    /// ProtectionRevisionPassword. Null or empty input stores 0.
    /// </summary>
    internal class PasswordRecordV2 : BiffRecord2
    {
        internal PasswordRecordV2(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal PasswordRecordV2() : base(444, new byte[2])
        {
        }

        internal void SetPassword(string password)
        {
            if (password == null || password.Length == 0)
            {
                this.WriteWord(0, 0);
                return;
            }
            this.WriteWord(0, XorEncryption.GetPasswordHash(password));
        }

        internal override void AddTo(WorkbookModel model, ApplyContext context)
        {
            model.GetWorkbookProtection().ProtectionRevisionPassword = this;
        }
    }

    /// <summary>
    /// Base for record payloads. Besides size, cloning, id and writing, it has empty virtual hooks
    /// for sheet, range and notice changes that subclasses may override.
    /// </summary>
    internal abstract class RecordPayload
    {
        internal abstract int GetSize();

        internal abstract RecordPayload Clone();

        [global::System.Runtime.CompilerServices.SpecialName]
		public abstract CellFormatKind GetRecordId();

        internal abstract void WriteTo(IBinaryWriter writer, RecordWriteContext context, int position);

        /// <summary>
        /// Returns null for null and otherwise a new array with the same bytes, so the copy can
        /// change without affecting the source.
        /// </summary>
        internal static byte[] CopyBytes(byte[] source)
        {
            if (source == null)
            {
                return null;
            }
            byte[] array = new byte[source.Length];
            Array.Copy(source, 0, array, 0, source.Length);
            return array;
        }

        internal virtual void ApplyToSheet(int first, int second, ObjectLinkInfo link)
        {
        }

        internal virtual void ApplyToRange(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
        }

        internal virtual void ApplyToRangeCells(global::FlexCel.Core.TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
        {
        }

        internal virtual void ApplyToAll(ObjectLinkInfo link)
        {
        }

        internal virtual void ApplyNotice(ChangeNotice notice)
        {
        }
    }

    /// <summary>
    /// A payload kept as a private copy of a slice of the source buffer; its first two bytes are
    /// the record id.
    /// </summary>
    internal class FormulaPayload : RecordPayload
    {
        internal FormulaPayload(byte[] source, int offset, int length)
        {
            this.data = new byte[length];
            Array.Copy(source, offset, this.data, 0, length);
        }

        /// <summary>
        /// Goes through the copying constructor, so the clone owns a separate array.
        /// </summary>
        internal override RecordPayload Clone()
        {
            return new FormulaPayload(this.data, 0, this.data.Length);
        }

        internal override int GetSize()
        {
            if (this.data == null)
            {
                return 0;
            }
            return this.data.Length;
        }

        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int position)
        {
            WriteContent(writer, context, position);
        }

        /// <summary>
        /// Runs UpdateTotals before writing, so the payload bytes are normalised in place each time
        /// it is written.
        /// </summary>
        internal void WriteContent(IBinaryWriter writer, RecordWriteContext context, int index)
        {
            this.UpdateTotals(context.ScrollBarWidth, context.ApplyScrollBarWidth);
            writer.Write(this.data, this.data.Length);
        }

        /// <summary>
        /// Acts only when the record id is 12. The word at 10 is treated as a lower bound and reset
        /// to 0 when out of 0..32767. The word at 12 is raised to at least that bound and capped at
        /// 32767. The word at 8 is then kept between the two. Example: 5, 3 and 10 at offsets 10,
        /// 12 and 8 become 5, 5 and 5. With applyWidth and a positive width, the word at 16 becomes
        /// floor(width / 193); a width of 1000 gives 5.
        /// </summary>
        internal void UpdateTotals(double width, bool applyWidth)
        {
            if (this.GetRecordId() != (CellFormatKind)12)
            {
                return;
            }
            int minimum = this.ReadInt16(10);
            if (minimum < 0 || minimum > 32767)
            {
                minimum = 0;
                this.WriteInt16(10, 0);
            }
            if (this.ReadInt16(12) < minimum)
            {
                this.WriteInt16(12, minimum);
            }
            if (this.ReadInt16(12) > 32767)
            {
                this.WriteInt16(12, 32767);
            }
            if (this.ReadInt16(8) < minimum)
            {
                this.WriteInt16(8, minimum);
            }
            if (this.ReadInt16(8) > this.ReadInt16(12))
            {
                this.WriteInt16(8, this.ReadInt16(12));
            }
            if (applyWidth && width > 0.0)
            {
                int scaled = Convert.ToInt32(Math.Floor(width / 193.0));
                this.WriteInt16(16, scaled);
            }
        }

        [global::System.Runtime.CompilerServices.SpecialName]
		public override CellFormatKind GetRecordId()
        {
            if (this.data == null)
            {
                return 0;
            }
            return (CellFormatKind)ByteBufferHelper.ReadUInt16(this.data, 0);
        }

        internal int ReadInt16(int offset)
        {
            return ByteBufferHelper.ReadUInt16(this.data, offset);
        }

        internal void WriteInt16(int offset, int value)
        {
            ByteBufferHelper.WriteUInt16(this.data, offset, value);
        }

        /// <summary>
        /// Sets or clears the mask bits in the 16-bit word at the offset and keeps all other bits.
        /// </summary>
        internal void SetBits(int offset, int mask, bool value)
        {
            if (value)
            {
                ByteBufferHelper.WriteUInt16(this.data, offset, ByteBufferHelper.ReadUInt16(this.data, offset) | mask);
                return;
            }
            ByteBufferHelper.WriteUInt16(this.data, offset, ByteBufferHelper.ReadUInt16(this.data, offset) & ~mask);
        }

        /// <summary>
        /// The whole record body, id included; the offsets used by UpdateTotals index into it.
        /// </summary>
        internal byte[] data;
    }

    /// <summary>
    /// A parsed formula plus any bytes after its tokens, which are kept verbatim so they can be
    /// written back.
    /// </summary>
    internal class FormulaTokens
    {
        [global::System.Runtime.CompilerServices.SpecialName]
        public Support.ParsedTokens GetFormula()
        {
            return this.formula;
        }

        /// <summary>
        /// Reads a block that starts with a total-size word, advancing the caller's position past
        /// it. A total of 0 gives an empty formula and consumes only those 2 bytes. Otherwise the
        /// next word gives the token length, 6 bytes are skipped to reach the tokens, and any bytes
        /// beyond tokens plus 6 become extraData. Example: total 20 with 10 token bytes leaves 4
        /// extra bytes.
        /// </summary>
        public FormulaTokens(byte[] source, ref int position, NamedRangeList names, Support.FormulaOptions options)
        {
            int totalSize = ByteBufferHelper.ReadUInt16(source, position);
            position += 2;
            if (totalSize == 0)
            {
                this.formula = new Support.ParsedTokens(new Support.FormulaNode[0]);
                return;
            }
            // The top bit is masked off; only the low 15 bits give the token length.
            int tokenSize = ByteBufferHelper.ReadUInt16(source, position) & 32767;
            position += 6;
            this.formula = FormulaTools.TokenizeFormulaStrict(names, 0, 0, source, position, tokenSize, false, options);
            position += tokenSize;
            if (totalSize > tokenSize + 2 + 4)
            {
                this.extraData = new byte[totalSize - (tokenSize + 2 + 4)];
                Array.Copy(source, position, this.extraData, 0, this.extraData.Length);
                position += this.extraData.Length;
            }
        }

        public FormulaTokens(Support.ParsedTokens formula)
        {
            this.formula = formula;
            this.extraData = null;
        }

        /// <summary>
        /// Serialises the tokens against the workbook's defined names and writes the total size
        /// rounded up to even. A size of 0 writes only that word, which matches the reader's empty
        /// case. Otherwise it writes the token length, 4 zero bytes, the tokens, the extra bytes
        /// and one pad byte when the size is odd. Example: 9 token bytes and no extra give 15,
        /// written as 16 followed by one pad byte.
        /// </summary>
        internal void WriteFormula(IBinaryWriter writer, RecordWriteContext context)
        {
            int extraSize;
            byte[] array = FormulaSerializer.Serialize(context.fWorkbook.GetDefinedNames(), this.GetFormula(), 0, out extraSize);
            int size = this.GetSize(array, false);
            writer.WriteUInt16((ushort)(size + size % 2));
            if (size <= 0) {
                return;
            }
            writer.WriteUInt16((ushort)array.Length);
            writer.WriteUInt32(0);
            writer.Write(array, array.Length);
            if (this.extraData != null)
            {
                writer.Write(this.extraData, this.extraData.Length);
            }
            if (size % 2 != 0)
            {
                writer.Write(new byte[1], 1);
            }
        }

        /// <summary>
        /// Serialises without a name list and returns the full block length, including the 2-byte
        /// size word and padding. Example: 9 token bytes give 15, padded to 16, plus 2 for 18.
        /// </summary>
        internal int GetSize()
        {
            int extraSize;
            byte[] array = FormulaSerializer.Serialize(null, this.GetFormula(), 0, out extraSize);
            return this.GetSize(array, true) + 2;
        }

        /// <summary>
        /// The 6 header bytes are counted only when tokens exist, extra bytes are always counted,
        /// and padding adds 1 when the total is odd.
        /// </summary>
        private int GetSize(byte[] tokens, bool padded)
        {
            int size = tokens.Length;
            if (size > 0)
            {
                size += 6;
            }
            if (this.extraData != null)
            {
                size += this.extraData.Length;
            }
            if (padded)
            {
                size += size % 2;
            }
            return size;
        }

        /// <summary>
        /// Clones the parsed formula and copies the extra bytes, so the copy shares neither with
        /// the source.
        /// </summary>
        internal FormulaTokens Clone()
        {
            return new FormulaTokens(this.GetFormula().Clone())
            {
                extraData = RecordPayload.CopyBytes(this.extraData)
            };
        }

        /// <summary>
        /// Replaces only the parsed formula; any extraData read from the file is kept and written
        /// after the new tokens.
        /// </summary>
        internal void SetFormula(Support.ParsedTokens formula)
        {
            this.formula = formula;
        }

        private Support.ParsedTokens formula;

        private byte[] extraData;
    }
}
