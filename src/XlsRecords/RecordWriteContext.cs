/*
 * Carries the palette, borders, workbook, format version and error options that record writers
 * consult. It also maps internal cell format indexes to the XF numbers written to the file.
 */
using XlsRecords;
using Support;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using FlexCel.Render;

namespace XlsRecords;
internal partial struct RecordWriteContext
{
  internal RecordWriteContext(IFlexCelPalette aPalette, BorderList aBorders, WorkbookModel aWorkbook, TXlsBiffVersion aVersion, TExcelFileErrorActions errorActions)
  {
    fPalette = aPalette;
    fBorders = aBorders;
    fWorkbook = aWorkbook;
    fExcludedRecords = TExcludedRecords.None;
    CopyDataValidation = false;
    BiffVersion = aVersion;
    ErrorActions = errorActions;
    fCellXfMap = null;
    // A one-element array, so copies of this struct still share one skipped-XF counter.
    fSkippedXfCount = new int[1];
    ScrollBarWidth = 0;
    ApplyScrollBarWidth = false;
    fCurrentComponent = null;
  }

  internal RecordWriteContext(IFlexCelPalette aPalette, BorderList aBorders, WorkbookModel aWorkbook, TXlsBiffVersion aVersion, 
    TExcelFileErrorActions errorActions, TExcludedRecords exRecords, bool copyDataValidation)
    : this(aPalette, aBorders, aWorkbook, aVersion, errorActions)
  {
    fExcludedRecords = exRecords;
    CopyDataValidation = copyDataValidation;
  }

  internal bool ThrowOnTooManyPageBreaks()
  {
    return (ErrorActions & TExcelFileErrorActions.ErrorOnTooManyPageBreaks) != 0;
  }

  /// <summary>
  /// A negative index maps to 0 and 0 maps to 0xF. Any other index is offset past the style XFs and
  /// skipped XFs, so item 2 with 3 style XFs and none skipped gives 5.
  /// </summary>
  internal ushort GetBiffXfIndex(int xFormatItem)
  {
    if (xFormatItem < 0) return 0;
    if (xFormatItem == 0) return 0xF;

    return (ushort)(xFormatItem + fWorkbook.GetStyleFormats().Count + fSkippedXfCount[0]);
  }
}
