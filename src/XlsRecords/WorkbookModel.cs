/*
 * Holds the workbook-level records of a spreadsheet file: sheet list, fonts, number formats, style
 * and cell XFs, style names, defined names, shared strings, palette, windows and option records.
 * ReadRecords fills these containers from a reader up to the record with id 10, then loads the
 * theme and adds a default BOF, EOF, window, XF and Normal style. Write emits everything in one
 * fixed order, and CalculateRecordSize sums the same pieces in that order, so the two must change
 * together. A sheet argument below zero means the whole workbook; otherwise only that sheet's
 * entry is included, without the workbook-wide drawing data.
 */
using System;
using System.Drawing;
using XlsRecords;
using Support;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using FlexCel.Render;

namespace XlsRecords;
internal partial class WorkbookModel : BiffSection
{
    /// <summary>
    /// Creates every record container empty, with Tag and QueuedRecords null. Windows, BookBool,
    /// Palette and the other optional records are not assigned here, so they stay absent until
    /// read, set or filled in by EnsureDefaultSections.
    /// </summary>
    internal WorkbookModel(ExcelFile xls)
    {
        #region Inizialize variables

        Workbook = xls;
        FileProtection = new ObjectProtectionSet();
        mcw = new RecordContainerBase();
        Sheets = new SheetStore();
        mcy = new RecordContainerBase();
        WorkbookProtection = new ChartSeriesGroup();
        FontTable = new FontList();
        FormatTable = FormatList.Create();
        CellStyleXfs = new CellFormatList();
        CellXfs = new CellFormatList();
        NoteHolder = new NoteHolder();
        Styles = new StyleNameList();
        EntryHolder = new EntryHolder();
        mdi = new RecordContainerBase();
        PivotCaches = new PivotCacheStore();
        Tag = null;
        mdl = new RecordContainerBase();
        mdm = new RecordContainerBase();
        mdn = new RecordContainerBase();
        DefinedNames = new NamedRangeList(this);
        PivotRecords = new RecordContainerBase();
        References = new ExternSheetTable();
        HeaderFooterPictures = new DrawingRecordParts(TokenKind.HFPicture, 14);
        DrawingGroup = new DrawingRecordParts(TokenKind.MsoDrawingGroup, 0);
        SharedStrings = new SharedStringTable();
        DifferentialFormats = new RecordContainerBase();
        FeatureHeaders = new RecordContainerBase();
        TableStyles = new RecordContainerBase();
        Borders = new BorderList();
        Fills = new FillPatternList();
        OtherRecords = new RecordContainerBase();
        QueuedRecords = null;

        meb = new ajp();
        ThemeRecord = new ThemeRecord();
        
        NamedGroups = new NamedGroupCollection();
        FormulaOptions = new Support.FormulaOptions();
        LinkedStorage = new LinkedStorage();

        #endregion 
    }

    #region Properties

    internal ExcelFile get_Workbook() 
    {
      return Workbook;
    }
   
    internal ObjectProtectionSet GetProtectionSet()
    {
      return FileProtection;
    }

    /// <summary>
    /// These getters hand out the live containers, so callers that change them change this
    /// workbook's records directly.
    /// </summary>
    internal RecordContainerBase GetRecordBlock1()
    {
      return mcw;
    }

    internal SheetStore GetSheetStore()
    { 
      return Sheets;
    }

    internal RecordContainerBase GetRecordBlock2()
    {
      return mcy;
    }

    internal ChartSeriesGroup GetWorkbookProtectionRecords()
    {
      return WorkbookProtection;
    }

    internal FontList GetFonts()
    {
      return FontTable;            
    }

    internal FormatList GetFormatTable()
    {
      return FormatTable;
    }

    internal CellFormatList GetStyleFormats()
    {  
      return CellStyleXfs;
    }

    internal CellFormatList GetCellFormats()
    {
      return CellXfs;
    }

    internal NoteHolder GetNoteHolder()
    {
      return NoteHolder;
    }

    internal StyleNameList GetStyles()
    {
      return Styles;
    }

    internal EntryHolder GetEntryHolder()
    {
      return EntryHolder;
    }

    internal RecordContainerBase GetRecordBlock3()
    {
      return mdi;
    }

    internal PivotCacheStore GetPivotCacheStore()
    {
      return PivotCaches;
    }

    internal string GetTag()
    {
        return Tag;
    }

    internal void SetTag(string value)
    {
        Tag = value;
    }

    internal RecordContainerBase GetRecordBlock4()
    {
      return mdl;
    }

    internal RecordContainerBase GetRecordBlock5()
    {
      return mdm;
    }

    internal RecordContainerBase GetRecordBlock6()
    {
      return mdn;
    }

    internal ExternSheetTable GetExternSheets()
    {
      return References;
    }

    internal NamedRangeList GetNamedRanges()
    {
      return DefinedNames;
    }
    internal RecordContainerBase GetPivotRecordBlock()
    {
      return PivotRecords;
    }

    internal DrawingRecordParts GetPictureRecord()
    {
      return HeaderFooterPictures;
    }

    internal DrawingRecordParts GetDrawingGroupRecord()
    {
      return DrawingGroup;
    }

    internal SharedStringTable GetSharedStrings()
    {
      return SharedStrings;
    }

    internal RecordContainerBase GetDifferentialFormatBlock()
    {
      return DifferentialFormats;
    }

    internal RecordContainerBase GetFeatureHeaderBlock()
    {
      return FeatureHeaders;
    }

    internal RecordContainerBase GetTableStyleBlock()
    {
      return TableStyles;
    }

    internal BorderList get_Borders()
    {
      return Borders;
    }

    internal FillPatternList FillPatterns()
    {
      return Fills;
    }

    internal RecordContainerBase GetOtherRecords()
    {
      return OtherRecords;
    }

    internal TTheme GetTheme()
    {
      return ThemeRecord.Theme;
    }

    /// <summary>
    /// Null after ClearXfTable until CreateXfTable builds it again.
    /// </summary>
    public SharedStringTable2 GetXfTable()
    {
        return XfTable;
    }
    internal bool get_IsXltTemplate()
    {
      return IsXltTemplate;
    }

    internal void set_IsXltTemplate(bool value)
    {
      IsXltTemplate = value;
    }

    #endregion
    #region Worksheet Properties

    /// <summary>
    /// The active sheet and first visible tab live in the first window record. These methods
    /// therefore need Windows to hold at least one entry, which EnsureDefaultSections provides.
    /// </summary>
    internal int get_ActiveSheet() 
    { 
        return Windows[0].get_ActiveSheet();
    }

    internal void set_ActiveSheet(int value)
    {
        Windows[0].set_ActiveSheet(value);
    }

    internal string GetSheetName(int sheet)
    {
        return Sheets.GetSheets().GetSheetName(sheet);
    }

    internal void RenameSheet(int sheet, string name)
    {
        // The name table is renamed first because it is keyed by the old name, which SetSheetName
        // then overwrites.
        string sanitizedNewSheetName = SheetNameTable.SanitizeSheetName(name);

        Sheets.get_SheetNames().RenameSheet(Sheets.GetSheets().GetSheetName(sheet), sanitizedNewSheetName);
        Sheets.GetSheets().SetSheetName(sheet, sanitizedNewSheetName);
    }

    internal void SetFirstSheetVisible(int sheet)
    {
        Windows[0].set_FirstSheetVisible(sheet);
    }

    internal int GetFirstSheetVisible()
    {
        return Windows[0].get_FirstSheetVisible();
    }

    internal TXlsSheetVisible GetSheetVisibility(int sheet)
    {
        return Sheets.GetSheets().GetSheetVisibility(sheet);
    }

    internal void SetSheetVisibility(int sheet, TXlsSheetVisible value)
    {
        Sheets.GetSheets().SetSheetVisibility(sheet, value);
    }

    internal int get_SheetCount()
    {
        return Sheets.GetSheets().Count;
    }

    internal int GetSheetOptionFlags(int sheet)
    {
        return Sheets.GetSheets()[sheet].OptionFlags;
    }

    internal void SetSheetOptionFlags(int sheet, long value)
    {
        Sheets.GetSheets()[sheet].SetOptionFlags(value);
    }

    internal string GetSheetCodeName(int sheet)
    {
        return Sheets.GetSheets()[sheet].CodeName;
    }

    internal TSheetWindowOptions GetWindowOptions()
    {
        // Mask 0x3B keeps bits 0, 1, 3, 4 and 5 of the window option word and drops the rest.
        return (TSheetWindowOptions)(Windows[0].get_Options() & 0x3B);
    }

    internal void SetWindowOptions(TSheetWindowOptions value)
    {
        // Only the five listed flags are taken from value. Every bit outside 0x3B is read back
        // from the window and kept, so other options survive the update.
        TSheetWindowOptions val = value & (TSheetWindowOptions.HideWindow | TSheetWindowOptions.MinimizeWindow
            | TSheetWindowOptions.ShowHorizontalScrollBar | TSheetWindowOptions.ShowVerticalScrollBar
            | TSheetWindowOptions.ShowSheetTabBar);

        TSheetWindowOptions others = (TSheetWindowOptions)(Windows[0].get_Options() & ~0x3B);
        Windows[0].set_Options((int)others | (int)val);
    }

    /// <summary>
    /// True if the workbook has VBA Macros.
    /// </summary>
    internal bool HasMacros()
    {
      return ObProj != null;
    }

    internal void SetHasMacros(bool value)
    {
      // Clearing drops both the project and ObNoMacros records, and enabling adds an empty project
      // record. Asking for the state already in place does nothing.
      if (!value && HasMacros())
      {
        ObProj = null;
        ObNoMacros = null;
      }
      else if (value && !HasMacros())
      {
        ObProj = new ObProjRecord(211, new byte[0]);
      }
    }

    internal string GetWorkbookCodeName()
    {
      if (CodeName == null) return string.Empty;
      return CodeName.get_SheetName();
    }

    internal void SetWorkbookCodeName(string value)
    {
      // A null or empty name removes the code name record, after which GetWorkbookCodeName returns
      // an empty string.
      if (value == null || value.Length == 0)
      {
        CodeName = null;
        return;
      }
      CodeName = new CodeNameRecord(value);
    }

    /// <summary>
    /// BookBool is created lazily by the setters below. While it is missing, the getters report
    /// false and StandardFormulas.
    /// </summary>
    internal bool IsBookBoolEmpty()
    {
      return BookBool == null || BookBool.IsEmpty();
    }

    internal void SetNoSaveSupportingData(bool value)
    {
      EnsureBookBool();
      BookBool.SetNoSaveSupportingData(value);
    }

    internal bool GetHideBorderUnselLists()
    {
      return BookBool != null && BookBool.GetOption(OptionFlags.RefMode3D);
    }

    internal void SetHideBorderUnselLists(bool value)
    {
      EnsureBookBool();
      BookBool.SetOption(OptionFlags.RefMode3D, value);
    }

    internal ValidationKind GetUpdateLinks()
    {
      if (BookBool != null) return BookBool.GetUpdateLinks();
      return ValidationKind.StandardFormulas;
    }

    internal void SetUpdateLinks(ValidationKind value)
    {
      EnsureBookBool();
      BookBool.SetUpdateLinks(value);
    }

    private void EnsureBookBool()
    {
      if (BookBool == null) BookBool = new BookBoolRecord();
    }

    #endregion

    internal void AddSheetRecord(int xf, SheetInfo value)
    {
      Sheets.AddSheet(value);

      Sheets.AddTabId((uint)xf);
    }

    internal void ClearHeaderFooter()
    {
        mex = null;
    }

    internal int GetMtrSettings()
    {
      // A return of -1 stands for no MtrSettings record, and setting any negative value removes
      // the record.
      if (MtrSettings == null) return -1;
      return MtrSettings.GetSettings();
    }

    internal void SetMtrSettings(int value)
    {
      if (value < 0)
      {
        MtrSettings = null;
      }
      else
      {
        if (MtrSettings == null) MtrSettings = new MtrSettingsRecord();
        MtrSettings.SetSettings(value);
      }
    }

    internal bool GetForceFullCalculation()
    {
      if (ForceFullCalculation == null) return false;
      return ForceFullCalculation.GetForceFullCalculation();
    }

    internal void SetForceFullCalculation(bool value)
    {
      // False removes the record instead of storing false, so absence and false read the same.
      // CompressPictures follows the same pattern.
      if (!value)
      {
        ForceFullCalculation = null;
      }
      else
      {
        if (ForceFullCalculation == null) ForceFullCalculation = new ForceFullCalculationRecord();
        ForceFullCalculation.SetForceFullCalculation(value);
      }
    }

    internal bool GetCompressPictures()
    {
      if (CompressPictures == null) return false;
      return CompressPictures.GetCompressPictures();
    }

    internal void SetCompressPictures(bool value)
    {
      if (!value)
      {
        CompressPictures = null;
      }
      else
      {
        if (CompressPictures == null) CompressPictures = new CompressPicturesRecord();
        CompressPictures.SetCompressPictures(value);
      }
    }

    internal bool GetCheckCompatibility()
    {
      // This works the other way round from the records above: no Compat12 record means checking
      // is on. Setting true removes the record, and only false creates it.
      if (Compat12 == null) return true;
      return Compat12.GetCheckCompatibility();
    }

    internal void SetCheckCompatibility(bool value)
    {
      if (value)
      {
        Compat12 = null;
      }
      else
      {
        if (Compat12 == null) Compat12 = new Compat12Record();
        Compat12.SetCheckCompatibility(value);
      }
    }

    #region Palette

    internal Color GetPaletteColor(int colorIndex)
    {
      // Without a custom palette, the standard one is read. Only SetColorPalette creates a custom
      // palette, starting from the standard colors before the first change.
      PaletteRecord palette = Palette == null? PaletteRecord.Standard: Palette;
      return palette.GetSystemColor(colorIndex);
    }

    internal long GetPaletteColorValue(int colorIndex, long defaultcolor)
    {
      PaletteRecord palette = Palette == null? PaletteRecord.Standard: Palette;
      // Indexes outside 0 to 55, such as 56 or -1, return defaultcolor.
      if (colorIndex < 0 || colorIndex >= 56) return defaultcolor;
      return palette.GetColor(colorIndex);
    }

    internal TLabColor GetPaletteLabColor(int colorIndex)
    {
      PaletteRecord xlsPalette = Palette == null? PaletteRecord.Standard: Palette;
      return xlsPalette.GetLabColor(colorIndex);
    }

    internal void SetColorPalette(int index, Color value)
    {
      if (Palette == null) Palette = PaletteRecord.CreateStandard();
      Palette.SetColor(index, value);
    }

	  internal bool PaletteContainsColor(Color value)
	  {
		  PaletteRecord palette = Palette == null? PaletteRecord.Standard: Palette;
		  return palette.ContainsColor(value);
	  }

    #endregion

    internal ajs CreateRecordReader()
    {
        return new ajs(this);
    }

    internal void CreateXfTable()
    {
        XfTable = new SharedStringTable2(GetStyleFormats(), GetCellFormats());
    }

    internal void ClearXfTable()
    {
        XfTable = null;
    }

    internal override void ReadRecords(XlsWriterBase biffReader, BofRecord defaultRecords)
    {
      ApplyContext idx = new ApplyContext(biffReader);
      BiffRecord defRec;

      int recId;
      do
      {
        // The id is read before AddFormat consumes the record, so the record with id 10 is still
        // added before the loop ends.
        recId = biffReader.writeState.Id;
        defRec = biffReader.AddFormat(true);
        if (defRec != null) defRec.AddTo(this, idx);

      }
      while (recId != 10);

      
      ThemeRecord.LoadTheme();

      // Stored extended formats are applied through XfTable only when both checksum values match
      // the reader, at least one format exists and the version is not Excel2003.
      if (idx.XfChecksumCount == biffReader.RecordSize && idx.XfChecksum == biffReader.Position && idx.ExtendedFormats.Count > 0 && biffReader.BiffVersion != TXlsBiffVersion.Excel2003)
      {
        GetXfTable().ApplyRecords(idx.ExtendedFormats, this);
      }

      EnsureDefaultSections();
      Styles.RemoveDuplicates();
      // A non-null defaultRecords replaces the BOF only after defaults and duplicate styles have
      // been handled.
      if (defaultRecords != null)
      {
          SetBof(defaultRecords);
      }
    }

    public void AddWindow()
    {
      // Grows Windows by one slot and leaves the new slot null. The first call creates a
      // one-element array whose only entry is null.
      if (Windows == null)
      {
        Windows = new WindowRecord[1];
      }
      else
      {
        WindowRecord[] itemsN = Windows;
        Windows = new WindowRecord[itemsN.Length + 1];
        Array.Copy(itemsN, 0, Windows, 0, itemsN.Length);
      }
    }

    public void EnsureDefaultSections()
    {
      // BOF, EOF and Windows are each created only when missing, while the default cell XF and
      // Normal style checks run on every call.
      if (GetBof() == null)
      {
        SetBof(BofRecord.CreateBiff8(4));
      }
      if (GetEof() == null)
      {
        SetEof(new EofRecord());
      }

      if (Windows == null)
      {
          Windows = new WindowRecord[1];
          Windows[0] = new WindowRecord();
      }
      GetCellFormats().EnsureDefault(this);
      GetStyleFormats().EnsureNormalStyle(GetStyles(), this);
    }

    private int SizeOf(BiffRecord[] anArray)
    {
      // Null arrays and null entries count as zero bytes, which is how absent optional records
      // drop out of the total.
      if (anArray == null) return 0;
      int res = 0;
      foreach (BiffRecord r in anArray) res += SizeOf(r);
      return res;
    }

    private int SizeOf(BiffRecord r)
    {
      if (r == null)
        return 0;

      return r.GetRecordSize();
    }

    /// <summary>
    /// The terms follow the record order of Write. The four WordValueRecord sizes plus the
    /// ValueRecord size match the five option records written after the windows, and the one after
    /// block 5 matches UsesElfs. With sheet below zero, the tab ids, every sheet, block 6 and both
    /// drawing parts are added; otherwise only that sheet's size is. Any record added to Write
    /// needs a matching term here.
    /// </summary>
    internal long CalculateRecordSize(PasswordHolder passwords, bool repeatable, int sheet)
    {
      long res = GetProtectionSet().GetTotalSize() + passwords.GetPasswordLength() + TemplateRecord.GetSize(IsXltTemplate);
      res += SizeOf(med) + mcw.TotalRecordSize() + DsfRecord.GetSize() + SizeOf(mee);
      if (sheet < 0) res += Sheets.GetTabIdSize();
      res += SizeOf(FilterMacroRecord(ObProj)) + SizeOf(FilterMacroRecord(ObNoMacros)) + SizeOf(CodeName);
      res += mcy.TotalRecordSize() + SizeOf(mek) + WorkbookProtection.GetSize() + SizeOf(Windows);
      res += WordValueRecord.GetFixedSize() + ValueRecord.GetDataLength() + WordValueRecord.GetFixedSize() + WordValueRecord.GetFixedSize() + WordValueRecord.GetFixedSize();
      res += SizeOf(BookBool) + GetFonts().TotalRecordSize() + GetFormatTable().GetTotalSize() + GetStyleFormats().CalculateSize(this, GetCellFormats());
      res += GetNoteHolder().TotalRecordSize() + GetStyles().TotalRecordSize() + GetEntryHolder().TotalRecordSize();
      res += SizeOf(Palette) + SizeOf(met);
      res += GetRecordBlock3().TotalRecordSize() + GetRecordBlock4().TotalRecordSize() + GetRecordBlock5().TotalRecordSize() + WordValueRecord.GetFixedSize();
      if (sheet < 0) res += Sheets.GetSheetsSize() + GetRecordBlock6().TotalRecordSize();
      else res += Sheets.GetSheetSize(sheet);
      res += SizeOf(MtrSettings) + SizeOf(ForceFullCalculation) + SizeOf(mex);
      res += References.GetSize() + DefinedNames.TotalRecordSize() + GetPivotRecordBlock().TotalRecordSize() + SizeOf(mey);
      if (sheet < 0) res += HeaderFooterPictures.GetTotalSize() + DrawingGroup.GetTotalSize();
      res += SharedStrings.GetTotalSize(repeatable) + GetDifferentialFormatBlock().TotalRecordSize() + SizeOf(mez) + SizeOf(mfa);
      res += GetFeatureHeaderBlock().TotalRecordSize() + GetTableStyleBlock().TotalRecordSize();
      res += SizeOf(ThemeRecord) + SizeOf(CompressPictures) + SizeOf(Compat12) + SizeOf(mfe) + OtherRecords.TotalRecordSize();
      return res;
    }

    internal override long GetTotalSize(PasswordHolder passwords, bool repeatable)
    {
      // Adds the base section size to the globals sized for the whole workbook.
      return base.GetTotalSize(passwords, repeatable) + CalculateRecordSize(passwords, repeatable, -1);
    }

    internal override long GetRangeSize(int sheet, TXlsCellRange range, PasswordHolder passwords, bool repeatable)
    {
      return base.GetRangeSize(sheet, range, passwords, repeatable) + CalculateRecordSize(passwords, repeatable, sheet);
    }

    private void Write(IBinaryWriter writer, RecordWriteContext context, int sheet)
    {
      // Throws ErrSectionNotLoaded before writing anything if BOF or EOF is missing.
      if (GetBof() == null || GetEof() == null)
      {
        ErrorHandler.ThrowException(XlsErr.ErrSectionNotLoaded);
      }
      GetBof().WriteTo(writer, context, 0);
      GetProtectionSet().WriteFirstBlock(writer, context);

      // When a password store is present, its header is written raw straight after the first
      // protection block.
      if (writer.GetEncryption().passwordStore != null)
      {
        byte[] password = writer.GetEncryption().passwordStore.BuildHeader();
        writer.WriteRaw(password, password.Length);
      }

      if (get_IsXltTemplate())
      {
        TemplateRecord.Write(writer);
      }

      GetProtectionSet().WriteAllBlocks(writer, context);
      GlobalsRecordWriter recordWriter = new GlobalsRecordWriter(writer, context);
      recordWriter.WriteRecord(med);
      mcw.WriteRecords(writer, context, 0);
      DsfRecord.Write(writer);
      recordWriter.WriteRecord(mee);
      // Tab ids are written only for a whole-workbook write, matching CalculateRecordSize.
      if (sheet < 0)
      {
        Sheets.WriteTabId(writer);
      }
      recordWriter.WriteRecord(FilterMacroRecord(ObProj));
      recordWriter.WriteRecord(FilterMacroRecord(ObNoMacros));
      recordWriter.WriteRecord(CodeName);
      mcy.WriteRecords(writer, context, 0);
      recordWriter.WriteRecord(mek);
      WorkbookProtection.WriteAll(writer, context);
      foreach (WindowRecord window in Windows)
      {
        recordWriter.WriteRecord(window);
      }
      // These five option records are written from plain fields rather than record objects.
      BackupRecord.Write(writer, Backup);
      HideObjRecord.Write(writer, HideObj);
      Date1904Record.Write(writer, Date1904);
      PrecisionRecord.Write(writer, PrecisionAsDisplayed);
      RefreshAllRecord.Write(writer, RefreshAll);
      recordWriter.WriteRecord(BookBool);
      GetFonts().WriteRecords(writer, context, 0);
      GetFormatTable().WriteRecords(writer, context, 0);
      GetStyleFormats().WriteStyles(writer, ref context, GetCellFormats());
      GetNoteHolder().WriteRecords(writer, context, 0);
      GetStyles().WriteRecords(writer, context, 0);
      GetEntryHolder().WriteRecords(writer, context, 0);
      recordWriter.WriteRecord(Palette);
      recordWriter.WriteRecord(met);
      GetRecordBlock3().WriteRecords(writer, context, 0);
      GetRecordBlock4().WriteRecords(writer, context, 0);
      GetRecordBlock5().WriteRecords(writer, context, 0);
      UsesElfsRecord.Write(writer, UsesElfs);
      // A single-sheet write emits only that sheet's entry and skips block 6 here and the
      // header/footer pictures and drawing group below.
      if (sheet < 0)
      {
        Sheets.WriteSheets(writer, context);
        GetRecordBlock6().WriteRecords(writer, context, 0);
      }
      else
      {
        Sheets.WriteSheet(writer, context, sheet);
      }
      recordWriter.WriteRecord(MtrSettings);
      recordWriter.WriteRecord(ForceFullCalculation);
      recordWriter.WriteRecord(mex);
      References.Write(writer, context);
      DefinedNames.WriteRecords(writer, context, 0);
      GetPivotRecordBlock().WriteRecords(writer, context, 0);
      recordWriter.WriteRecord(mey);
      if (sheet < 0)
      {
        HeaderFooterPictures.WriteRecords(writer, context);
        DrawingGroup.WriteRecords(writer, context);
      }
      SharedStrings.Save(writer, context);
      GetDifferentialFormatBlock().WriteRecords(writer, context, 0);
      recordWriter.WriteRecord(mez);
      recordWriter.WriteRecord(mfa);
      GetFeatureHeaderBlock().WriteRecords(writer, context, 0);
      GetTableStyleBlock().WriteRecords(writer, context, 0);
      ThemeRecord.WriteTo(writer, context, 0);
      recordWriter.WriteRecord(CompressPictures);
      recordWriter.WriteRecord(Compat12);
      recordWriter.WriteRecord(mfe);
      OtherRecords.WriteRecords(writer, context, 0);
      GetEof().WriteTo(writer, context, 0);
    }

    private BiffRecord FilterMacroRecord(BiffRecord rec)
    {
        // Returns null for macro-free formats, so the project records count as zero in
        // CalculateRecordSize and reach the writer as null.
        if (Workbook.IsMacroFreeFormat())
        {
            return null;
        }
        return rec;
    }

    internal override void Write(IBinaryWriter writer, RecordWriteContext context)
    {
      Write(writer, context, -1);
    }

    internal override void WriteRange(IBinaryWriter writer, RecordWriteContext context, int sheet, TXlsCellRange range)
    {
      // The range is not used; the globals are written with only the given sheet's entry.
      Write(writer, context, sheet);
    }

    internal override void WriteFormats(BiffWriter writer, WorkbookHelper helper)
    {
      // Writes a reduced set of BOF, windows, fonts, number formats, cell XFs, sheets, names and
      // EOF, skipping null window slots such as those left by AddWindow.
      if (GetBof() == null || GetEof() == null)
      {
        ErrorHandler.ThrowException(XlsErr.ErrSectionNotLoaded);
      }
      GetBof().WriteBiff(writer, 0, helper);
      foreach (WindowRecord window in Windows)
      {
        if (window != null) window.WriteBiff(writer, 0, helper);
      }
      GetFonts().SaveTo(writer, 0, helper);
      GetFormatTable().SaveTo(writer, 0, helper);
      GetCellFormats().SaveTo(writer, 0, helper);
      Sheets.SaveSheets(writer, helper);
      DefinedNames.SaveTo(writer, 0, helper);
      GetEof().WriteBiff(writer, 0, helper);
    }

    internal void InsertAndCopyRange(TXlsCellRange sourceRange, TFlxInsertMode insertMode, int rowCount, int colCount, int rowOffset, int colOffset, ObjectLinkInfo copyOptions)
    {
      // Names and pivot caches both receive the inserted range with the row and column offsets.
      DefinedNames.NotifyRangeMoved(sourceRange.GetInsertedRange(rowCount, colCount, insertMode), rowOffset, colOffset, copyOptions);
      PivotCaches.ForwardCellInserted(sourceRange.GetInsertedRange(rowCount, colCount, insertMode), rowOffset, colOffset, copyOptions);
    }

    internal void DeleteRange(TXlsCellRange cellRange, int rowCount, int colCount, ObjectLinkInfo copyOptions)
    {
      // Counts are negated into offsets, so deleting 3 rows and 0 columns passes -3 and 0.
      DefinedNames.NotifyRangeMoved(cellRange, -rowCount, -colCount, copyOptions);
      PivotCaches.ForwardCellInserted(cellRange, -rowCount, -colCount, copyOptions);
    }

    internal void MoveRange(TXlsCellRange cellRange, int rowOffset, int colOffset, ObjectLinkInfo copyOptions)
    {
      DefinedNames.NotifyRangeCopied(cellRange, rowOffset, colOffset, copyOptions);
      PivotCaches.ForwardCellDeleted(cellRange, rowOffset, colOffset, copyOptions);
    }

    internal void DeleteSheets(int sheet, int sheetCount, SheetHost host)
    {
      // Throws ErrCantDeleteSheetWithMacros before any change when the workbook has a project
      // record.
      if (HasMacros())
      {
        ErrorHandler.ThrowException(XlsErr.ErrCantDeleteSheetWithMacros);
      }
      for (int i = 0; i < sheetCount; i++)
      {
        // Deletes at the same index each time because later sheets move down. Sheet 2 with count 3
        // removes the original sheets 2, 3 and 4.
        Sheets.DeleteSheet(sheet);
      }
      // The external sheet range and names are adjusted once, after all deletions, using the full
      // count.
      References.UpdateLastBookRange(sheet, -sheetCount);
      DefinedNames.RemoveRangeAndShift(sheet, sheetCount, host);
    }

    internal void UpdateForDeletedNames(int sheet, int count, ChangeNotice notice)
    {
      DefinedNames.ApplyShiftOutside(sheet, count, notice);
      GetPivotCacheStore().lhs(sheet, count, notice);
    }

    internal void InsertSheets(int copyFrom, int beforeSheet, int optionFlags, string name, int sheetCount, ComponentList components)
    {
      for (int i = 0; i < sheetCount; i++)
      {
        // Inserting at beforeSheet + i places the new sheets one after another in order.
        Sheets.InsertSheet(beforeSheet + i, optionFlags, name);
      }
      References.UpdateLastBookRange(beforeSheet, sheetCount);
    }

    internal void CopyFrom(WorkbookModel source)
    {
      SetBof(source.GetBof());
      SharedStrings = source.SharedStrings;
      References = source.References;
      Sheets = source.Sheets;
      // The font offset is the font count minus one, read before ReplaceWith changes the font
      // table, so this call must stay ahead of it.
      GetCellFormats().AppendFrom(source.GetCellFormats(), GetFonts().Count - 1, this, source);
      FontTable.ReplaceWith(source.GetFonts());
      DefinedNames = source.DefinedNames;
      // Windows is an array, so after this both models share the same window records. The other
      // assignments likewise take the source's objects directly.
      Windows = source.Windows;
      med = source.med;
      mex = source.mex;
    }

    internal int AddStyle(TFlxFormat format, string name)
    {
      if (!format.IsStyle)
      {
        // A non-style format is cloned before IsStyle is set, so the caller's object is not
        // changed.
        format = (TFlxFormat)format.Clone();
        format.IsStyle = true;
      }

      int styleIndex = GetStyles().GetStyle(name);
      // An existing style name has its XF replaced in place, with the flag set only for index 0,
      // and cell XFs that use it are updated. Otherwise a new XF is appended and its index
      // returned: 5 when 5 already exist.
      if (styleIndex >= 0 && styleIndex < GetStyleFormats().Count)
      {
        XfRecord styleXf = new XfRecord(format, styleIndex == 0, this, false);
        GetStyleFormats()[styleIndex] = styleXf;
        GetCellFormats().ReplaceUsages(styleIndex, styleXf, false);
        return styleIndex;
      }

      XfRecord newXf = new XfRecord(format, false, this, false);
      GetStyleFormats().Add(newXf);
      return GetStyleFormats().Count - 1;
    }

    internal TFlxFormat GetStyleFormat(int xf)
    {
      // Out-of-range indexes fall back to XF 0 instead of throwing.
      if (xf < 0 || xf >= GetStyleFormats().Count) xf = 0;
      return GetStyleFormats()[xf].ToFormat(GetStyles(), GetFonts(), GetFormatTable(), get_Borders(), FillPatterns());
    }

    internal TFlxFormat GetCellFormat(int xf)
    {
      if (xf < 0 || xf >= GetCellFormats().Count) xf = 0;
      return GetCellFormats()[xf].ToFormat(GetStyles(), GetFonts(), GetFormatTable(), get_Borders(), FillPatterns());
    }

    internal void QueueRecord(FormatItem record)
    {
      // The field is passed by ref so the helper can replace the list.
      ObjectList.Add(ref QueuedRecords, record);
    }

    internal void ResetCaches()
    {
      DrawingGroup.ResetCache();
      HeaderFooterPictures.ResetCache();
    }

  }
