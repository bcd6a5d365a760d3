/*
 * Holds the in-memory record blocks for sheet, page-setup, header/footer, chart-axis and chart
 * data in BIFF records, and writes them back out. Most block classes share one pattern. A Clone
 * method copies the owned records through BiffRecord.Clone with an ObjectLinkInfo. A Write method
 * emits records in a fixed order. A size method must add up exactly the same records under the
 * same conditions. ChartGroup reads a nested chart record stream into a tree of child lists, edits
 * series in it, and turns axis and legend records into FlexCel.Core objects. RowColSizeAdapter
 * exposes a chart build context through the 1-based IRowColSize interface.
 */
using System;
using System.Linq;
using FlexCel.Core;
using System.Collections.Generic;

using FlexCel.XlsAdapter;

namespace XlsRecords {
    /// <summary>
    /// Per-sheet entry whose settings cache is created on first request rather than up front.
    /// </summary>
    internal struct SheetEntry {
        internal FormulaRecord Layout;
        internal int Offset;
        private FormulaCache settings;
        internal bool Visible;
        internal Worksheet Worksheet;

        /// <summary>
        /// Creates the FormulaCache on the first call and returns that same instance afterwards.
        /// SheetEntry is a struct, so the created cache is stored only in the variable the call is
        /// made on. Calling this on a copy leaves the stored entry's field null.
        /// </summary>
        internal FormulaCache GetSettings() {
            if (settings == null) {
                settings = new FormulaCache();
            }
            return settings;
        }
    }

    internal partial class PageSetupBlock {
        public bool PrintGridlines;
        public bool PrintHeadings;
        public bool FitToPage;
        public SheetFormatRecord Header;
        public FooterRecord Footer;
        public MarginsRecord Margins;
        public BackgroundRecord Background;
        public WatermarkRecord Watermark;
        public FlexCel.Core.TProtectedRangeList ProtectedRanges;
        public RowBreakList RowBreaks;
        public ColumnBreakList ColumnBreaks;

        /// <summary>
        /// FitToPage starts true, and the break lists and protected ranges start empty, so the
        /// write and size methods can use them without null checks. Header and Footer are left to
        /// EnsureHeaderFooter.
        /// </summary>
        internal PageSetupBlock() {
            FitToPage = true;
            Margins.Initialize();
            RowBreaks = new RowBreakList();
            ColumnBreaks = new ColumnBreakList();
            ProtectedRanges = new FlexCel.Core.TProtectedRangeList();
        }

        internal PageSetupBlock Clone(ObjectLinkInfo linkInfo) {
            // MemberwiseClone copies the three print flags and any field not replaced below. The
            // records, break lists and protected ranges are then replaced with copies, so edits to
            // the clone do not reach this block.
            PageSetupBlock result = (PageSetupBlock)MemberwiseClone();
            result.Header = (SheetFormatRecord)BiffRecord.Clone(Header, linkInfo);
            result.Footer = (FooterRecord)BiffRecord.Clone(Footer, linkInfo);
            result.Background = (BackgroundRecord)BiffRecord.Clone(Background, linkInfo);
            result.Watermark = (WatermarkRecord)BiffRecord.Clone(Watermark, linkInfo);
            // Each break list is rebuilt empty and then filled by copying, keeping the clone's
            // lists separate from the source.
            result.RowBreaks = new RowBreakList();
            result.RowBreaks.CopyRowBreaksFrom(RowBreaks);
            result.ColumnBreaks = new ColumnBreakList();
            result.ColumnBreaks.CopyColumnBreaksFrom(ColumnBreaks);
            result.ProtectedRanges = ProtectedRanges.Clone();
            return result;
        }

        /// <summary>
        /// Pushes a default sheet format into the row store and the column outline level at most
        /// once. Clearing the flag afterwards makes later calls, such as a second write, do nothing
        /// until IsDefaultSheetFormat is set again.
        /// </summary>
        internal void FlushHeader(CellStore cells, ColumnFormatCollection columnFormats) {
            if (Header.IsDefaultSheetFormat) {
                cells.Rows().ApplySheetFormat(Header);
                columnFormats.ApplyMaxOutlineLevel(Header);
                Header.IsDefaultSheetFormat = false;
            }
        }

        /// <summary>
        /// Emits the page-setup records in a fixed order. GetPageSetupSize must add up the same
        /// records under the same null conditions, or the computed size and the bytes written
        /// disagree. Header and Footer must be non-null, which EnsureHeaderFooter provides.
        /// </summary>
        internal void WritePageSetup(CellStore cells, ColumnFormatCollection columnFormats, IBinaryWriter writer, RecordWriteContext context, FlexCel.Core.TXlsCellRange range) {
            // Runs before Header is written, so the row and column stores take the header's format
            // before anything is serialized.
            FlushHeader(cells, columnFormats);
            PrintGridlinesRecord.Write(writer, PrintGridlines);
            PrintHeadingsRecord.Write(writer, PrintHeadings);
            FitToPageRecord.Write(writer, FitToPage);
            Header.WriteTo(writer, context, 0);
            Footer.WriteTo(writer, context, 0);
            MarginsWriter.Write(writer, Margins);
            if (Background != null) {
                Background.WriteTo(writer, context, 0);
            }
            if (Watermark != null) {
                Watermark.WriteTo(writer, context, 0);
            }
            // Only breaks that fall in range are written, and the size method passes the same
            // range to GetSize.
            RowBreaks.WriteBreaks(writer, context, range);
            ColumnBreaks.WriteBreaks(writer, context, range);
        }

        /// <summary>
        /// The three BoolRecord sizes match the gridlines, headings and fit-to-page records. Each
        /// optional record counts only when non-null, mirroring WritePageSetup. FlushHeader is not
        /// called here, so the result reflects Header as it currently stands.
        /// </summary>
        internal int GetPageSetupSize(FlexCel.Core.TXlsCellRange range) {
            return BoolRecord.GetSize() + BoolRecord.GetSize() + BoolRecord.GetSize()
                + Header.GetRecordSize() + Footer.GetRecordSize()
                + (int)MarginsWriter.GetSize()
                + (Background != null ? Background.GetRecordSize() : 0)
                + (Watermark != null ? Watermark.GetRecordSize() : 0)
                + (int)RowBreaks.GetSize(range) + (int)ColumnBreaks.GetSize(range);
        }

        /// <summary>
        /// Creates default Header and Footer records only where they are missing and leaves
        /// existing ones untouched. Writing and sizing dereference both without checks.
        /// </summary>
        internal void EnsureHeaderFooter() {
            if (Header == null) {
                Header = new SheetFormatRecord();
            }
            if (Footer == null) {
                Footer = new FooterRecord();
            }
        }

        /// <summary>
        /// Writes only the footer record, through the BiffWriter path. Footer must be non-null.
        /// </summary>
        internal void WriteFooter(BiffWriter writer, WorkbookHelper helper) {
            Footer.WriteBiff(writer, 0, helper);
        }

        /// <summary>
        /// Shares the source's footer object instead of copying it, so later changes to that record
        /// show in both blocks.
        /// </summary>
        internal void CopyFooter(PageSetupBlock source) {
            Footer = source.Footer;
        }
    }

    /// <summary>
    /// Print settings written as one group: default header and footer text, scale and first-page
    /// flags, four margins, and optional print-area, page-setup and paper-size records.
    /// </summary>
    internal class HeaderFooterBlock {
        public FlexCel.Core.THeaderAndFooter HeaderFooter;
        public bool ScaleWithDoc;
        public bool DifferentFirstPage;
        public double MarginLeft;
        public double MarginRight;
        public double MarginTop;
        public double MarginBottom;
        public PrintAreaRecord PrintArea;
        public PageSetupRecord PageSetup;
        public ShapeType PaperSize;

        /// <summary>
        /// Each margin starts at -1 and PaperSize at NotSet. The margin records are always written
        /// with whatever value they hold. The paper-size record is written only once PaperSize
        /// differs from NotSet.
        /// </summary>
        public HeaderFooterBlock() {
            MarginLeft = -1d;
            MarginRight = -1d;
            MarginTop = -1d;
            MarginBottom = -1d;
            PaperSize = ShapeType.NotSet;
            // The HeaderFooter value's own ScaleWithDoc and this block's ScaleWithDoc field are
            // separate. Both start true and are written by different records.
            HeaderFooter.ScaleWithDoc = true;
            ScaleWithDoc = true;
            PageSetup = new PageSetupRecord();
        }

        internal HeaderFooterBlock Clone(ObjectLinkInfo linkInfo) {
            // The shallow copy carries the margins, flags, paper size and HeaderFooter value. Only
            // PrintArea and PageSetup get their own record copies.
            HeaderFooterBlock result = (HeaderFooterBlock)MemberwiseClone();
            result.PrintArea = (PrintAreaRecord)BiffRecord.Clone(PrintArea, linkInfo);
            result.PageSetup = (PageSetupRecord)BiffRecord.Clone(PageSetup, linkInfo);
            return result;
        }

        /// <summary>
        /// GetHeaderFooterSize must match this order term for term. sheetId is passed to the
        /// extended header/footer record, which ties that record to its sheet.
        /// </summary>
        internal void WriteHeaderFooter(IBinaryWriter writer, RecordWriteContext context, Guid sheetId) {
            StringRecord.Write(writer, TokenKind.Header, HeaderFooter.DefaultHeader);
            StringRecord.Write(writer, TokenKind.Footer, HeaderFooter.DefaultFooter);
            ScaleWithDocRecord.Write(writer, ScaleWithDoc);
            DifferentFirstPageRecord.Write(writer, DifferentFirstPage);
            LeftMarginRecord.Write(writer, MarginLeft);
            RightMarginRecord.Write(writer, MarginRight);
            TopMarginRecord.Write(writer, MarginTop);
            BottomMarginRecord.Write(writer, MarginBottom);
            if (PrintArea != null) {
                PrintArea.WriteTo(writer, context, 0);
            }
            if (PageSetup != null) {
                PageSetup.WriteTo(writer, context, 0);
            }
            if (PaperSize != ShapeType.NotSet) {
                PaperSizeRecord.Write(writer, PaperSize);
            }
            HeaderFooterExRecord.Write(writer, sheetId, HeaderFooter);
        }

        /// <summary>
        /// The two BoolRecord sizes stand for ScaleWithDoc and DifferentFirstPage. Margin and
        /// paper-size sizes are asked of their record types with the current values. The totals
        /// therefore only match the writer if PaperSizeRecord.GetSize accounts for NotSet, where
        /// WriteHeaderFooter writes nothing.
        /// </summary>
        internal int GetHeaderFooterSize() {
            return StringRecord.GetSize(HeaderFooter.DefaultHeader) + StringRecord.GetSize(HeaderFooter.DefaultFooter)
                + BoolRecord.GetSize() + BoolRecord.GetSize()
                + MarginRecord.GetSize(MarginLeft) + MarginRecord.GetSize(MarginRight)
                + MarginRecord.GetSize(MarginTop) + MarginRecord.GetSize(MarginBottom)
                + (PrintArea != null ? PrintArea.GetRecordSize() : 0)
                + (PageSetup == null ? 0 : PageSetup.GetRecordSize())
                + PaperSizeRecord.GetSize(PaperSize)
                + HeaderFooterExRecord.GetSize(HeaderFooter);
        }

        /// <summary>
        /// Creates a page-setup record only when none exists. With setDefaultPaper true, a NotSet
        /// paper size becomes Default, which makes WriteHeaderFooter start emitting the paper-size
        /// record. A paper size already chosen is kept.
        /// </summary>
        internal void EnsurePageSetup(bool setDefaultPaper) {
            if (PageSetup == null) {
                PageSetup = new PageSetupRecord();
            }
            if (setDefaultPaper && PaperSize == ShapeType.NotSet) {
                PaperSize = ShapeType.Default;
            }
        }
    }

    /// <summary>
    /// Window-level records for a sheet: window options, selection, zoom, pane, protection
    /// selections, a tab flag and a shape list.
    /// </summary>
    internal class SheetBlock {
        internal SheetWindowRecord SheetOptions;
        internal SelectionRecord Selection;
        internal ZoomRecord PageBreaks;
        internal PaneRecord Comments;
        internal PaneSet Protection;
        internal bool HasSheetTab;
        internal ObjectList Shapes;

        /// <summary>
        /// Only Protection is created up front. The records stay null until they are read or until
        /// EnsureSheetOptions creates the window record.
        /// </summary>
        public SheetBlock() {
            Protection = new PaneSet();
        }

        /// <summary>
        /// These three properties are second names for the SheetOptions, PageBreaks and Comments
        /// fields. Assigning through either name changes the same field.
        /// </summary>
        internal SheetWindowRecord Window { get { return SheetOptions; } set { SheetOptions = value; } }
        internal ZoomRecord Zoom { get { return PageBreaks; } set { PageBreaks = value; } }
        internal PaneRecord Pane { get { return Comments; } set { Comments = value; } }

        /// <summary>
        /// Builds a fresh block instead of using MemberwiseClone, so each reference field is copied
        /// explicitly. Records go through BiffRecord.Clone, while protection and shapes go through
        /// their own Clone helpers.
        /// </summary>
        public SheetBlock Clone(ObjectLinkInfo linkInfo) {
            SheetBlock result = new SheetBlock();
            result.SheetOptions = (SheetWindowRecord)BiffRecord.Clone(SheetOptions, linkInfo);
            result.Selection = (SelectionRecord)BiffRecord.Clone(Selection, linkInfo);
            result.PageBreaks = (ZoomRecord)BiffRecord.Clone(PageBreaks, linkInfo);
            result.Comments = (PaneRecord)BiffRecord.Clone(Comments, linkInfo);
            result.Protection = PaneSet.Clone(Protection);
            result.HasSheetTab = HasSheetTab;
            result.Shapes = ObjectList.Clone(Shapes);
            return result;
        }

        /// <summary>
        /// SheetOptions is required and written first. skipSelection drops the Selection and
        /// PageBreaks records together, while the Comments record and the protection selections are
        /// written either way. The block passes itself to WriteSelections.
        /// </summary>
        internal void WriteSheet(IBinaryWriter writer, RecordWriteContext context, bool skipSelection) {
            SheetOptions.WriteTo(writer, context, 0);
            if (!skipSelection) {
                if (Selection != null) {
                    Selection.WriteTo(writer, context, 0);
                }
                if (PageBreaks != null) {
                    PageBreaks.WriteTo(writer, context, 0);
                }
            }
            if (Comments != null) {
                Comments.WriteTo(writer, context, 0);
            }
            Protection.WriteSelections(writer, context, this);
        }

        /// <summary>
        /// Mirrors WriteSheet: the selection and zoom sizes are summed and then zeroed when
        /// skipSelection is set. For example, a 20-byte selection and an 8-byte zoom record give
        /// 28, or 0 when skipSelection is true.
        /// </summary>
        internal int GetSheetSize(bool skipSelection) {
            int selectionSize = (Selection != null ? Selection.GetRecordSize() : 0) + (PageBreaks != null ? PageBreaks.GetRecordSize() : 0);
            if (skipSelection) {
                selectionSize = 0;
            }
            return SheetOptions.GetRecordSize() + selectionSize + (Comments != null ? Comments.GetRecordSize() : 0) + (int)Protection.CountAllCells(this);
        }

        /// <summary>
        /// Creates the window record only if none was read. It is constructed with true only for
        /// TSheetType.Chart and with false for every other sheet type.
        /// </summary>
        internal void EnsureSheetOptions(FlexCel.Core.TSheetType sheetType) {
            if (SheetOptions == null) {
                SheetOptions = new SheetWindowRecord(sheetType == FlexCel.Core.TSheetType.Chart);
            }
        }

        /// <summary>
        /// The BiffWriter path writes only the window record and, if present, the Comments record.
        /// It skips selection, zoom and protection.
        /// </summary>
        internal void WriteSheetCore(BiffWriter writer, WorkbookHelper helper) {
            SheetOptions.WriteBiff(writer, 0, helper);
            if (Comments != null) {
                Comments.WriteBiff(writer, 0, helper);
            }
        }

        /// <summary>
        /// Takes the source's window and Comments objects as they are, so both blocks share them.
        /// </summary>
        internal void CopyFrom(SheetBlock source) {
            SheetOptions = source.SheetOptions;
            Comments = source.Comments;
        }

        /// <summary>
        /// Passes the field by ref so ObjectList.Add can assign a new list to Shapes.
        /// </summary>
        internal void AddShape(FormatItem shape) {
            ObjectList.Add(ref Shapes, shape);
        }
    }

    /// <summary>
    /// An optional caption record followed by a container of further records.
    /// </summary>
    internal class CaptionBlock {
        internal CaptionRecord Caption;
        internal RecordContainerBase Records;

        public CaptionBlock() {
            Records = new RecordContainerBase();
        }

        internal CaptionBlock Clone(ObjectLinkInfo linkInfo) {
            CaptionBlock result = new CaptionBlock();
            result.Caption = (CaptionRecord)BiffRecord.Clone(Caption, linkInfo);
            result.Records.CopyFrom(Records, linkInfo);
            return result;
        }

        /// <summary>
        /// The container's records are written whether or not Caption exists, and GetCaptionSize
        /// applies the same rule.
        /// </summary>
        internal void WriteCaption(IBinaryWriter writer, RecordWriteContext context) {
            if (Caption != null) {
                Caption.WriteTo(writer, context, 0);
            }
            Records.WriteRecords(writer, context, 0);
        }

        internal int GetCaptionSize() {
            return (Caption == null ? 0 : Caption.GetRecordSize()) + (int)Records.TotalRecordSize();
        }
    }

    /// <summary>
    /// An axis group made of optional axis, grid and frame records, a flag for an options record,
    /// and the series data written after them.
    /// </summary>
    internal class ChartAxisBlock {
        internal AxisRecord Axis;
        internal GridRecord Grid;
        internal bool HasOptions;
        internal AxisFrameRecord Frame;
        internal SeriesData SeriesData;

        public ChartAxisBlock() {
            SeriesData = new SeriesData();
        }

        internal ChartAxisBlock Clone(ObjectLinkInfo linkInfo) {
            // After the shallow copy, HasOptions carries over, and each record and SeriesData are
            // replaced with copies so the clone shares none of them.
            ChartAxisBlock result = (ChartAxisBlock)MemberwiseClone();
            result.Axis = (AxisRecord)BiffRecord.Clone(Axis, linkInfo);
            result.Grid = (GridRecord)BiffRecord.Clone(Grid, linkInfo);
            result.Frame = (AxisFrameRecord)BiffRecord.Clone(Frame, linkInfo);
            result.SeriesData = SeriesData.Clone(linkInfo);
            return result;
        }

        /// <summary>
        /// Writes the axis, grid, options, frame and series data in that order, and
        /// GetChartAxisSize follows the same order. The options record is produced from the
        /// HasOptions flag rather than stored, and skipOptions suppresses it in both methods.
        /// </summary>
        internal void WriteChartAxis(IBinaryWriter writer, RecordWriteContext context, bool skipOptions) {
            if (Axis != null) {
                Axis.WriteTo(writer, context, 0);
            }
            if (Grid != null) {
                Grid.WriteTo(writer, context, 0);
            }
            if (HasOptions && !skipOptions) {
                AxisOptionsRecord.Write(writer);
            }
            if (Frame != null) {
                Frame.WriteTo(writer, context, 0);
            }
            SeriesData.WriteValues(writer, context);
        }

        internal int GetChartAxisSize(bool skipOptions) {
            return (Axis == null ? 0 : Axis.GetRecordSize())
                + (Grid == null ? 0 : Grid.GetRecordSize())
                + (HasOptions && !skipOptions ? AxisOptionsRecord.GetSize() : 0)
                + (Frame == null ? 0 : Frame.GetRecordSize())
                + SeriesData.GetValuesSize();
        }

        internal void Reset() {
        }
    }

    /// <summary>
    /// A series index, value and category record containers, and a label list.
    /// </summary>
    internal class SeriesData {
        internal int SeriesIndex;
        internal RecordContainerBase Values;
        internal RecordContainerBase Categories;
        internal ObjectList Labels;

        /// <summary>
        /// SeriesIndex starts at -1. Both -1 and 0 mean no index record is written.
        /// </summary>
        public SeriesData() {
            SeriesIndex = -1;
            Values = new RecordContainerBase();
            Categories = new RecordContainerBase();
        }

        /// <summary>
        /// The containers are recreated and filled with copies, while SeriesIndex comes over
        /// through MemberwiseClone.
        /// </summary>
        internal SeriesData Clone(ObjectLinkInfo linkInfo) {
            SeriesData result = (SeriesData)MemberwiseClone();
            result.Values = new RecordContainerBase();
            result.Values.CopyFrom(Values, linkInfo);
            result.Categories = new RecordContainerBase();
            result.Categories.CopyFrom(Categories, linkInfo);
            result.Labels = ObjectList.Clone(Labels);
            return result;
        }

        /// <summary>
        /// The index record is written only when SeriesIndex is above 0, so 3 writes it while 0 and
        /// -1 do not. Values always come before categories.
        /// </summary>
        internal void WriteValues(IBinaryWriter writer, RecordWriteContext context) {
            if (SeriesIndex > 0) {
                SeriesIndexRecord.Write(writer, SeriesIndex);
            }
            Values.WriteRecords(writer, context, 0);
            Categories.WriteRecords(writer, context, 0);
        }

        /// <summary>
        /// Counts the index record's length only under the same SeriesIndex &gt; 0 test that
        /// WriteValues uses.
        /// </summary>
        internal int GetValuesSize() {
            return (SeriesIndex > 0 ? ValueRecord.GetDataLength() : 0) + (int)Values.TotalRecordSize() + (int)Categories.TotalRecordSize();
        }
    }

    /// <summary>
    /// Wraps one record container; writing and sizing simply delegate to it.
    /// </summary>
    internal class EntryBlock {
        internal RecordContainerBase Entries;

        public EntryBlock() {
            Entries = new RecordContainerBase();
        }

        internal EntryBlock Clone(ObjectLinkInfo linkInfo) {
            EntryBlock result = new EntryBlock();
            result.Entries.CopyFrom(Entries, linkInfo);
            return result;
        }

        internal void WriteEntries(IBinaryWriter writer, RecordWriteContext context) {
            Entries.WriteRecords(writer, context, 0);
        }

        internal long GetEntriesSize() {
            return Entries.TotalRecordSize();
        }
    }

    /// <summary>
    /// A comment record followed by tag records.
    /// </summary>
    internal class TagBlock {
        internal CommentRecord Comment;
        internal RecordContainerBase Tags;

        public TagBlock() {
            Tags = new RecordContainerBase();
        }

        internal TagBlock Clone(ObjectLinkInfo linkInfo) {
            TagBlock result = new TagBlock();
            result.Comment = (CommentRecord)BiffRecord.Clone(Comment, linkInfo);
            result.Tags.CopyFrom(Tags, linkInfo);
            return result;
        }

        /// <summary>
        /// Without Comment nothing is written, not even Tags, and GetTagsSize returns 0 in the same
        /// case, so writer and size agree.
        /// </summary>
        internal void WriteTags(IBinaryWriter writer, RecordWriteContext context) {
            if (Comment != null) {
                Comment.WriteTo(writer, context, 0);
                Tags.WriteRecords(writer, context, 0);
            }
        }

        internal long GetTagsSize() {
            if (Comment == null) {
                return 0L;
            }
            return Comment.GetRecordSize() + Tags.TotalRecordSize();
        }
    }

    /// <summary>
    /// Keeps worksheets twice: in a list in insertion order for writing, and in a dictionary keyed
    /// by Guid for Find. Add and Clone update both.
    /// </summary>
    internal class WorksheetCollection {
        List<Worksheet> items;
        Dictionary<Guid, Worksheet> byId;

        internal WorksheetCollection() {
            items = new List<Worksheet>();
            byId = new Dictionary<Guid, Worksheet>();
        }

        /// <summary>
        /// Each clone is appended and indexed under the source sheet's Guid. result.items grows in
        /// step with i, so result.items[i] is the clone just added. With duplicate Guids, both list
        /// entries remain but the dictionary points to the last one.
        /// </summary>
        internal WorksheetCollection Clone(ObjectLinkInfo linkInfo) {
            WorksheetCollection result = new WorksheetCollection();
            for (int i = 0; i < items.Count; i++) {
                result.items.Add(items[i].Clone(linkInfo));
                result.byId[items[i].Id.GetGuid()] = result.items[i];
            }
            return result;
        }

        /// <summary>
        /// Sheets are written in list order, each as a complete record group.
        /// </summary>
        internal void WriteWorksheets(IBinaryWriter writer, RecordWriteContext context, FlexCel.Core.TXlsCellRange range) {
            for (int i = 0; i < items.Count; i++) {
                items[i].WriteSheet(writer, context, range);
            }
        }

        /// <summary>
        /// Adds the per-sheet sizes in an int and widens the total to long only on return.
        /// </summary>
        internal long GetWorksheetsSize(FlexCel.Core.TXlsCellRange range) {
            int size = 0;
            for (int i = 0; i < items.Count; i++) {
                size += items[i].GetSheetSize(range);
            }
            return size;
        }

        /// <summary>
        /// Looks up by Guid only; when the Guid is absent it returns false and leaves sheet null.
        /// </summary>
        internal bool Find(Guid id, out Worksheet sheet) {
            return byId.TryGetValue(id, out sheet);
        }

        /// <summary>
        /// A repeated Guid adds a second sheet to the list and repoints the dictionary to the newer
        /// one.
        /// </summary>
        internal Worksheet Add(SheetIdRecord id) {
            Worksheet sheet = new Worksheet(id);
            items.Add(sheet);
            byId[id.GetGuid()] = sheet;
            return sheet;
        }
    }

    internal partial class Worksheet {
        internal SheetIdRecord Id;
        internal PaneSet Protection;
        internal HeaderFooterBlock PrintSettings;
        internal SeriesData Layout;
        internal RowBreakList RowBreaks;
        internal ColumnBreakList ColumnBreaks;

        /// <summary>
        /// Creates every owned part here, so WriteSheet and GetSheetSize can use them without null
        /// checks. Id must be non-null.
        /// </summary>
        public Worksheet(SheetIdRecord id) {
            Id = id;
            Protection = new PaneSet();
            RowBreaks = new RowBreakList();
            ColumnBreaks = new ColumnBreakList();
            PrintSettings = new HeaderFooterBlock();
            Layout = new SeriesData();
        }

        /// <summary>
        /// The new sheet's break lists come empty from its constructor and are filled by copying.
        /// The other parts are replaced by clones.
        /// </summary>
        internal Worksheet Clone(ObjectLinkInfo linkInfo) {
            Worksheet result = new Worksheet((SheetIdRecord)BiffRecord.Clone(Id, linkInfo));
            result.Protection = PaneSet.Clone(Protection);
            result.RowBreaks.CopyRowBreaksFrom(RowBreaks);
            result.ColumnBreaks.CopyColumnBreaksFrom(ColumnBreaks);
            result.PrintSettings = PrintSettings.Clone(linkInfo);
            result.Layout = Layout.Clone(linkInfo);
            return result;
        }

        /// <summary>
        /// Writes the id, protection, row breaks, column breaks, print settings, layout values and
        /// closing end record in that order. GetSheetSize adds the same parts. Protection receives
        /// null here, where SheetBlock passes itself.
        /// </summary>
        internal void WriteSheet(IBinaryWriter writer, RecordWriteContext context, FlexCel.Core.TXlsCellRange range) {
            Id.WriteTo(writer, context, 0);
            Protection.WriteSelections(writer, context, null);
            RowBreaks.WriteBreaks(writer, context, range);
            ColumnBreaks.WriteBreaks(writer, context, range);
            PrintSettings.WriteHeaderFooter(writer, context, Id.GetGuid());
            Layout.WriteValues(writer, context);
            EndBlockRecord.Write(writer);
        }

        internal int GetSheetSize(FlexCel.Core.TXlsCellRange range) {
            return Id.GetRecordSize() + (int)Protection.CountAllCells(null)
                + (int)RowBreaks.GetSize(range) + (int)ColumnBreaks.GetSize(range)
                + PrintSettings.GetHeaderFooterSize() + Layout.GetValuesSize()
                + EndBlockRecord.GetSize();
        }
    }

    /// <summary>
    /// Wraps the row record container; writing and sizing delegate to it.
    /// </summary>
    internal class RowBlock {
        internal RecordContainerBase Rows;

        public RowBlock() {
            Rows = new RecordContainerBase();
        }

        internal RowBlock Clone(ObjectLinkInfo linkInfo) {
            RowBlock result = new RowBlock();
            result.Rows.CopyFrom(Rows, linkInfo);
            return result;
        }

        internal void WriteRows(IBinaryWriter writer, RecordWriteContext context) {
            Rows.WriteRecords(writer, context, 0);
        }

        internal int GetRowsSize() {
            return (int)Rows.TotalRecordSize();
        }
    }

    internal partial class ChartGroup {
        internal WorkbookModel Workbook;
        internal ChildRecordList Children;
        /// <summary>
        /// Must point into Children. ReadRecords sets it, and Clone finds it again through
        /// FindChartObject. The series, axis and legend methods return early while it is null.
        /// </summary>
        private ChartObjectRecord chartObject;
        private DrawingObject attachment;

        internal ChartGroup(WorkbookModel workbook) {
            Workbook = workbook;
            Children = new ChildRecordList();
        }

        /// <summary>
        /// Chains to the first constructor so Children exists before the attachment is stored.
        /// </summary>
        internal ChartGroup(WorkbookModel workbook, DrawingObject attachment) : this(workbook) {
            this.attachment = attachment;
        }

        internal bool HasAttachment() {
            return attachment != null;
        }

        /// <summary>
        /// The copy is bound to linkInfo.Workbook, not to this group's Workbook. After the children
        /// are copied, the chart object is looked up again in the copied list, because this group's
        /// field points into the original tree.
        /// </summary>
        internal ChartGroup Clone(ObjectLinkInfo linkInfo) {
            ChartGroup result = new ChartGroup(linkInfo.Workbook);
            result.Children = new ChildRecordList();
            result.Children.CopyFrom(Children, linkInfo);
            result.FindChartObject();
            if (attachment != null) {
                result.attachment = attachment.Clone(linkInfo);
            }
            return result;
        }

        /// <summary>
        /// Takes the first ChartObjectRecord among the top-level children only, skipping null
        /// entries. The field stays null when there is none.
        /// </summary>
        private void FindChartObject() {
            chartObject = null;
            for (int i = 0; i < Children.Count; i++) {
                BiffRecord record = Children[i];
                if (record != null) {
                    ChartObjectRecord found = record as ChartObjectRecord;
                    if (found != null) {
                        chartObject = found;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing but pass both arguments to ReadRecords.
        /// </summary>
        internal void FixSharedReferences(XlsWriterBase reader, ChartObjectRecord chartRecord) {
            ReadRecords(reader, chartRecord);
        }

        /// <summary>
        /// Reads records into a tree, starting with the chart record, which also becomes
        /// chartObject. A Begin record makes the last record of the current list a parent: its
        /// child list is created, the Begin goes into it, and the current list is pushed. An End
        /// record goes into the current list before the parent list is popped.
        /// </summary>
        internal void ReadRecords(XlsWriterBase reader, ChartObjectRecord chartRecord) {
            int level = 0;
            Children.Add(chartRecord);
            chartObject = chartRecord;
            ChildRecordList current = Children;
            Stack<ChildRecordList> parents = new Stack<ChildRecordList>();
            RecordContext recordContext = Children.GetContext();
            int recordId = 0;
            do {
                // The id is read from the reader's state before AddFormat consumes the record, so
                // it belongs to the record about to be returned.
                recordId = reader.writeState.Id;
                int recordSize;
                BiffRecord record = reader.AddFormat(out recordSize, false);
                switch ((TokenKind)recordId) {
                    case TokenKind.Begin:
                        // Begin needs a preceding record that can own children. For the first
                        // Begin, the chart record added above serves.
                        EncodedRecord parent = current[current.Count - 1] as EncodedRecord;
                        if (parent == null) {
                            ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidChart, new object[0]);
                        }
                        parent.CreateChildRecords(recordContext);
                        parent.ChildRecords.Add(record);
                        parents.Push(current);
                        current = parent.ChildRecords;
                        level++;
                        break;
                    case TokenKind.End:
                        // level is lowered and checked before Pop. An End with no matching Begin
                        // brings level to -1 and triggers the error.
                        level--;
                        current.Add(record);
                        if (level < 0) {
                            ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid, new object[0]);
                        }
                        current = parents.Pop();
                        break;
                    case TokenKind.FontBasis:
                        SheetViewInfo viewInfo = record as SheetViewInfo;
                        // Indices above 4 are lowered by one before the lookup, so 5 becomes 4
                        // while 3 stays 3. Index 0 and indices at or past the font count are
                        // skipped.
                        int fontIndex = viewInfo.GetFlagsField();
                        if (fontIndex > 4) {
                            fontIndex--;
                        }
                        if (fontIndex > 0 && fontIndex < Workbook.Fonts().Count) {
                            Workbook.Fonts()[fontIndex].isIndexed = false;
                        }
                        // The record keeps a reference to this group's workbook for later use.
                        viewInfo.Workbook = Workbook;
                        current.Add(record);
                        break;
                    default:
                        current.Add(record);
                        break;
                }
            } while (recordId != (int)TokenKind.End || level > 0);
        }

        internal void WriteChildren(IBinaryWriter writer, RecordWriteContext context) {
            Children.WriteRecords(writer, context, 0);
        }

        internal long GetChildrenSize() {
            return Children.TotalRecordSize();
        }

        /// <summary>
        /// Shifting, clearing, copying and moving each change the child records' formulas first and
        /// then, if present, the attachment, so both reflect the same edit.
        /// </summary>
        internal void ShiftRows(int rowOffset, int colOffset, ObjectLinkInfo linkInfo) {
            Children.ShiftFormulas(rowOffset, colOffset, linkInfo);
            if (attachment != null) {
                attachment.ShiftCells(rowOffset, colOffset, linkInfo);
            }
        }

        internal void ClearCells(ObjectLinkInfo linkInfo) {
            Children.UpdateSheetReferences(linkInfo);
            if (attachment != null) {
                attachment.RefreshFormulas(linkInfo);
            }
        }

        internal void CopyRange(FlexCel.Core.TXlsCellRange range, int rowOffset, int colOffset, ObjectLinkInfo linkInfo) {
            Children.RecalculateFormulaRanges(range, rowOffset, colOffset, linkInfo);
            if (attachment != null) {
                attachment.UpdateRangeReferences(range, rowOffset, colOffset, linkInfo);
            }
        }

        internal void MoveRange(FlexCel.Core.TXlsCellRange range, int rowOffset, int colOffset, ObjectLinkInfo linkInfo) {
            Children.RecalculateFormulaRangesNoCache(range, rowOffset, colOffset, linkInfo);
            if (attachment != null) {
                attachment.MoveRangeReferences(range, rowOffset, colOffset, linkInfo);
            }
        }

        internal RecordContext GetRootLayout() {
            return Children.GetContext();
        }

        internal ChartObjectRecord GetSeriesGroup() {
            return chartObject;
        }

        /// <summary>
        /// Walks chartObject's direct children, counting ChartSeriesRecord entries, and removes the
        /// series whose 0-based position equals seriesIndex. The continue skips i++ because the
        /// next record has moved into slot i. Text records whose linked index equals seriesIndex
        /// are removed too. For example, S0, T(0), S1 with index 0 leaves only S1.
        /// </summary>
        internal void DeleteSeries(int seriesIndex) {
            if (chartObject == null) {
                return;
            }
            int seriesCount = 0;
            int i = 0;
            while (i < chartObject.ChildRecords.Count) {
                if (chartObject.ChildRecords[i] is ChartSeriesRecord) {
                    if (seriesCount == seriesIndex) {
                        chartObject.ChildRecords.RemoveAt(i);
                        seriesCount++;
                        continue;
                    }
                    seriesCount++;
                }
                TextRecord text = chartObject.ChildRecords[i] as TextRecord;
                if (text != null && text.GetLinkedSeriesIndex() == seriesIndex) {
                    chartObject.ChildRecords.RemoveAt(i);
                } else {
                    i++;
                }
            }
        }

        /// <summary>
        /// Inserts after the last ChartSeriesRecord among chartObject's direct children. With no
        /// series present, lastSeries stays 0 and the new series goes to position 1, after the
        /// first child.
        /// </summary>
        internal void AddSeries(ChartSeriesRecord series) {
            if (chartObject == null) {
                return;
            }
            int lastSeries = 0;
            for (int i = chartObject.ChildRecords.Count - 1; i >= 0; i--) {
                if (chartObject.ChildRecords[i] is ChartSeriesRecord) {
                    lastSeries = i;
                    break;
                }
            }
            chartObject.ChildRecords.InsertAt(lastSeries + 1, series);
        }

        /// <summary>
        /// Builds one TChartAxis per ObjectAnchorRecord under the chart object, in child order. It
        /// returns null when there is no chart object or no anchor. Within an anchor, text children
        /// supply axis titles and FlagsRecord children supply the axes themselves.
        /// </summary>
        internal FlexCel.Core.TChartAxis[] GetChartAxis(FlexCel.XlsAdapter.XlsFile xls, ChartBuildContext chartContext, ChartFormatting formatting, double fontScale) {
            if (chartObject == null) {
                return null;
            }
            List<ObjectAnchorRecord> anchors = chartObject.GetChildren<ObjectAnchorRecord>();
            if (anchors.Count <= 0) {
                return null;
            }
            FlexCel.Core.TChartAxis[] result = new FlexCel.Core.TChartAxis[anchors.Count];
            for (int anchorIndex = 0; anchorIndex < result.Length; anchorIndex++) {
                ObjectAnchorRecord anchor = anchors[anchorIndex];
                FlexCel.Core.TBaseAxis categoryAxis = null;
                FlexCel.Core.TValueAxis valueAxis = null;
                FlexCel.Core.TDataLabel valueCaption = null;
                FlexCel.Core.TDataLabel categoryCaption = null;
                for (int childIndex = 0; childIndex < anchor.ChildRecords.Count; childIndex++) {
                    TextRecord text = anchor.ChildRecords[childIndex] as TextRecord;
                    if (text != null) {
                        // ActiveSheet is 1-based; when it is 0 or less, no title labels are built.
                        int sheetIndex = xls.ActiveSheet - 1;
                        if (sheetIndex >= 0) {
                            FlexCel.Core.TDataLabel label = text.BuildDataLabel(xls, formatting, sheetIndex, true, true, fontScale);
                            // A label linked to the X axis title becomes the category caption, and
                            // one linked to the Y axis title becomes the value caption. A later
                            // matching label replaces an earlier one.
                            if (label.LinkedTo == FlexCel.Core.TLinkOption.XAxisTitle) {
                                categoryCaption = label;
                            }
                            if (label.LinkedTo == FlexCel.Core.TLinkOption.YAxisTitle) {
                                valueCaption = label;
                            }
                        }
                    } else {
                        FlagsRecord axisRecord = anchor.ChildRecords[childIndex] as FlagsRecord;
                        if (axisRecord != null) {
                            FlexCel.Core.TFlxChartFont font = null;
                            string numberFormat = null;
                            AxisScaleRecord scale = null;
                            AxisValuesRecord values = null;
                            // These defaults apply when the axis record has no matching child:
                            // outside major ticks, no minor ticks, labels next to the axis,
                            // transparent background, black labels, rotation 0, frequencies of 1
                            // and one tick mark.
                            FlexCel.Core.TAxisLineOptions lineOptions = new FlexCel.Core.TAxisLineOptions();
                            FlexCel.Core.TAxisTickOptions tickOptions = new FlexCel.Core.TAxisTickOptions(FlexCel.Core.TTickType.Outside, FlexCel.Core.TTickType.None, FlexCel.Core.TAxisLabelPosition.NextToAxis, FlexCel.Core.TBackgroundMode.Transparent, System.Drawing.Color.Black, 0);
                            FlexCel.Core.TAxisRangeOptions rangeOptions = new FlexCel.Core.TAxisRangeOptions(1, 1, false, false, false);
                            int tickMarks = 1;
                            for (int z = 0; z < axisRecord.ChildRecords.Count; z++) {
                                EncodedRecord child = axisRecord.ChildRecords[z] as EncodedRecord;
                                if (child == null) {
                                    continue;
                                }
                                switch ((TokenKind)child.Id) {
                                    case TokenKind.FontX:
                                        FontRecord fontRecord = (FontRecord)child;
                                        font = fontRecord.GetFont(Workbook, fontScale);
                                        break;
                                    case TokenKind.NumberFormat:
                                        NumberFormatRecord formatRecord = (NumberFormatRecord)child;
                                        int formatIndex = formatRecord.NumberFormatIndex;
                                        numberFormat = Workbook.NumberFormats().GetFormat(formatIndex);
                                        break;
                                    case TokenKind.AxisExtension:
                                        scale = (AxisScaleRecord)child;
                                        break;
                                    case TokenKind.ValueRange:
                                        values = (AxisValuesRecord)child;
                                        break;
                                    case TokenKind.Tick:
                                        TextFormatRecord tick = (TextFormatRecord)child;
                                        tickOptions.BackgroundMode = (FlexCel.Core.TBackgroundMode)tick.BackgroundMode;
                                        // The stored colour keeps red in the low byte, green in
                                        // the next byte and blue in the third. For example,
                                        // 0x00FF8040 gives red 0x40, green 0x80 and blue 0xFF.
                                        long labelColor = tick.LabelColor;
                                        tickOptions.LabelColor = ColorFactory.FromArgb((int)(labelColor & 0xFFL), (int)((labelColor & 0xFF00L) >> 8), (int)((labelColor & 0xFF0000L) >> 16));
                                        tickOptions.LabelPosition = (FlexCel.Core.TAxisLabelPosition)tick.LabelPosition;
                                        // The major and minor tick types are read from the
                                        // record's HorizontalAlign and VerticalAlign fields.
                                        tickOptions.MajorTickType = (FlexCel.Core.TTickType)tick.HorizontalAlign;
                                        tickOptions.MinorTickType = (FlexCel.Core.TTickType)tick.VerticalAlign;
                                        tickOptions.Rotation = tick.Rotation;
                                        break;
                                    case TokenKind.CategoryRange:
                                        AxisTickRecord range = (AxisTickRecord)child;
                                        tickMarks = range.MajorTickMarks;
                                        rangeOptions.LabelFrequency = range.LabelFrequency;
                                        rangeOptions.TickFrequency = range.TickFrequency;
                                        // MinorTickMarks is a bit set: 1 places the value axis
                                        // between categories, 2 at the maximum category, and 4
                                        // reverses categories. For example, 5 sets the first and
                                        // third options.
                                        rangeOptions.ValueAxisBetweenCategories = (range.MinorTickMarks & 1) != 0;
                                        rangeOptions.ValueAxisAtMaxCategory = (range.MinorTickMarks & 2) != 0;
                                        rangeOptions.ReverseCategories = (range.MinorTickMarks & 4) != 0;
                                        break;
                                    case TokenKind.AxisLine:
                                        // The axis-line record only says which line it describes;
                                        // the format is in the record right after it, so both must
                                        // be present and adjacent. GroupIndex 0 is the axis, 1
                                        // major gridlines, 2 minor gridlines and 3 walls. Any
                                        // other value is ignored.
                                        if (z + 1 < axisRecord.ChildRecords.Count) {
                                            LineFormatRecord lineFormat = axisRecord.ChildRecords[z + 1] as LineFormatRecord;
                                            if (lineFormat != null) {
                                                GroupIndexRecord lineKind = (GroupIndexRecord)child;
                                                switch (lineKind.GroupIndex) {
                                                    case 0:
                                                        lineOptions.MainAxis = lineFormat.BuildLineOptions();
                                                        // Labels are marked not to be drawn without the axis
                                                        // when bit 4 of the line flags is clear.
                                                        lineOptions.DoNotDrawLabelsIfNotDrawingAxis = (lineFormat.LineFlags & 4) == 0;
                                                        break;
                                                    case 1:
                                                        lineOptions.MajorGridLines = lineFormat.BuildLineOptions();
                                                        break;
                                                    case 2:
                                                        lineOptions.MinorGridLines = lineFormat.BuildLineOptions();
                                                        break;
                                                    case 3:
                                                        lineOptions.WallLines = lineFormat.BuildLineOptions();
                                                        break;
                                                }
                                            }
                                        }
                                        break;
                                }
                            }
                            // A category-typed axis with a scale record becomes a TCategoryAxis.
                            // With only a value-range record, it becomes a TValueAxis held as the
                            // category axis. A value-typed axis needs the value-range record.
                            // Other types, or missing records, leave the axis null.
                            switch ((FlexCel.Core.TAxisType)axisRecord.Flags) {
                                case FlexCel.Core.TAxisType.Category:
                                    if (scale != null) {
                                        categoryAxis = new FlexCel.Core.TCategoryAxis(scale.Min, scale.Max, scale.MajorValue, scale.MajorTickType, scale.MinorValue, scale.MinorTickType, scale.CrossType, tickMarks, (FlexCel.Core.TCategoryAxisOptions)scale.AxisOptions, font, numberFormat, lineOptions, tickOptions, rangeOptions, null);
                                    } else if (values != null) {
                                        categoryAxis = new FlexCel.Core.TValueAxis(values.Min, values.Max, values.Major, values.Minor, values.CrossValue, (FlexCel.Core.TValueAxisOptions)values.AxisOptions, font, numberFormat, lineOptions, tickOptions, rangeOptions, null);
                                    }
                                    break;
                                case FlexCel.Core.TAxisType.Value:
                                    if (values != null) {
                                        valueAxis = new FlexCel.Core.TValueAxis(values.Min, values.Max, values.Major, values.Minor, values.CrossValue, (FlexCel.Core.TValueAxisOptions)values.AxisOptions, font, numberFormat, lineOptions, tickOptions, rangeOptions, null);
                                    }
                                    break;
                            }
                        }
                        // Captions gathered so far are copied onto whichever axes exist each time
                        // a non-text child is visited, so only captions read before that child are
                        // applied.
                        if (categoryAxis != null) {
                            categoryAxis.Caption = categoryCaption;
                        }
                        if (valueAxis != null) {
                            valueAxis.Caption = valueCaption;
                        }
                    }
                }
                // Uses the anchor's index and rectangle; an axis never built stays null in the
                // result.
                result[anchorIndex] = new FlexCel.Core.TChartAxis(anchor.Index, anchor.Rect, categoryAxis, valueAxis);
            }
            return result;
        }

        /// <summary>
        /// Returns the first legend found by scanning anchors in order, then the chart group
        /// records under each, and taking the first DataRangeRecord child. Its four coordinates and
        /// layout flags form the legend, and its text and frame children set the font and the
        /// frame. Returns null when nothing is found.
        /// </summary>
        internal FlexCel.Core.TChartLegend GetChartLegend(double fontScale) {
            if (chartObject == null) {
                return null;
            }
            List<ObjectAnchorRecord> anchors = chartObject.GetChildren<ObjectAnchorRecord>();
            if (anchors.Count <= 0) {
                return null;
            }
            for (int anchorIndex = 0; anchorIndex < anchors.Count; anchorIndex++) {
                ObjectAnchorRecord anchor = anchors[anchorIndex];
                List<ChartGroupRecord> groups = anchor.GetChildren<ChartGroupRecord>();
                for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++) {
                    ChartGroupRecord group = groups[groupIndex];
                    DataRangeRecord legendRecord = group.FindChild<DataRangeRecord>();
                    if (legendRecord != null) {
                        FlexCel.Core.TChartLegend legend = new FlexCel.Core.TChartLegend(legendRecord.Left, legendRecord.Top, legendRecord.Right, legendRecord.Bottom, (FlexCel.Core.TChartLegendPos)legendRecord.LayoutFlags, null, null);
                        for (int i = 0; i < legendRecord.ChildRecords.Count; i++) {
                            EncodedRecord child = legendRecord.ChildRecords[i] as EncodedRecord;
                            if (child != null) {
                                switch ((TokenKind)child.Id) {
                                    case TokenKind.Text:
                                        TextRecord text = (TextRecord)child;
                                        legend.TextOptions = text.GetLabelFont(Workbook, fontScale);
                                        break;
                                    case TokenKind.Frame:
                                        legend.Frame = ((FrameRecord)child).GetFrame();
                                        break;
                                }
                            }
                        }
                        return legend;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Passes the change notice to every child record so their name references follow it.
        /// </summary>
        internal void SetLayout(ChangeNotice notice) {
            Children.UpdateNameReferences(notice);
        }

        internal DrawingObject GetAttachment() {
            return attachment;
        }
    }

    /// <summary>
    /// A data range followed by range entries. FillMissingSeries tops the entries up so that each
    /// of the three alignment kinds is present.
    /// </summary>
    internal class SeriesGroup {
        internal FlexCel.Core.TXlsCellRange DataRange;
        List<RangeEntry> entries;

        internal SeriesGroup(FlexCel.Core.TXlsCellRange range) {
            entries = new List<RangeEntry>();
            DataRange = range;
        }

        internal void Add(RangeEntry entry) {
            entries.Add(entry);
        }

        /// <summary>
        /// A null DataRange becomes a new empty range in the copy instead of staying null.
        /// </summary>
        internal SeriesGroup Clone(ObjectLinkInfo linkInfo) {
            FlexCel.Core.TXlsCellRange range = DataRange == null ? new FlexCel.Core.TXlsCellRange() : (FlexCel.Core.TXlsCellRange)DataRange.Clone();
            SeriesGroup result = new SeriesGroup(range);
            foreach (RangeEntry entry in entries) {
                result.entries.Add((RangeEntry)BiffRecord.Clone(entry, linkInfo));
            }
            return result;
        }

        /// <summary>
        /// Writes the range reference, then each entry in list order. GetSeriesGroupSize adds
        /// CellStore's range size and each entry's size in the same way.
        /// </summary>
        internal void WriteSeriesGroup(IBinaryWriter writer, RecordWriteContext context) {
            CellStore.WriteRangeRef(writer, context, DataRange);
            for (int i = 0; i < entries.Count; i++) {
                entries[i].WriteTo(writer, context, 0);
            }
        }

        internal long GetSeriesGroupSize() {
            long size = CellStore.GetRangeSize();
            for (int i = 0; i < entries.Count; i++) {
                size += entries[i].GetRecordSize();
            }
            return size;
        }

        /// <summary>
        /// Ensures DataRange is non-null, then adds one entry for each alignment from 1 to 3 that
        /// no entry uses. For example, entries with alignments 1 and 3 gain an entry with alignment
        /// 2. A list of three or more entries returns early, even if some alignments fall outside 1
        /// to 3.
        /// </summary>
        internal void FillMissingSeries() {
            if (DataRange == null) {
                DataRange = new FlexCel.Core.TXlsCellRange();
            }
            if (entries.Count >= 3) {
                return;
            }
            bool[] found = new bool[3];
            for (int i = 0; i < entries.Count; i++) {
                int kind = (int)entries[i].Alignment - 1;
                if (kind >= 0 && kind < found.Length) {
                    found[kind] = true;
                }
            }
            for (int i = 0; i < found.Length; i++) {
                if (!found[i]) {
                    entries.Add(new RangeEntry((TextAlignment)(i + 1)));
                }
            }
        }

        /// <summary>
        /// Passes seriesIndex minus one to every entry, so an index of 1 reaches the entries as 0.
        /// </summary>
        internal void DeleteSeries(int seriesIndex) {
            for (int i = 0; i < entries.Count; i++) {
                entries[i].DeleteSeries(seriesIndex - 1);
            }
        }
    }

    /// <summary>
    /// Adapts the chart build context to IRowColSize. Row and column numbers arrive 1-based and are
    /// passed on 0-based.
    /// </summary>
    internal class RowColSizeAdapter : FlexCel.Core.IRowColSize {
        ChartBuildContext context;
        float heightCorrection;
        float widthCorrection;

        public RowColSizeAdapter(float heightCorrection, float widthCorrection, ChartBuildContext context) {
            this.heightCorrection = heightCorrection;
            this.widthCorrection = widthCorrection;
            this.context = context;
        }

        public int DefaultColWidth {
            get { return context.ColumnFormats.get_DefaultWidth(); }
            set { context.ColumnFormats.set_DefaultWidth(value); }
        }

        public int DefaultRowHeight {
            get { return context.GetDefaultRowHeight(); }
            set { context.SetDefaultRowHeight(value); }
        }

        /// <summary>
        /// Row 1 is checked as row 0 in the row store.
        /// </summary>
        public bool IsEmptyRow(int row) {
            return !context.Cells.Rows().HasRow(row - 1);
        }

        public int GetRowHeight(int row, bool hiddenIsZero) {
            return context.GetRowHeight(row - 1, hiddenIsZero);
        }

        public int GetColWidth(int col, bool hiddenIsZero) {
            return context.GetColWidth(col - 1, hiddenIsZero);
        }

        public bool ShowFormulaText {
            get { return context.Sheet.SheetOptions.get_ShowFormulaText(); }
            set { context.Sheet.SheetOptions.set_ShowFormulaText(value); }
        }

        /// <summary>
        /// The default font is the font used by the first cell format, at index 0.
        /// </summary>
        public TFlxFont GetDefaultFont {
            get {
                int fontIndex = context.Workbook.CellFormats()[0].GetFontIndex();
                return context.Workbook.Fonts().GetFont(fontIndex);
            }
        }

        /// <summary>
        /// The correction factors are only stored here: the constructor sets them, and these
        /// properties read and replace them.
        /// </summary>
        public float WidthCorrection {
            get { return widthCorrection; }
            set { widthCorrection = value; }
        }

        public float HeightCorrection {
            get { return heightCorrection; }
            set { heightCorrection = value; }
        }

        /// <summary>
        /// The cached font width is read from and stored on the workbook, so every user of the same
        /// workbook shares it.
        /// </summary>
        public TCachedFontWidth GetCachedFont0() {
            return context.Workbook.CachedFont0;
        }

        public void SetCachedFont0(TCachedFontWidth cachedFont) {
            context.Workbook.CachedFont0 = cachedFont;
        }
    }
}
