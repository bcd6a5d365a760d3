using FlexCel.Core;

namespace XlsRecords;
internal partial class WorkbookModel
{
    internal ExcelFile mcu;
    internal ObjectProtectionSet mcv;
    internal RecordContainerBase mcw, mcy, mdi, mdl, mdm, mdn, mdq, mdu, mdv, mdw, mdz;
    internal SheetStore mcx;
    internal ChartSeriesGroup mcz;
    internal FontList mda;
    internal FormatList mdb;
    internal CellFormatList mdc, mdd;
    internal NoteHolder mde;
    internal StyleNameList mdf;
    internal EntryHolder mdg;
    internal Support.FormulaOptions mdh;
    internal PivotCacheStore mdj;
    internal string mdk;
    internal ExternSheetTable mdo;
    internal NamedRangeList mdp;
    internal DrawingRecordParts mdr, mds;
    internal SharedStringTable mdt;
    internal BorderList mdx;
    internal FillPatternList mdy;
    internal ObjectList mea;
    internal ajp meb;
    internal bool mec;
    internal BiffRecord med, mee, meg, mek, met, mex, mey, mez, mfa, mfe;
    internal ObProjRecord mef;
    internal CodeNameRecord meh;
    internal WindowRecord[] mel;
    internal bool mem, meo, mep, meq, meu;
    internal int men;
    internal BookBoolRecord mer;
    internal PaletteRecord mes;
    internal MtrSettingsRecord mev;
    internal ForceFullCalculationRecord mew;
    internal ThemeRecord mfb;
    internal CompressPicturesRecord mfc;
    internal Compat12Record mfd;
    internal NamedGroupCollection mfg;
    internal SharedStringTable2 mfi;
    internal TCachedFontWidth CachedFont0;
    internal LinkedStorage mfj;

    internal ObjectProtectionSet mfk() { return mcv; }
    internal SheetStore mfm() { return mcx; }
    internal ChartSeriesGroup mfo() { return mcz; }
    internal ExternSheetTable mgd() { return mdo; }
    internal NamedRangeList mge() { return mdp; }
    internal DrawingRecordParts mgg() { return mdr; }
    internal RecordContainerBase mgk() { return mdv; }
    internal FontList Fonts() { return mda; }
    internal FormatList Formats() { return mdb; }
    internal FormatList GetFormats() { return mdb; }
    internal FormatList NumberFormats() { return mdb; }
    internal CellFormatList StyleXfs() { return mdc; }
    internal CellFormatList CellFormats() { return mdd; }
    internal StyleNameList StyleNames() { return mdf; }
    internal NamedRangeList GetNames() { return mdp; }
    internal SheetStore GetGlobals() { return mcx; }
    internal RecordContainerBase GetChartRecords() { return mdq; }
    internal RecordContainerBase GetFormulaRecords() { return mdu; }
    internal RecordContainerBase GetShapeRecords() { return mdw; }
    internal WindowRecord[] WindowRecords { get { return mel; } }
    internal ThemeRecord Theme { set { mfb = value; } }
}
