/*
 * Wraps an encoded record whose word at offset 8 holds a font index. When the record is cloned,
 * the referenced font is copied into the target workbook and the clone points at that copy.
 */
using System;
using XlsRecords;
using Support;
using FlexCel.Core;
using FlexCel.Render;

namespace XlsRecords;
internal partial class SheetViewInfo : EncodedRecord
{
  internal WorkbookModel Workbook;

  internal SheetViewInfo(int id, byte[] data) : base(id, data) { }

  #region Properties

  internal int GetFlagsField() => GetWord(8);
  internal void SetFlagsField(int value) => SetWord(8, value);

  #endregion

  internal override BiffRecord CopyTo(RecordContext context, ObjectLinkInfo cloneOptions)
  {
    SheetViewInfo res = (SheetViewInfo)base.CopyTo(context, cloneOptions);

    // Falls back to the source workbook when the clone options name no destination.
    WorkbookModel workbook = cloneOptions.DestinationWorkbook;
    if (workbook == null)
      workbook = Workbook;

    // Runs on the clone, which still carries the source's font index, using the original Workbook
    // as the source.
    res.CopyFont(Workbook, workbook, cloneOptions);

    res.Workbook = workbook;
    return res;
  }

  #region Private Methods

  private void CopyFont(WorkbookModel sourceWorkbook, WorkbookModel destWorkbook, ObjectLinkInfo destCopyOptions)
  {
    // A stored 6 becomes 5, while 4 and any value outside the source font list become 0.
    int idxToCopy = GetFlagsField();

    //Default font
    if (idxToCopy == 4)
      idxToCopy = 0;

    //If 4 was here, it was removed, too.
    if (idxToCopy > 4)
      idxToCopy--;

    if (idxToCopy < 0 || idxToCopy >= sourceWorkbook.GetFonts().Count)
      idxToCopy = 0;

    FontEntry newFont = (FontEntry)BiffRecord.Clone(sourceWorkbook.GetFonts()[idxToCopy], destCopyOptions);
    newFont.isIndexed = false;
    SetFlagsField(destWorkbook.GetFonts().AddAndGetIndex(newFont));
    // The source font's fontIndex records where its copy was placed in the destination.
    sourceWorkbook.GetFonts()[idxToCopy].fontIndex = GetFlagsField();
  }

  #endregion
}
