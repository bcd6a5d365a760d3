/*
 * Carries the state that record writers share while saving: palette, borders, workbook model, XF
 * index maps and chart context.
 */
using FlexCel.Core;

namespace XlsRecords;
internal partial struct RecordWriteContext
{
  internal IFlexCelPalette fPalette;
  internal BorderList fBorders;
  internal WorkbookModel fWorkbook;
  internal TExcludedRecords fExcludedRecords;
  internal bool CopyDataValidation;
  internal TXlsBiffVersion BiffVersion;
  internal TExcelFileErrorActions ErrorActions;
  internal int[] fCellXfMap;
  internal int[] fSkippedXfCount;
  internal double ScrollBarWidth;
  internal bool ApplyScrollBarWidth;
  internal ChartBuildContext fCurrentComponent;
  internal bool IsOriginalFile;

  /// <summary>
  /// Read-only wrappers over the fields; only CellXfMap and CurrentComponent can also be set
  /// through a property.
  /// </summary>
  internal IFlexCelPalette Palette { get { return fPalette; } }
  internal BorderList Borders { get { return fBorders; } }
  internal WorkbookModel Workbook { get { return fWorkbook; } }
  internal WorkbookModel Model { get { return fWorkbook; } }
  internal WorkbookModel Records { get { return fWorkbook; } }
  internal TExcludedRecords ExcludedRecords { get { return fExcludedRecords; } }
  /// <summary>
  /// Being a struct, setting CellXfMap on a copy leaves the caller's context unchanged, though the
  /// array itself is shared between copies.
  /// </summary>
  internal int[] CellXfMap { get { return fCellXfMap; } set { fCellXfMap = value; } }
  internal int[] SkippedXfCount { get { return fSkippedXfCount; } }
  internal ChartBuildContext CurrentComponent { get { return fCurrentComponent; } set { fCurrentComponent = value; } }

  internal bool ThrowOnErrors() { return ThrowOnTooManyPageBreaks(); }
  /// <summary>
  /// GetBiffXf and MapXf both return GetBiffXfIndex for the same index.
  /// </summary>
  internal ushort GetBiffXf(int xf) { return GetBiffXfIndex(xf); }
  internal ushort MapXf(int xf) { return GetBiffXfIndex(xf); }
}
