/*
 * Holds the workbook model's fields: record containers, font, format, fill and border tables,
 * sheets, names, windows, theme and the workbook-wide flags. Below them are accessors that return
 * those fields, and several of them return the same field under different names.
 */
using FlexCel.Core;

namespace XlsRecords;
internal partial class WorkbookModel
{
    internal ExcelFile Workbook;
    internal ObjectProtectionSet FileProtection;
    internal RecordContainerBase mcw, mcy, mdi, mdl, mdm, mdn, PivotRecords, DifferentialFormats, FeatureHeaders, TableStyles, OtherRecords;
    internal SheetStore Sheets;
    internal ChartSeriesGroup WorkbookProtection;
    internal FontList FontTable;
    internal FormatList FormatTable;
    /// <summary>
    /// Style formats and cell formats are kept as two separate lists of the same type.
    /// </summary>
    internal CellFormatList CellStyleXfs, CellXfs;
    internal NoteHolder NoteHolder;
    internal StyleNameList Styles;
    internal EntryHolder EntryHolder;
    internal Support.FormulaOptions FormulaOptions;
    internal PivotCacheStore PivotCaches;
    internal string Tag;
    internal ExternSheetTable References;
    internal NamedRangeList DefinedNames;
    internal DrawingRecordParts HeaderFooterPictures, DrawingGroup;
    internal SharedStringTable SharedStrings;
    internal BorderList Borders;
    internal FillPatternList Fills;
    internal ObjectList QueuedRecords;
    internal ajp meb;
    internal bool IsXltTemplate;
    /// <summary>
    /// These loose records are kept as fields on the model.
    /// </summary>
    internal BiffRecord med, mee, ObNoMacros, mek, met, mex, mey, mez, mfa, mfe;
    internal ObProjRecord ObProj;
    internal CodeNameRecord CodeName;
    /// <summary>
    /// WindowRecords returns this array itself, because arrays are reference types, so changing its
    /// elements through that property changes the model.
    /// </summary>
    internal WindowRecord[] Windows;
    /// <summary>
    /// UsesElfs is set by UsesElfsRecord.AddTo and is true when that record's 16-bit value is
    /// nonzero.
    /// </summary>
    internal bool Backup, Date1904, PrecisionAsDisplayed, RefreshAll, UsesElfs;
    internal int HideObj;
    internal BookBoolRecord BookBool;
    internal PaletteRecord Palette;
    internal MtrSettingsRecord MtrSettings;
    internal ForceFullCalculationRecord ForceFullCalculation;
    /// <summary>
    /// ThemeWriter reads the Theme.Elements, MajorFonts, MinorFonts and style lists of this record
    /// to write the theme package.
    /// </summary>
    internal ThemeRecord ThemeRecord;
    internal CompressPicturesRecord CompressPictures;
    internal Compat12Record Compat12;
    internal NamedGroupCollection NamedGroups;
    internal SharedStringTable2 XfTable;
    internal TCachedFontWidth CachedFont0;
    internal LinkedStorage LinkedStorage;

    internal ObjectProtectionSet GetFileProtection() { return FileProtection; }
    internal SheetStore GetSheets() { return Sheets; }
    internal ChartSeriesGroup GetWorkbookProtection() { return WorkbookProtection; }
    internal ExternSheetTable GetReferences() { return References; }
    internal NamedRangeList GetDefinedNames() { return DefinedNames; }
    internal DrawingRecordParts GetHeaderFooterPictures() { return HeaderFooterPictures; }
    internal RecordContainerBase GetFeatureHeaders() { return FeatureHeaders; }
    internal FontList Fonts() { return FontTable; }
    internal FormatList Formats() { return FormatTable; }
    /// <summary>
    /// Formats, GetFormats and NumberFormats all return FormatTable, so any of them can be used.
    /// </summary>
    internal FormatList GetFormats() { return FormatTable; }
    internal FormatList NumberFormats() { return FormatTable; }
    internal CellFormatList StyleXfs() { return CellStyleXfs; }
    internal CellFormatList CellFormats() { return CellXfs; }
    internal StyleNameList StyleNames() { return Styles; }
    /// <summary>
    /// GetNames returns the same list as GetDefinedNames.
    /// </summary>
    internal NamedRangeList GetNames() { return DefinedNames; }
    /// <summary>
    /// GetBoundSheetStore returns the same store as GetSheets.
    /// </summary>
    internal SheetStore GetBoundSheetStore() { return Sheets; }
    internal RecordContainerBase GetPivotRecords() { return PivotRecords; }
    internal RecordContainerBase GetDifferentialFormats() { return DifferentialFormats; }
    internal RecordContainerBase GetTableStyles() { return TableStyles; }
    internal WindowRecord[] WindowRecords { get { return Windows; } }
    /// <summary>
    /// This property only sets ThemeRecord. Reading is done through the field itself.
    /// </summary>
    internal ThemeRecord Theme { set { ThemeRecord = value; } }
}
