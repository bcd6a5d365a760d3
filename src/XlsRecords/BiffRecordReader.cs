/*
 * Turns a compound-file stream into typed record objects, one header-and-payload pair at a time.
 * The base class's writeState holds the current header (Id, Size) and a header buffer (Data, Len),
 * and every read method follows the same sequence. It allocates a payload of writeState.Size bytes
 * and fills it from the stream, then decrypts it when a password store is active. It builds the
 * record, then either loads the next header into writeState or, when HasNextRecord reports true,
 * sets writeState to id 10 with size 0. AddFormat is the main dispatcher: once the next header is
 * known, it chains continuation records or attaches a following table, array or tooltip record to
 * the one just read, and a FilePass record installs the decryptor used for every later payload.
 */
using System;

using FlexCel.Core;
using System.Text;
using FlexCel.XlsAdapter;
using FlexCel.Render;

using FlexCel.Drawing;

namespace XlsRecords
{
	///<summary>
	///Reads the records of a Biff8 file.
	///</summary>
	internal sealed partial class BiffRecordReader : SheetWriterBase
	{
		/// <summary>
		/// Source of all header and payload bytes; its Position is also the base offset handed to
		/// the decryptor.
		/// </summary>
		private CompoundFileStream stream;
		/// <summary>
		/// Used only when building XfRecord instances in AddFormat.
		/// </summary>
		private BorderList documentInfo;
		/// <summary>
		/// Used only when building XfRecord instances in AddFormat.
		/// </summary>
		private FillPatternList formatInfo;

		#region Constructors

		/// <summary>
		/// Most arguments go straight to the base class; only the stream and the two lists later
		/// passed to XfRecord are kept here.
		/// </summary>
		internal BiffRecordReader(CompoundFileStream stream, SharedStringTable2 cfbStorage, SharedStringTable sharedStrings, FlexCel.Core.IFlexCelFontList fonts, BorderList nameList, FillPatternList fileRefList, PasswordHolder pictureReader,
			FlexCel.Core.TXlsBiffVersion biffVersion, NamedRangeList absoluteTabSheet, VirtualCellReader biffReader, Support.FormulaOptions waterReadWrite):base(sharedStrings, fonts, pictureReader, biffVersion, cfbStorage, absoluteTabSheet, biffReader, waterReadWrite)
		{
			this.stream = stream;
			documentInfo = nameList;
			formatInfo = fileRefList;
		}

		#endregion

		#region Private Methods

		internal override void FinishSheet()
		{
			// Fills the header buffer through the same stream call that fills record payloads, so
			// writeState is primed for the next read.
			stream.WriteStreamData(writeState.Data, writeState.Len);
		}

		/// <summary>
		/// Jumps the stream to the offset stored for the sheet at sheetIndex, which must be a valid
		/// index into the sheet list; the next header read starts there.
		/// </summary>
		internal override void SeekToSheetPart(int sheetIndex, WorkbookModel workbook)
		{
			long sheetPos = workbook.GetSheets().GetSheets()[sheetIndex].GetStreamPosition();
			stream.Position = sheetPos;
		}

		/// <summary>
		/// Always the default kind; nothing in this reader varies it.
		/// </summary>
		public override Support.ProtectionKind RecordFormat
		{
			get
			{
				return Support.ProtectionKind.Default;
			}
		}

		/// <summary>
		/// The read methods load a new header only when this is false; when it is true they put id
		/// 10 with size 0 into writeState, which AddFormat and CreateRecord build as an EofRecord.
		/// </summary>
		internal override bool HasNextRecord
		{
			get
			{
				return stream.IsAtEnd(3);
			}
		}

		/// <summary>
		/// Must be called with writeState already holding a continuation header, because the
		/// do-while consumes at least one payload before testing the id. Each payload becomes a
		/// RawRecord linked after the previous one, so parent P followed by C1 and C2 gives
		/// P.SetContinuation(C1) and C1.SetContinuation(C2). When parent is null, the continuations
		/// are still read, so the stream stays aligned, but they are not linked to anything.
		/// </summary>
		internal void ReadContinuedRecords(BiffRecord parent)
		{

			BiffRecord cont1 = parent;
			do
			{
				int recordId = writeState.Id;
				// The payload length comes from the header read before this call.
				byte[] data1 = new byte[writeState.Size];
				stream.WriteStreamData(data1, data1.Length);

				// Headers with ids 2057 and 225 keep their bytes as read; every other payload is
				// decrypted once a password store exists.
				if (recordWriter.passwordStore != null && recordId != 2057 /*biffBof*/ && recordId != 225/*biffInterfaceHdr*/)
				{
					// The offset passed is the payload's start in the stream, computed after the
					// read by subtracting its length from the new position.
					data1 = recordWriter.passwordStore.Decrypt(data1, stream.Position - data1.Length, 0, data1.Length, data1.Length);
				}
				RawRecord rec1 = new RawRecord(recordId, data1);

				if (cont1 != null)
				{
					cont1.SetContinuation(rec1);
					// Moves the chain tail forward so the next continuation hangs off this one
					// rather than off the parent.
					cont1 = rec1;
				}

				if (!HasNextRecord)
				{
					stream.WriteStreamData(writeState.Data, writeState.Len);
				}
				else
				{
					// Id 10 is not among the loop's ids, so the loop ends here.
					writeState.Id = 10;
					writeState.Size = 0;
				}

			} while (writeState.Id == 60 || writeState.Id == 2066 || writeState.Id == 2165 || writeState.Id == 2175 || writeState.Id == 1084 || writeState.Id == 2207);
		}

		/// <summary>
		/// Reads one record with minimal interpretation: only ids 10 and 2057 get specific types
		/// and everything else becomes a generic record. Continuation headers are not followed
		/// here.
		/// </summary>
		internal override BiffRecord CreateRecord()
		{
			int recordId = writeState.Id;
			byte[] data1 = new byte[writeState.Size];
			stream.WriteStreamData(data1, data1.Length);

			BiffRecord res = null;

			// Same decryption rule and offset as in ReadContinuedRecords.
			if (recordWriter.passwordStore != null && recordId != 2057 /*biffBof*/ && recordId != 225/*biffInterfaceHdr*/)
			{
				data1 = recordWriter.passwordStore.Decrypt(data1, stream.Position - data1.Length, 0, data1.Length, data1.Length);
			}

			switch (recordId)
			{
				case 10: res = new EofRecord(recordId, data1); break;
				case 2057/*biffBof*/: res = new BofRecord(recordId, data1); break;
				default: res = new BiffRecord2(recordId, data1); break;
			}


			// Prepares writeState for the next call; the returned record is already complete.
			if (!HasNextRecord)
			{
				stream.WriteStreamData(writeState.Data, writeState.Len);
			}
			else
			{
				writeState.Id = 10;
				writeState.Size = 0;
			}
			return res;
		}

		/// <summary>
		/// Full dispatcher. It reads and decrypts one payload and maps its id to a record type.
		/// firstWord receives the payload's first two bytes as a UInt16 through BitConverter, or 0
		/// when the payload is shorter than 2 bytes. After the next header is loaded, this method
		/// may consume further records and attach them to the one it returns. The result is null
		/// for ids that build no record, including FilePass.
		/// </summary>
		internal override BiffRecord AddFormat(out int firstWord, bool fix)
		{
			int recordId = writeState.Id;
			byte[] data1 = new byte[writeState.Size];
			stream.WriteStreamData(data1, data1.Length);

			if (recordWriter.passwordStore != null && recordId != 2057 /*biffBof*/ && recordId != 225/*biffInterfaceHdr*/)
			{
				// Holds the first four bytes of a 133 record as they appear before decryption.
				long sheetPos = 0;
				if (recordId == 133/*biffBoundSheet*/)
				{
					sheetPos = ByteBufferHelper.ReadUInt32(data1, 0);
				}
				data1 = recordWriter.passwordStore.Decrypt(data1, stream.Position - data1.Length, 0, data1.Length, data1.Length);
				if (recordId == 133/*biffBoundSheet*/)
				{
					// Puts those original four bytes back over the decrypted ones, so the
					// SheetInfo is built with that field as it was stored.
					ByteBufferHelper.WriteUInt32(data1, 0, sheetPos);
				}
			}

			// Taken from the payload after decryption, so it reflects the plain bytes.
			if (data1.Length >= 2) firstWord = System.BitConverter.ToUInt16(data1, 0); else firstWord = 0;
			BiffRecord rec = null;
			switch (recordId)
			{
				case 6: rec = FormulaRecord.Read(formats, recordId, data1, xfTable, sharedStrings); break;
				case 10: rec = new EofRecord(recordId, data1); break;
				case 12: rec = new CalcCountRecord(recordId, data1); break;
				case 13: rec = new CalcModeRecord(recordId, data1); break;
				case 14: rec = new PrecisionRecord(recordId, data1); break;
				case 15: rec = new RefModeRecord(recordId, data1); break;
				case 16: rec = new DeltaRecord(recordId, data1); break;
				case 17: rec = new IterationRecord(recordId, data1); break;
				case 18: rec = new ProtectRecord(recordId, data1); break;
				case 19: rec = new PasswordRecord(recordId, data1); break;
				case 20: rec = new HeaderRecord(recordId, data1); break;
				case 21: rec = new FooterRecord(recordId, data1); break;
				case 23: rec = new ExternSheetRecord(recordId, data1); break;
				case 24: rec = NameRecord.FromBytes(formats, recordId, data1, sharedStrings); break;
				case 25: rec = new WindowProtectRecord(recordId, data1); break;
				case 26: rec = new VerticalPageBreaks(recordId, data1); break;
				case 27: rec = new HorizontalPageBreaks(recordId, data1); break;
				case 28: rec = new CommentShape(recordId, data1); break;
				case 29: rec = new PaneRecord2(recordId, data1); break;
				case 33:
				case 545/*biffArray*/:
					rec = ArrayFormulaRecord.FromBytes(formats, recordId, data1, sharedStrings); break;
				case 34: rec = new Date1904Record(recordId, data1); break;
				case 35:
				case 547:
					rec = new DefinedNameRecord(recordId, data1); break;
				case 38: rec = new LeftMarginRecord(recordId, data1); break;
				case 39: rec = new RightMarginRecord(recordId, data1); break;
				case 40: rec = new TopMarginRecord(recordId, data1); break;
				case 41: rec = new BottomMarginRecord(recordId, data1); break;
				case 42: rec = new PrintHeadingsRecord(recordId, data1); break;
				case 43: rec = new PrintGridlinesRecord(recordId, data1); break;
				// Creates the decryptor from the current password and stores it on recordWriter,
				// so every later payload passes through it. If validation fails and a password
				// handler is assigned, the event is raised, the password it returns is used, and
				// the decryptor is rebuilt. If validation still fails, the read stops with
				// ErrInvalidPassword. No record object is returned for this id.
				case 47/*biffFilePass*/:
					FilePassRecord filePass = new FilePassRecord(recordId, data1, false);
					recordWriter.passwordStore = filePass.CreateCrypto(recordWriter.password);
					rec = null;
					if (!recordWriter.passwordStore.ValidatePassword(recordWriter.password) && recordWriter.AssignedOnPassword())
					{
						FlexCel.Core.OnPasswordEventArgs passwordArgs = new FlexCel.Core.OnPasswordEventArgs(recordWriter.Xls);
						recordWriter.RaisePassword(passwordArgs);
						recordWriter.password = passwordArgs.Password;
						recordWriter.passwordStore = filePass.CreateCrypto(recordWriter.password);
					}
					if (!recordWriter.passwordStore.ValidatePassword(recordWriter.password))
					{
						// Also reached when no handler is assigned and the initial password does
						// not validate.
						ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidPassword);
					}
					break;
				case 49: rec = new FontEntry(recordId, data1, null); break;
				case 51: rec = new PaperSizeRecord(recordId, data1); break;
				// A continuation id met here as a standalone header becomes a raw record;
				// continuations that follow a record are handled by ReadContinuedRecords below.
				case 60/*biffContinue*/: rec = new RawRecord(recordId, data1); break;
				case 61: rec = new WindowRecord(recordId, data1); break;
				case 64: rec = new BackupRecord(recordId, data1); break;
				case 65: rec = new PaneRecord(recordId, data1); break;
				case 66: rec = new CodePageRecord(recordId, data1); break;
				case 77: rec = new PrintAreaRecord(recordId, data1); break;
				case 80: rec = new DConRecord(recordId, data1); break;
				case 81: rec = new DConRefRecord(recordId, data1); break;
				case 82: rec = new DConNameRecord(recordId, data1); break;
				case 85: rec = new DefaultColumnWidthRecord(recordId, data1); break;
				case 91: rec = new FileSharingRecord(recordId, data1); break;
				case 92: rec = new SheetNameRecord(recordId, data1); break;
				case 93: rec = new ObjectRecordList(recordId, data1, formats, sharedStrings); break;
				case 95: rec = new SaveRecalcRecord(recordId, data1); break;
				case 96: rec = new TemplateRecord(recordId, data1); break;
				case 97: rec = new anq(recordId, data1); break;
				case 99: rec = new ObjectProtectRecord(recordId, data1); break;
				case 125: rec = new ColumnInfoRecord(recordId, data1, xfTable); break;
				case 128: rec = new SheetFormatRecord(recordId, data1); break;
				case 129: rec = new FitToPageRecord(recordId, data1); break;
				case 130: rec = new GridSetRecord(recordId, data1); break;
				case 131: rec = new ScaleWithDocRecord(recordId, data1); break;
				case 132: rec = new DifferentFirstPageRecord(recordId, data1); break;
				case 133/*biffBoundSheet*/: rec = new SheetInfo(recordId, data1); break;
				case 134: rec = new WriteProtectRecord(recordId, data1); break;
				case 140: rec = new CountryRecord(recordId, data1); break;
				case 141: rec = new HideObjRecord(recordId, data1); break;
				case 144: rec = new SortRecord(recordId, data1); break;
				case 146: rec = new PaletteRecord(recordId, data1); break;
				case 151: rec = new SyncRecord(recordId, data1); break;
				case 152: rec = new LprRecord(recordId, data1); break;
				case 153: rec = new DefaultRowHeightRecord(recordId, data1); break;
				case 154:
				case 156:
				case 2200:
					rec = new FunctionGroupRecord(recordId, data1); break;
				case 155: rec = new FilterModeRecord(recordId, data1); break;
				case 157: rec = new AutoFilterInfoRecord(recordId, data1); break;
				case 158: rec = new AutoFilterRecord(recordId, data1); break;
				case 160: rec = new ZoomRecord(recordId, data1); break;
				case 161: rec = new PageSetupRecord(recordId, data1); break;
				case 174: rec = new ScenManRecord(recordId, data1); break;
				case 175: rec = new ScenarioRecord(recordId, data1); break;
				case 176: rec = new ChartTextLinkRecord(recordId, data1); break;
				case 184: rec = new DocRouteRecord(recordId, data1); break;
				case 185: rec = new RecipNameRecord(recordId, data1); break;
				case 189: rec = new RkCellBlockReader(recordId, data1, xfTable); break;
				case 190: rec = new BlankCellBlockReader(recordId, data1, xfTable); break;
				case 205:
				case 208:
				case 209:
				case 210:
				case 213:
				case 220:
				case 227:
				case 2148:
				case 2177:
					rec = new ChartAxisRecord(recordId, data1); break;
				case 177:
				case 178:
				case 180:
				case 181:
				case 182:
				case 197:
				case 240:
				case 241:
				case 242:
				case 244:
				case 245:
				case 247:
				case 251:
				case 256:
				case 2050:
				case 2051:
				case 2052:
				case 2053:
				case 2058:
				case 2060:
				case 2061:
				case 2062:
				case 2063:
				case 2064:
					rec = new ChartSeriesRecord2(recordId, data1); break;
				case 211: rec = new ObProjRecord(recordId, data1); break;
				case 214: rec = new RichTextCell(recordId, data1, xfTable); break;
				case 218: rec = new BookBoolRecord(recordId, data1); break;
				case 221: rec = new ScenarioProtectRecord(recordId, data1); break;
				case 222: rec = new OleSizeRecord(recordId, data1); break;
				case 224: 
					// Only this case uses the two lists kept by the constructor.
					rec = new XfRecord(recordId, data1, documentInfo, formatInfo, xfTable);
					// Besides building the record, the payload is passed to
					// ChecksumRecord.UpdateCrc with the Position member by reference, and
					// RecordSize is incremented.
					ChecksumRecord.UpdateCrc(data1, ref Position);
					RecordSize++;
					break;
				case 225/*biffInterfaceHdr*/: rec = new InterfaceHdrRecord(recordId, data1); break;
				case 226: rec = new InterfaceEndRecord(recordId, data1); break;
				case 229: rec = new MergeCellsRecord2(recordId, data1); break;
				case 233: rec = new BackgroundRecord(recordId, data1); break;
				case 235: rec = new MsoDrawingGroupRecord(recordId, data1); break;
				case 236: rec = new MsoDrawingRecord(recordId, data1); break;
				case 239: rec = new PhoneticInfoRecord(recordId, data1); break;
				case 252: rec = new SstRecord(recordId, data1); break;
				case 253: rec = new SharedStringCell(recordId, data1, config, FontList, xfTable); break;
				case 89:
				case 90:
				case 215:
				case 237:
				case 255:
				case 450:
				case 523:
				case 4192:
				case 4200:
					// These ids have their payload consumed but build no record, so callers must
					// expect null. Any continuations that follow are read with a null parent and
					// dropped.
					rec = null; break;
				case 317: rec = new TabIdRecord(recordId, data1); break;
				case 319: rec = new ams(recordId, data1); break;
				case 351: rec = new LabelRangesRecord(recordId, data1); break;
				case 352: rec = new UsesElfsRecord(recordId, data1); break;
				case 353: rec = new DsfRecord(); break;
				case 425: rec = new UserBViewRecord(recordId, data1); break;
				case 426: rec = new SheetIdRecord(recordId, data1); break;
				case 427: rec = new EndBlockRecord(recordId, data1); break;
				case 429: rec = new QsiRecord(recordId, data1); break;
				case 430: rec = new ExternalBookRecord(recordId, data1); break;
				case 431: rec = new ProtectionRevisionRecord(recordId, data1); break;
				case 432: rec = new CondFmtRecord(recordId, data1); break;
				case 433: rec = ConditionalFormat.Create(formats, recordId, data1, sharedStrings); break;
				case 434: rec = new DValRecord(recordId, data1); break;
				case 437: rec = new DConBinRecord(recordId, data1); break;
				case 438: rec = new TxoRecord(recordId, data1); break;
				case 439: rec = new RefreshAllRecord(recordId, data1); break;
				case 440: rec = HyperLinkReader.Read(recordId, data1); break;
				case 441: rec = new LelRecord(recordId, data1); break;
				case 442: rec = new CodeNameRecord(recordId, data1); break;
				case 444: rec = new PasswordRecordV2(recordId, data1); break;
				case 445: rec = new ObNoMacrosRecord(recordId, data1); break;
				case 446: rec = new DvRecord(recordId, data1); break;
				case 448: rec = new Excel9FileRecord(recordId, data1); break;
				case 449: rec = new RecalcIdRecord(recordId, data1); break;
				case 512: rec = new DimensionsRecord(recordId, data1); break;
				case 513: rec = new BlankCell(recordId, data1, xfTable); break;
				case 515: rec = new NumberCell(recordId, data1, xfTable); break;
				case 516: rec = new InlineStringCell(recordId, data1, xfTable); break;
				case 517: rec = new BoolErrCell(recordId, data1, xfTable); break;
				case 519/*biffString*/: rec = new StringRecord(recordId, data1); break;
				case 520: rec = new RowRecord(recordId, data1, xfTable); break;
				case 549: rec = new DefaultRowHeightRecord2(recordId, data1); break;
				case 566/*biffTable*/: rec = RangeShiftRecord.FromBytes(recordId, data1); break;
				case 574: rec = new SheetWindowRecord(recordId, data1); break;
				case 638: rec = new RkCell(recordId, data1, xfTable); break;
				case 2057/*biffBof*/: rec = new BofRecord(recordId, data1); break;
				case 1030: rec = FormulaRecord.ReadFormula(formats, data1, xfTable, sharedStrings); break;
				case 1212: rec = new SharedFormulaRecord(recordId, data1); break;
				// The same id maps to two different types, chosen by the fix argument.
				case 2150: rec = fix ? new ExternNameFormulaToken(recordId, data1) : new ChartReferenceToken(recordId, data1); break;
				case 2146: rec = new SheetExtRecord(recordId, data1); break;
				case 2173: rec = new ExtendedFormatRecord(data1); break;
				case 2172: rec = new ChecksumRecord(data1); break;
				case 2198: rec = new ThemeRecord(data1); break;
				case 2189: rec = new FormulaEntryRecord(recordId, data1); break;
				case 2191: rec = new ShapeRecord2(recordId, data1); break;
				case 2190: rec = new ShapeTextRecord(recordId, data1); break;
				case 2192: rec = new ShapeDataRecord(recordId, data1); break;
				case 1054: rec = new FormatRecord(recordId, data1); break;
				case 4188: rec = new ClrtClientRecord(recordId, data1); break;
				case 2128: rec = new ChartFrtInfoRecord(recordId, data1); break;
				case 659: rec = new StyleRecord(recordId, data1, xfTable, null); break;
				case 2194: rec = new StyleExtRecord(recordId, data1); break;
				case 2196: rec = new TextPairRecord(recordId, data1); break;
				case 2048: rec = HLinkTooltipRecord.Read(recordId, data1); break;
				case 2204: rec = new HeaderFooterExRecord(recordId, data1); break;
				case 2174: rec = new AutoFilter12Record(recordId, data1); break;
				case 2136: rec = new ChartTitleRecord(recordId, data1); break;
				case 2137: rec = new ChartLegendRecord(recordId, data1); break;
				case 4168: rec = new ChartLabelRecord(recordId, data1); break;
				case 4097: rec = new UnitsRecord(recordId, data1); break;
				case 2206: rec = new CrtMlFrtRecord(recordId, data1); break;
				case 2151: rec = ShapeRecord.Create(recordId, data1); break;
				case 2202: rec = new MtrSettingsRecord(recordId, data1); break;
				case 2211: rec = new ForceFullCalculationRecord(recordId, data1); break;
				case 2049: rec = new WebPubRecord(recordId, data1); break;
				case 2059: rec = new QsiSxTagRecord(recordId, data1); break;
				case 2147: rec = new BookExtRecord(recordId, data1); break;
				case 2149: rec = new CrErrRecord(recordId, data1); break;
				case 2180:
				case 2181:
				case 2182:
				case 2183:
				case 2184:
				case 2185:
				case 2186:
					rec = new OlapMetadataRecord(recordId, data1); break;
				case 2067: rec = new RealTimeDataRecord(recordId, data1); break;
				case 2166: rec = new DConnRecord(recordId, data1); break;
				case 2203: rec = new CompressPicturesRecord(recordId, data1); break;
				case 2188: rec = new Compat12Record(recordId, data1); break;
				case 2199: rec = new GuidTypeLibRecord(recordId, data1); break;
				case 2187: rec = new SelectionRecord(recordId, data1); break;
				case 1048:
				case 1084:
					rec = new BigNameRecord(recordId, data1); break;
				case 2197: rec = new SortDataRecord(recordId, data1); break;
				case 2164: rec = new DropDownObjIdsRecord(recordId, data1); break;
				case 2152: rec = new FeatRecord(recordId, data1); break;
				case 2162:
				case 2168:
					rec = new TableFeatureRecord(recordId, data1); break;
				case 2161: rec = new FeatHdr11Record(recordId, data1); break;
				case 2167: rec = new List12Record(recordId, data1); break;
				case 4197: rec = new SeriesIndexRecord(recordId, data1); break;

				//Charts:
				case 4147: rec = new SharedFormulaRecord2(recordId, data1); break;
				case 4148: rec = new ArrayFormulaRecord2(recordId, data1); break;
				case 4177: rec = FormulaRecord2.FromRecord(formats, recordId, data1, sharedStrings); break;
				case 4098: rec = new ChartObjectRecord(recordId, data1); break;
				case 4146: rec = new FrameRecord(recordId, data1); break;
				case 4196: rec = new LongPairRecord(recordId, data1); break;
				case 4099: rec = new ChartSeriesRecord(recordId, data1); break;
				case 4132: rec = new IndexRecord(recordId, data1); break;
				case 4133: rec = new TextRecord(recordId, data1); break;
				case 4109: rec = new ChartStringRecord(recordId, data1); break;
				case 4175: rec = new LabelPositionRecord(recordId, data1); break;
				case 4125: rec = new FlagsRecord(recordId, data1); break;
				case 4194: rec = new AxisScaleRecord(recordId, data1); break;
				case 4127: rec = new AxisValuesRecord(recordId, data1); break;
				case 4161: rec = new ObjectAnchorRecord(recordId, data1); break;
				case 4116: rec = new ChartGroupRecord(recordId, data1); break;
				case 4117: rec = new DataRangeRecord(recordId, data1); break;
				case 4163: rec = new LegendEntryRecord(recordId, data1); break;
				case 4102: rec = new DataPointRecord(recordId, data1); break;
				case 4164: rec = new ChartPlotRecord(recordId, data1); break;
				case 4135: rec = new SeriesLinkRecord(recordId, data1); break;
				case 4176: rec = new RichTextRunsRecord(recordId, data1); break;
				case 2155: rec = new DataLabelFlagsRecord(recordId, data1); break;
				case 4149: rec = new SpacerRecord(recordId, data1); break;
				case 4106: rec = new AreaFormatRecord(recordId, data1); break;
				case 4103: rec = new LineFormatRecord(recordId, data1); break;
				case 4107: rec = new CategoryRecord(recordId, data1); break;
				case 4105: rec = new MarkerRecord(recordId, data1); break;
				case 4189: rec = new ValueCountRecord(recordId, data1); break;
				case 4198: rec = new ShapeOptionsRecord(recordId, data1); break;
				case 4134: rec = new FontRecord(recordId, data1); break;
				case 4174: rec = new NumberFormatRecord(recordId, data1); break;
				case 4126: rec = new TextFormatRecord(recordId, data1); break;
				case 4128: rec = new AxisTickRecord(recordId, data1); break;
				case 4122: rec = new GroupingRecord(recordId, data1); break;
				case 4119: rec = new BarOverlapRecord(recordId, data1); break;
				case 4120: rec = new ExplosionRecord(recordId, data1); break;
				case 4121: rec = new PieGroupRecord(recordId, data1); break;
				case 4158: rec = new RadarRecord(recordId, data1); break;
				case 4123: rec = new BubbleRecord(recordId, data1); break;
				case 4159: rec = new ScatterRecord(recordId, data1); break;
				case 4157: rec = new BarGroupRecord(recordId, data1); break;
				case 4124: rec = new AxisPlacementRecord(recordId, data1); break;
				case 4108: rec = new BlankRecord(recordId, data1); break;
				case 4129: rec = new GroupIndexRecord(recordId, data1); break;


				default:
					// Unlisted ids above 0x1000 become EncodedRecord and the rest become
					// BiffRecord2. For example, 4300 gives an EncodedRecord and 300 gives a
					// BiffRecord2, while 4200 is listed above and gives null.
					if (recordId > 0x1000)
					{
						rec = new EncodedRecord(recordId, data1);
					}
					else
					{
						rec = new BiffRecord2(recordId, data1);
					}
					break;
			}

			// The next header is loaded before the record is returned, so its id decides whether
			// more records belong to this one.
			if (!HasNextRecord)
			{
				stream.WriteStreamData(writeState.Data, writeState.Len);
				int val = writeState.Id;
				switch (val)
				{
					case 60/*biffContinue*/:
					case 1084:
					case 2066:
					case 2165:
					case 2175:
					case 2207:
						// The continuation payloads are appended to rec before it is returned,
						// leaving writeState on the first non-continuation header.
						ReadContinuedRecords(rec);
						break;

					// A 566 record must directly follow a FormulaRecord. A nested read consumes
					// it, and its result, cast to RangeShiftRecord, is attached through DataTable.
					// Any other preceding record raises ErrExcelInvalid.
					case 566/*biffTable*/:
						FormulaRecord formula1 = rec as FormulaRecord;
						if (formula1 != null)
						{
							formula1.DataTable((RangeShiftRecord)AddFormat(fix));
						}
						else ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid);

						break;

					// Ids 33 and 545 are handled the same way. The nested read's result is cast to
					// ArrayFormulaRecord and attached to the preceding FormulaRecord through
					// ArrayFormula, and anything else before it raises ErrExcelInvalid.
					case 33:
					case 545/*biffArray*/:
						FormulaRecord formula2 = rec as FormulaRecord;
						if (formula2 != null)
						{
							formula2.ArrayFormula((ArrayFormulaRecord)AddFormat(fix));
						}
						else ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid);

						break;

					// A 2048 header following a HyperLinkReader is read at once and stored as its
					// Tooltip. If anything else precedes it, ErrExcelInvalid is raised.
					case 2048:
						HyperLinkReader web1 = rec as HyperLinkReader;
						if (web1 != null)
						{
							web1.Tooltip = (HLinkTooltipRecord)AddFormat(fix);
						}
						else ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid);

						break;

					// The 519 record is not read here; only the record before it is checked to be
					// one of the four formula types. Its header stays in writeState for the next
					// call to consume.
					case 519/*biffString*/:
						if (!(rec is FormulaRecord || rec is SharedFormulaRecord || rec is ArrayFormulaRecord || rec is RangeShiftRecord)) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid);
						break;

					default:
						break;
				}


			}
			else
			{
				// With id 10 in writeState, none of the follow-up cases above apply, and the next
				// call builds an EofRecord from an empty payload.
				writeState.Id = 10;
				writeState.Size = 0;
			}
			return rec;
		}




		#endregion

	}
}
