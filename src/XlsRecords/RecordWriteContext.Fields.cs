using FlexCel.Core;

namespace XlsRecords;
internal partial struct RecordWriteContext
{
  internal IFlexCelPalette mli;
  internal BorderList mlk;
  internal WorkbookModel mll;
  internal TExcludedRecords mln;
  internal bool mlm;
  internal TXlsBiffVersion mlo;
  internal TExcelFileErrorActions mlp;
  internal int[] mls;
  internal int[] mlt;
  internal double mlq;
  internal bool mlr;
  internal ChartBuildContext mlj;
  internal bool IsOriginalFile;

  internal IFlexCelPalette Palette { get { return mli; } }
  internal BorderList Borders { get { return mlk; } }
  internal WorkbookModel Workbook { get { return mll; } }
  internal WorkbookModel Model { get { return mll; } }
  internal WorkbookModel Records { get { return mll; } }
  internal TExcludedRecords ExcludedRecords { get { return mln; } }
  internal int[] CellXfMap { get { return mls; } set { mls = value; } }
  internal int[] SkippedXfCount { get { return mlt; } }
  internal ChartBuildContext CurrentComponent { get { return mlj; } set { mlj = value; } }

  internal bool ThrowOnErrors() { return ThrowOnTooManyPageBreaks(); }
  internal ushort mlv(int xf) { return GetBiffXfIndex(xf); }
  internal ushort MapXf(int xf) { return GetBiffXfIndex(xf); }
}
