using XlsRecords;
using Support;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using FlexCel.Render;

namespace XlsRecords;
internal partial struct RecordWriteContext
{
  internal RecordWriteContext(IFlexCelPalette aPalette, BorderList aBord, WorkbookModel abook, TXlsBiffVersion aVersion, TExcelFileErrorActions errorActions)
  {
    mli = aPalette;
    mlk = aBord;
    mll = abook;
    mln = TExcludedRecords.None;
    mlm = false;
    mlo = aVersion;
    mlp = errorActions;
    mls = null;
    mlt = new int[1];
    mlq = 0;
    mlr = false;
    mlj = null;
  }

  internal RecordWriteContext(IFlexCelPalette aPalette, BorderList aBord, WorkbookModel abook, TXlsBiffVersion aVersion, 
    TExcelFileErrorActions errorActions, TExcludedRecords exRecords, bool copyDataValidation)
    : this(aPalette, aBord, abook, aVersion, errorActions)
  {
    mln = exRecords;
    mlm = copyDataValidation;
  }

  internal bool ThrowOnTooManyPageBreaks()
  {
    return (mlp & TExcelFileErrorActions.ErrorOnTooManyPageBreaks) != 0;
  }

  internal ushort GetBiffXfIndex(int xFormatItem)
  {
    if (xFormatItem < 0) return 0;
    if (xFormatItem == 0) return 0xF;

    return (ushort)(xFormatItem + mll.GetStyleFormats().Count + mlt[0]);
  }
}
