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
    internal WorkbookModel(ExcelFile xls)
    {
        #region Inizialize variables

        mcu = xls;
        mcv = new ObjectProtectionSet();
        mcw = new RecordContainerBase();
        mcx = new SheetStore();
        mcy = new RecordContainerBase();
        mcz = new ChartSeriesGroup();
        mda = new FontList();
        mdb = FormatList.gnz();
        mdc = new CellFormatList();
        mdd = new CellFormatList();
        mde = new NoteHolder();
        mdf = new StyleNameList();
        mdg = new EntryHolder();
        mdi = new RecordContainerBase();
        mdj = new PivotCacheStore();
        mdk = null;
        mdl = new RecordContainerBase();
        mdm = new RecordContainerBase();
        mdn = new RecordContainerBase();
        mdp = new NamedRangeList(this);
        mdq = new RecordContainerBase();
        mdo = new ExternSheetTable();
        mdr = new DrawingRecordParts(TokenKind.HFPicture, 14);
        mds = new DrawingRecordParts(TokenKind.MsoDrawingGroup, 0);
        mdt = new SharedStringTable();
        mdu = new RecordContainerBase();
        mdv = new RecordContainerBase();
        mdw = new RecordContainerBase();
        mdx = new BorderList();
        mdy = new FillPatternList();
        mdz = new RecordContainerBase();
        mea = null;

        meb = new ajp();
        mfb = new ThemeRecord();
        
        mfg = new NamedGroupCollection();
        mdh = new Support.FormulaOptions();
        mfj = new LinkedStorage();

        #endregion 
    }

    #region Properties

    internal ExcelFile get_Workbook() 
    {
      return mcu;
    }
   
    internal ObjectProtectionSet GetProtectionSet()
    {
      return mcv;
    }

    internal RecordContainerBase GetRecordBlock1()
    {
      return mcw;
    }

    internal SheetStore GetSheetStore()
    { 
      return mcx;
    }

    internal RecordContainerBase GetRecordBlock2()
    {
      return mcy;
    }

    internal ChartSeriesGroup GetChartSeriesGroup()
    {
      return mcz;
    }

    internal FontList GetFonts()
    {
      return mda;            
    }

    internal FormatList GetFormatTable()
    {
      return mdb;
    }

    internal CellFormatList GetStyleFormats()
    {  
      return mdc;
    }

    internal CellFormatList GetCellFormats()
    {
      return mdd;
    }

    internal NoteHolder GetNoteHolder()
    {
      return mde;
    }

    internal StyleNameList GetStyles()
    {
      return mdf;
    }

    internal EntryHolder GetEntryHolder()
    {
      return mdg;
    }

    internal RecordContainerBase GetRecordBlock3()
    {
      return mdi;
    }

    internal PivotCacheStore GetPivotCacheStore()
    {
      return mdj;
    }

    internal string GetTag()
    {
        return mdk;
    }

    internal void SetTag(string value)
    {
        mdk = value;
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
      return mdo;
    }

    internal NamedRangeList GetNamedRanges()
    {
      return mdp;
    }
    internal RecordContainerBase GetRecordBlock7()
    {
      return mdq;
    }

    internal DrawingRecordParts GetPictureRecord()
    {
      return mdr;
    }

    internal DrawingRecordParts GetDrawingGroupRecord()
    {
      return mds;
    }

    internal SharedStringTable GetSharedStrings()
    {
      return mdt;
    }

    internal RecordContainerBase GetRecordBlock8()
    {
      return mdu;
    }

    internal RecordContainerBase GetRecordBlock9()
    {
      return mdv;
    }

    internal RecordContainerBase GetRecordBlock10()
    {
      return mdw;
    }

    internal BorderList get_Borders()
    {
      return mdx;
    }

    internal FillPatternList FillPatterns()
    {
      return mdy;
    }

    internal RecordContainerBase GetRecordBlock11()
    {
      return mdz;
    }

    internal TTheme GetTheme()
    {
      return mfb.Theme;
    }

    public SharedStringTable2 Charts()
    {
        return mfi;
    }
    internal bool get_IsXltTemplate()
    {
      return mec;
    }

    internal void set_IsXltTemplate(bool value)
    {
      mec = value;
    }

    #endregion
    #region Worksheet Properties

    internal int get_ActiveSheet() 
    { 
        return mel[0].get_ActiveSheet();
    }

    internal void set_ActiveSheet(int value)
    {
        mel[0].set_ActiveSheet(value);
    }

    internal string GetSheetName(int sheet)
    {
        return mcx.mcd().GetSheetName(sheet);
    }

    internal void RenameSheet(int sheet, string name)
    {
        string sanitizedNewSheetName = SheetNameTable.SanitizeSheetName(name);

        mcx.get_SheetNames().RenameSheet(mcx.mcd().GetSheetName(sheet), sanitizedNewSheetName);
        mcx.mcd().SetSheetName(sheet, sanitizedNewSheetName);
    }

    internal void SetFirstSheetVisible(int sheet)
    {
        mel[0].set_FirstSheetVisible(sheet);
    }

    internal int GetFirstSheetVisible()
    {
        return mel[0].get_FirstSheetVisible();
    }

    internal TXlsSheetVisible GetSheetVisibility(int sheet)
    {
        return mcx.mcd().GetSheetVisibility(sheet);
    }

    internal void SetSheetVisibility(int sheet, TXlsSheetVisible value)
    {
        mcx.mcd().SetSheetVisibility(sheet, value);
    }

    internal int get_SheetCount()
    {
        return mcx.mcd().Count;
    }

    internal int GetSheetOptionFlags(int sheet)
    {
        return mcx.mcd()[sheet].OptionFlags;
    }

    internal void SetSheetOptions(int sheet, long value)
    {
        mcx.mcd()[sheet].kok(value);
    }

    internal string GetSheetCodeName(int sheet)
    {
        return mcx.mcd()[sheet].kog;
    }

    internal TSheetWindowOptions GetWindowOptions()
    {
        return (TSheetWindowOptions)(mel[0].get_Options() & 0x3B);
    }

    internal void SetWindowOptions(TSheetWindowOptions value)
    {
        TSheetWindowOptions val = value & (TSheetWindowOptions.HideWindow | TSheetWindowOptions.MinimizeWindow
            | TSheetWindowOptions.ShowHorizontalScrollBar | TSheetWindowOptions.ShowVerticalScrollBar
            | TSheetWindowOptions.ShowSheetTabBar);

        TSheetWindowOptions others = (TSheetWindowOptions)(mel[0].get_Options() & ~0x3B);
        mel[0].set_Options((int)others | (int)val);
    }

    /// <summary>
    /// True if the workbook has VBA Macros.
    /// </summary>
    internal bool HasProtection()
    {
      return mef != null;
    }

    internal void SetProtection(bool value)
    {
      if (!value && HasProtection())
      {
        mef = null;
        meg = null;
      }
      else if (value && !HasProtection())
      {
        mef = new ObProjRecord(211, new byte[0]);
      }
    }

    internal string GetDefaultSheetName()
    {
      if (meh == null) return string.Empty;
      return meh.get_SheetName();
    }

    internal void SetDefaultSheetName(string value)
    {
      if (value == null || value.Length == 0)
      {
        meh = null;
        return;
      }
      meh = new CodeNameRecord(value);
    }

    internal bool IsPageSetupEmpty()
    {
      return mer == null || mer.mtb();
    }

    internal void SetPageSetupFlag(bool value)
    {
      EnsurePageSetup();
      mer.mtc(value);
    }

    internal bool HasPageSetupOption()
    {
      return mer != null && mer.mtd(OptionFlags.RefMode3D);
    }

    internal void SetPageSetupOption(bool value)
    {
      EnsurePageSetup();
      mer.mte(OptionFlags.RefMode3D, value);
    }

    internal ValidationKind GetPageSetupMode()
    {
      if (mer != null) return mer.mtf();
      return ValidationKind.StandardFormulas;
    }

    internal void SetPageSetupMode(ValidationKind value)
    {
      EnsurePageSetup();
      mer.mth(value);
    }

    private void EnsurePageSetup()
    {
      if (mer == null) mer = new BookBoolRecord();
    }

    #endregion

    internal void AddSheetRecord(int xf, SheetInfo value)
    {
      mcx.mce(value);

      mcx.mcm((uint)xf);
    }

    internal void ClearHeaderFooter()
    {
        mex = null;
    }

    internal int GetFirstPageNumber()
    {
      if (mev == null) return -1;
      return mev.mti();
    }

    internal void SetFirstPageNumber(int value)
    {
      if (value < 0)
      {
        mev = null;
      }
      else
      {
        if (mev == null) mev = new MtrSettingsRecord();
        mev.mtj(value);
      }
    }

    internal bool HasPrintGridlines()
    {
      if (mew == null) return false;
      return mew.mtk();
    }

    internal void SetPrintGridlines(bool value)
    {
      if (!value)
      {
        mew = null;
      }
      else
      {
        if (mew == null) mew = new ForceFullCalculationRecord();
        mew.mtl(value);
      }
    }

    internal bool HasPrintHeadings()
    {
      if (mfc == null) return false;
      return mfc.mtm();
    }

    internal void SetPrintHeadings(bool value)
    {
      if (!value)
      {
        mfc = null;
      }
      else
      {
        if (mfc == null) mfc = new CompressPicturesRecord();
        mfc.mtn(value);
      }
    }

    internal bool IsAutoPageBreak()
    {
      if (mfd == null) return true;
      return mfd.mto();
    }

    internal void SetAutoPageBreak(bool value)
    {
      if (value)
      {
        mfd = null;
      }
      else
      {
        if (mfd == null) mfd = new Compat12Record();
        mfd.mtp(value);
      }
    }

    #region Palette

    internal Color GetPaletteColor(int colorIndex)
    {
      PaletteRecord palette = mes == null? PaletteRecord.eno: mes;
      return palette.ent(colorIndex);
    }

    internal long GetPaletteColorValue(int colorIndex, long defaultcolor)
    {
      PaletteRecord palette = mes == null? PaletteRecord.eno: mes;
      if (colorIndex < 0 || colorIndex >= 56) return defaultcolor;
      return palette.GetColor(colorIndex);
    }

    internal TLabColor GetPaletteLabColor(int colorIndex)
    {
      PaletteRecord xlsPalette = mes == null? PaletteRecord.eno: mes;
      return xlsPalette.enu(colorIndex);
    }

    internal void SetColorPalette(int index, Color value)
    {
      if (mes == null) mes = PaletteRecord.CreateStandard();
      mes.ens(index, value);
    }

	  internal bool PaletteContainsColor(Color value)
	  {
		  PaletteRecord palette = mes == null? PaletteRecord.eno: mes;
		  return palette.env(value);
	  }

    #endregion

    internal ajs CreateRecordReader()
    {
        return new ajs(this);
    }

    internal void CreateCharts()
    {
        mfi = new SharedStringTable2(GetStyleFormats(), GetCellFormats());
    }

    internal void ClearCharts()
    {
        mfi = null;
    }

    internal override void ReadRecords(XlsWriterBase biffReader, BofRecord defaultRecords)
    {
      ApplyContext idx = new ApplyContext(biffReader);
      BiffRecord defRec;

      int recId;
      do
      {
        recId = biffReader.writeState.Id;
        defRec = biffReader.AddFormat(true);
        if (defRec != null) defRec.AddTo(this, idx);

      }
      while (recId != 10);

      
      mfb.LoadTheme();

      if (idx.XfChecksumCount == biffReader.RecordSize && idx.XfChecksum == biffReader.Position && idx.ExtendedFormats.Count > 0 && biffReader.BiffVersion != TXlsBiffVersion.Excel2003)
      {
        Charts().ApplyRecords(idx.ExtendedFormats, this);
      }

      EnsureDefaultSections();
      mdf.gnk();
      if (defaultRecords != null)
      {
          eeu(defaultRecords);
      }
    }

    public void AddSheet()
    {
      if (mel == null)
      {
        mel = new WindowRecord[1];
      }
      else
      {
        WindowRecord[] itemsN = mel;
        mel = new WindowRecord[itemsN.Length + 1];
        Array.Copy(itemsN, 0, mel, 0, itemsN.Length);
      }
    }

    public void EnsureDefaultSections()
    {
      if (eet() == null)
      {
        eeu(BofRecord.koa(4));
      }
      if (eev() == null)
      {
        eew(new EofRecord());
      }

      if (mel == null)
      {
          mel = new WindowRecord[1];
          mel[0] = new WindowRecord();
      }
      GetCellFormats().EnsureDefault(this);
      GetStyleFormats().EnsureNormalStyle(GetStyles(), this);
    }

    private int SizeOf(BiffRecord[] anArray)
    {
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

    internal long CalculateRecordSize(PasswordHolder passwords, bool repeatable, int sheet)
    {
      long res = GetProtectionSet().GetTotalSize() + passwords.GetPasswordLength() + TemplateRecord.kof(mec);
      res += SizeOf(med) + mcw.TotalRecordSize() + DsfRecord.kom() + SizeOf(mee);
      if (sheet < 0) res += mcx.mcn();
      res += SizeOf(FilterMacroRecord(mef)) + SizeOf(FilterMacroRecord(meg)) + SizeOf(meh);
      res += mcy.TotalRecordSize() + SizeOf(mek) + mcz.GetSize() + SizeOf(mel);
      res += WordValueRecord.mqf() + ValueRecord.GetDataLength() + WordValueRecord.mqf() + WordValueRecord.mqf() + WordValueRecord.mqf();
      res += SizeOf(mer) + GetFonts().TotalRecordSize() + GetFormatTable().goh() + GetStyleFormats().CalculateSize(this, GetCellFormats());
      res += GetNoteHolder().TotalRecordSize() + GetStyles().TotalRecordSize() + GetEntryHolder().TotalRecordSize();
      res += SizeOf(mes) + SizeOf(met);
      res += GetRecordBlock3().TotalRecordSize() + GetRecordBlock4().TotalRecordSize() + GetRecordBlock5().TotalRecordSize() + WordValueRecord.mqf();
      if (sheet < 0) res += mcx.mci() + GetRecordBlock6().TotalRecordSize();
      else res += mcx.mcj(sheet);
      res += SizeOf(mev) + SizeOf(mew) + SizeOf(mex);
      res += mdo.GetSize() + mdp.TotalRecordSize() + GetRecordBlock7().TotalRecordSize() + SizeOf(mey);
      if (sheet < 0) res += mdr.iym() + mds.iym();
      res += mdt.GetTotalSize(repeatable) + GetRecordBlock8().TotalRecordSize() + SizeOf(mez) + SizeOf(mfa);
      res += GetRecordBlock9().TotalRecordSize() + GetRecordBlock10().TotalRecordSize();
      res += SizeOf(mfb) + SizeOf(mfc) + SizeOf(mfd) + SizeOf(mfe) + mdz.TotalRecordSize();
      return res;
    }

    internal override long GetTotalSize(PasswordHolder passwords, bool repeatable)
    {
      return base.GetTotalSize(passwords, repeatable) + CalculateRecordSize(passwords, repeatable, -1);
    }

    internal override long GetRangeSize(int sheet, TXlsCellRange range, PasswordHolder passwords, bool repeatable)
    {
      return base.GetRangeSize(sheet, range, passwords, repeatable) + CalculateRecordSize(passwords, repeatable, sheet);
    }

    private void Write(IBinaryWriter writer, RecordWriteContext context, int sheet)
    {
      if (eet() == null || eev() == null)
      {
        ErrorHandler.ThrowException(XlsErr.ErrSectionNotLoaded);
      }
      eet().WriteTo(writer, context, 0);
      GetProtectionSet().WriteFirstBlock(writer, context);

      if (writer.GetEncryption().passwordStore != null)
      {
        byte[] password = writer.GetEncryption().passwordStore.BuildHeader();
        writer.WriteRaw(password, password.Length);
      }

      if (get_IsXltTemplate())
      {
        TemplateRecord.koe(writer);
      }

      GetProtectionSet().WriteAllBlocks(writer, context);
      GlobalsRecordWriter recordWriter = new GlobalsRecordWriter(writer, context);
      recordWriter.mjd(med);
      mcw.WriteRecords(writer, context, 0);
      DsfRecord.kon(writer);
      recordWriter.mjd(mee);
      if (sheet < 0)
      {
        mcx.mcp(writer);
      }
      recordWriter.mjd(FilterMacroRecord(mef));
      recordWriter.mjd(FilterMacroRecord(meg));
      recordWriter.mjd(meh);
      mcy.WriteRecords(writer, context, 0);
      recordWriter.mjd(mek);
      mcz.WriteAll(writer, context);
      foreach (WindowRecord window in mel)
      {
        recordWriter.mjd(window);
      }
      BackupRecord.mso(writer, mem);
      HideObjRecord.mtt(writer, men);
      Date1904Record.msn(writer, meo);
      PrecisionRecord.msp(writer, mep);
      RefreshAllRecord.msq(writer, meq);
      recordWriter.mjd(mer);
      GetFonts().WriteRecords(writer, context, 0);
      GetFormatTable().WriteRecords(writer, context, 0);
      GetStyleFormats().WriteStyles(writer, ref context, GetCellFormats());
      GetNoteHolder().WriteRecords(writer, context, 0);
      GetStyles().WriteRecords(writer, context, 0);
      GetEntryHolder().WriteRecords(writer, context, 0);
      recordWriter.mjd(mes);
      recordWriter.mjd(met);
      GetRecordBlock3().WriteRecords(writer, context, 0);
      GetRecordBlock4().WriteRecords(writer, context, 0);
      GetRecordBlock5().WriteRecords(writer, context, 0);
      UsesElfsRecord.msr(writer, meu);
      if (sheet < 0)
      {
        mcx.mcf(writer, context);
        GetRecordBlock6().WriteRecords(writer, context, 0);
      }
      else
      {
        mcx.mch(writer, context, sheet);
      }
      recordWriter.mjd(mev);
      recordWriter.mjd(mew);
      recordWriter.mjd(mex);
      mdo.Write(writer, context);
      mdp.WriteRecords(writer, context, 0);
      GetRecordBlock7().WriteRecords(writer, context, 0);
      recordWriter.mjd(mey);
      if (sheet < 0)
      {
        mdr.iyl(writer, context);
        mds.iyl(writer, context);
      }
      mdt.Save(writer, context);
      GetRecordBlock8().WriteRecords(writer, context, 0);
      recordWriter.mjd(mez);
      recordWriter.mjd(mfa);
      GetRecordBlock9().WriteRecords(writer, context, 0);
      GetRecordBlock10().WriteRecords(writer, context, 0);
      mfb.WriteTo(writer, context, 0);
      recordWriter.mjd(mfc);
      recordWriter.mjd(mfd);
      recordWriter.mjd(mfe);
      mdz.WriteRecords(writer, context, 0);
      eev().WriteTo(writer, context, 0);
    }

    private BiffRecord FilterMacroRecord(BiffRecord rec)
    {
        if (mcu.IsMacroFreeFormat())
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
      Write(writer, context, sheet);
    }

    internal override void WriteFormats(BiffWriter writer, WorkbookHelper helper)
    {
      if (eet() == null || eev() == null)
      {
        ErrorHandler.ThrowException(XlsErr.ErrSectionNotLoaded);
      }
      eet().WriteBiff(writer, 0, helper);
      foreach (WindowRecord window in mel)
      {
        if (window != null) window.WriteBiff(writer, 0, helper);
      }
      GetFonts().SaveTo(writer, 0, helper);
      GetFormatTable().SaveTo(writer, 0, helper);
      GetCellFormats().SaveTo(writer, 0, helper);
      mcx.mcg(writer, helper);
      mdp.SaveTo(writer, 0, helper);
      eev().WriteBiff(writer, 0, helper);
    }

    internal void InsertAndCopyRange(TXlsCellRange sourceRange, TFlxInsertMode insertMode, int rowCount, int colCount, int rowOffset, int colOffset, ObjectLinkInfo copyOptions)
    {
      mdp.NotifyRangeMoved(sourceRange.imk(rowCount, colCount, insertMode), rowOffset, colOffset, copyOptions);
      mdj.lhq(sourceRange.imk(rowCount, colCount, insertMode), rowOffset, colOffset, copyOptions);
    }

    internal void DeleteRange(TXlsCellRange cellRange, int rowCount, int colCount, ObjectLinkInfo copyOptions)
    {
      mdp.NotifyRangeMoved(cellRange, -rowCount, -colCount, copyOptions);
      mdj.lhq(cellRange, -rowCount, -colCount, copyOptions);
    }

    internal void MoveRange(TXlsCellRange cellRange, int rowOffset, int colOffset, ObjectLinkInfo copyOptions)
    {
      mdp.NotifyRangeCopied(cellRange, rowOffset, colOffset, copyOptions);
      mdj.lhr(cellRange, rowOffset, colOffset, copyOptions);
    }

    internal void DeleteSheets(int sheet, int sheetCount, SheetHost host)
    {
      if (HasProtection())
      {
        ErrorHandler.ThrowException(XlsErr.ErrCantDeleteSheetWithMacros);
      }
      for (int i = 0; i < sheetCount; i++)
      {
        mcx.DeleteSheet(sheet);
      }
      mdo.UpdateLastBookRange(sheet, -sheetCount);
      mdp.RemoveRangeAndShift(sheet, sheetCount, host);
    }

    internal void ShiftCellRange(int sheet, int count, ChangeNotice notice)
    {
      mdp.ApplyShiftOutside(sheet, count, notice);
      GetPivotCacheStore().lhs(sheet, count, notice);
    }

    internal void InsertSheets(int copyFrom, int beforeSheet, int optionFlags, string name, int sheetCount, ComponentList components)
    {
      for (int i = 0; i < sheetCount; i++)
      {
        mcx.mck(beforeSheet + i, optionFlags, name);
      }
      mdo.UpdateLastBookRange(beforeSheet, sheetCount);
    }

    internal void CopyFrom(WorkbookModel source)
    {
      eeu(source.eet());
      mdt = source.mdt;
      mdo = source.mdo;
      mcx = source.mcx;
      GetCellFormats().AppendFrom(source.GetCellFormats(), GetFonts().Count - 1, this, source);
      mda.ReplaceWith(source.GetFonts());
      mdp = source.mdp;
      mel = source.mel;
      med = source.med;
      mex = source.mex;
    }

    internal int AddStyle(TFlxFormat format, string name)
    {
      if (!format.IsStyle)
      {
        format = (TFlxFormat)format.Clone();
        format.IsStyle = true;
      }

      int styleIndex = GetStyles().GetStyle(name);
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

    internal TFlxFormat GetRowFormat(int xf)
    {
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
      ObjectList.Add(ref mea, record);
    }

    internal void ResetCaches()
    {
      mds.iyp();
      mdr.iyp();
    }

  }
