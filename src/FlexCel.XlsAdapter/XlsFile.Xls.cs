using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FlexCel.Core;
using XlsRecords;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// Reads the Workbook stream of an .xls file (BIFF8 in an OLE compound file, through CompoundFileStream and BiffRecordReader; the globals
	/// load in a WorkbookModel, each sheet's records in a ChartBuildContext): sheets, names, cell values and formulas, formats, fonts, merged cells, column widths and row heights, and the drawings (Escher records of MSODRAWINGGROUP and MSODRAWING) for the pictures and comments.
	/// </summary>
	public partial class XlsFile
	{
		/// <summary>
		/// Opens an .xls stream: properties, globals, formats and sheet list first, then each
		/// sheet's records. Virtual mode may skip sheets.
		/// </summary>
		private void OpenXls(Stream aStream)
		{
			using (CompoundFileStream cfb = new CompoundFileStream(aStream))
			{
				NewFile(0);
				if (cfb.OpenStream("\u0005SummaryInformation", true))
				{
					PropertySetReader summary = new PropertySetReader();
					summary.Read(cfb);
					foreach (TPropertyId id in Enum.GetValues(typeof(TPropertyId)))
					{
						object v = summary.GetValue((uint)id);
						if (v != null && id != TPropertyId.None) FProperties[id] = v;
					}
				}
				// Without a Workbook stream, the data is read from Book.
				if (!cfb.OpenStream("Workbook", true)) cfb.OpenStream("Book");

				WorkbookModel globals = new WorkbookModel(this);
				globals.CreateXfTable();
				BiffRecordReader reader = new BiffRecordReader(cfb, globals.GetXfTable(), globals.GetSharedStrings(), globals.GetFonts(), globals.get_Borders(), globals.FillPatterns(),
					new PasswordHolder(Protection), XlsBiffVersion, globals.GetNames(), VirtualMode ? new VirtualCellReader(this, new SheetHost(globals)) : null, globals.FormulaOptions);
				reader.FinishSheet();
				globals.ReadRecords(reader, reader.AddFormat(true) as BofRecord);
				FDates1904 = globals.Date1904;
				DrawingParts drawings = new DrawingParts();
				ShapeContainer drawingGroup = null;
				// The drawings filled from the drawing group are passed to every sheet, whose
				// pictures are looked up in its BLIP store.
				for (int i = 0; i < globals.GetOtherRecords().Count; i++)
					if (globals.GetOtherRecords()[i] is MsoDrawingGroupRecord) drawingGroup = ReadEscher(drawingGroup, drawings, new WorksheetParts(), (MsoDrawingGroupRecord)globals.GetOtherRecords()[i]);

				CellFormatList cellXfs = globals.GetCellFormats();
				FFormats = new List<TFlxFormat>();
				FFonts.Clear();
				// FFormats[i] is the cell XF i, so the XF of a cell is its format index.
				for (int i = 0; i < cellXfs.Count; i++)
				{
					FFormats.Add(cellXfs[i].ToFormat(globals.GetStyles(), globals.GetFonts(), globals.GetFormatTable(), globals.get_Borders(), globals.FillPatterns()));
					AddFont(FFormats[i].Font);
				}
				SheetNameList sheets = globals.GetSheetStore().GetBoundSheets();
				for (int i = 0; i < sheets.Count; i++)
				{
					TSheet sheet = NewSheet(i + 1);
					sheet.Name = sheets[i].SheetName;
					sheet.Visible = sheets.GetSheetVisibility(i);
					FSheets.Add(sheet);
				}
				// Names are read after every sheet exists, since they and the extern sheet list
				// refer to sheets by name or 1-based index.
				ReadXlsNames(globals);
				if (reader.virtualReader != null) reader.virtualReader.StartReading();
				for (int i = 0; i < sheets.Count; i++)
				{
					if (SkipVirtualSheet(reader.virtualReader, i + 1)) continue;
					reader.SeekToSheetPart(i, globals);
					reader.FinishSheet();
					ReadXlsSheet(reader, globals, i + 1, drawings);
					EndVirtualSheet(reader.virtualReader, i + 1);
				}
			}
			// With no sheets the active sheet is 0; otherwise it is the first sheet.
			FActiveSheet = FSheets.Count > 0 ? 1 : 0;
		}

		/// <summary>
		/// The sheet lists (EXTERNSHEET) and the names (NAME) of the file, in the order the formulas' tokens number them; the names' formulas as text.
		/// </summary>
		private void ReadXlsNames(WorkbookModel globals)
		{
			ExternSheetTable refs = globals.GetExternSheets();
			for (int i = 0; i < refs.Count; i++)
			{
				string sheets = refs.GetSheetName(i, globals, false);
				int first, last;
				bool external, self;
				string file;
				refs.GetXtiInfo(i, out first, out last, out external, out file);
				if (!external && first == 0xFFFE || refs.IsAddInSheet(i)) GetAndCreateLocalSheet(string.Empty, true, true, out self, out first); //the names of the workbook, not of a sheet; the add-in's, as AddExternalFunctionName
				else GetAndCreateLocalSheet(sheets.Substring(1, sheets.Length - 3).Replace("''", "'"), true);
			}
			NamedRangeList names = globals.GetNamedRanges();
			int index;
			// All names are registered before any formula is converted, so a name's formula can
			// refer to a name that comes later in the list.
			for (int i = 0; i < names.Count; i++)
				if (names[i].get_IsProcedure()) AddFunctionName(names[i].get_Name(), false, out index); else AddUnknownName(names[i].get_Name(), names[i].SheetIndex + 1);
			ChartFormatting access = new ChartFormatting(this, new ChartBuildContext(globals, null, 0));
			for (int i = 0; i < names.Count; i++)
				if (names[i].get_HasFormula() && !names[i].get_IsProcedure())
					SetNamedRange(new TXlsNamedRange(names[i].get_Name(), names[i].SheetIndex + 1, 0, "=" + FormulaConverter.ToFormulaString(names[i].Formula, 0, 0, access, globals, FlxConsts.Max_FormulaStringConstant, false)));
		}

		/// <summary>
		/// Each record of the sheet's stream goes through its own Accept into the sheet's cells, rows, columns and merged cells;
		/// the sheet takes its values (formulas as text and last result), formats and sizes from there.
		/// </summary>
		private void ReadXlsSheet(BiffRecordReader reader, WorkbookModel globals, int sheetIndex, DrawingParts drawings)
		{
			WorksheetParts sheetParts = new WorksheetParts(sheetIndex - 1, null, null, null, new AnchoredObjectList(), new ShapeList(), new ControlList(), new TitleObjectList(), new RadioGroupManager(), new ShapeIndex());
			ShapeContainer drawing = null;
			TSheet sheet = FSheets[sheetIndex - 1];
			// A flags value that gives 2 after >> 8 marks a chart sheet, which is read into a
			// ChartContextState.
			bool chartSheet = globals.GetSheetStore().GetBoundSheets()[sheetIndex - 1].OptionFlags >> 8 == 2;
			ChartBuildContext cells = chartSheet ? new ChartContextState(globals, null, sheetIndex) : new ChartBuildContext(globals, null, sheetIndex);
			ChartFormatting access = new ChartFormatting(this, cells);
			cells.Cells.Sheet = access;
			if (chartSheet) sheet.Chart = (ChartContextState)cells;
			SheetEntry entry = new SheetEntry();
			// A sheet's part must begin with a BOF.
			if (reader.writeState.Id != 0x809) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
			// The sheet's own BOF brings depth to 1 and an embedded chart's BOF brings it to 2.
			// Each EOF (0x0A) takes one off after its record is handled, and the loop ends back at
			// 0.
			int depth = 0;
			ChartContextState chart = null;
			do
			{
				// The id is taken before AddFormat moves on, so it is the id of the record
				// returned in rec.
				int recordId = reader.writeState.Id;
				int row;
				BiffRecord rec = reader.AddFormat(out row, true);
				if (recordId == 0x809) depth++; //a chart inside the sheet goes from its own BOF to its EOF.
				// Without a drawing whose last record is client data, EmbeddedChart returns null
				// and the chart's records are skipped.
				if (depth == 2 && recordId == 0x809) chart = EmbeddedChart(drawing, sheet, globals, sheetIndex);
				if (depth == 2 && rec != null && chart != null) rec.Accept(chart, row, reader, ref entry);
				if (depth == 1 && rec != null) rec.Accept(cells, row, reader, ref entry);
				if (depth == 1 && rec is MsoDrawingRecord) drawing = ReadEscher(drawing, drawings, sheetParts, (MsoDrawingRecord)rec);
				if (depth == 1 && rec is HyperLinkReader) sheet.HyperLinks.Add((HyperLinkReader)rec);
				if (depth == 1 && rec is CondFmtRecord) //the CONDFMT record and the CF records after it
				{
					ConditionalFormatGroup conditionalFormat = new ConditionalFormatGroup();
					conditionalFormat.ReadRecord(reader, (CondFmtRecord)rec);
					conditionalFormat.AddRulesToRows(access);
					sheet.ConditionalFormats = access;
				}
				WrapKind client = default(WrapKind);
				if (depth == 1 && drawing != null && (rec is ObjectRecordList || rec is TxoRecord) && drawing.TryReadNext(ref client)) //the OBJ or TXO of the shape the drawing record ends with
					drawing.ApplyProperties(rec is TxoRecord ? (ShapeProperties)rec : new DrawingObjectInfo((ObjectRecordList)rec), false);
				if (recordId == 0x0A) depth--;
			}
			while (depth > 0 && (reader.virtualReader == null || !reader.virtualReader.get_ShouldSkipSheet()));

			for (int c = 0; c <= FlxConsts.Max_Columns; c++)
				if (cells.Columns[c] != null) sheet.ColWidths[c + 1] = cells.GetColWidth(c, true);
			for (int i = 0; i < cells.MergedCells.GetMergeCount(); i++)
			{
				TXlsCellRange m = cells.MergedCells.GetMergedRange(i);
				sheet.MergedCells.Add(new TXlsCellRange(m.Top + 1, m.Left + 1, m.Bottom + 1, m.Right + 1));
			}
			ReadRowHeights(sheet, cells);
			if (drawing != null) ReadPictures(sheet, drawings, sheetParts);
			cells.Comments.ReloadEverything(new DrawingManager(drawings, sheetParts), cells, true, null);
			for (int r = 0; r < cells.Comments.Count; r++)
				for (int c = 0; cells.Comments.HasShapes(r) && c < cells.Comments[r].Count; c++)
					SetComment(sheet, r + 1, cells.Comments[r][c].Column + 1, cells.Comments[r][c].GetText());
			for (int r = 0; r < cells.Cells.Count; r++)
			{
				CellRow<CellRecord> rowCells = cells.Cells[r];
				for (int c = 0; c < rowCells.Count; c++)
				{
					object value = rowCells[c].GetValue(access);
					value = OwnFonts(value);
					FormulaRecord f = rowCells[c] as FormulaRecord;
					ulong arrayKey;
					// Formulas are converted at their own row and column, so relative references
					// resolve.
					if (f != null && !f.TryGetSharedFormulaKey(out arrayKey)) value = new TFormula("=" + FormulaConverter.ToFormulaString(f.Formula, r, f.Column, access, globals, FlxConsts.Max_FormulaStringConstant, false), f.Value);
					// A negative XF falls back to format 0.
					SetCellValue(sheetIndex, r + 1, rowCells[c].Column + 1, value, Math.Max(0, rowCells[c].XF));
				}
			}
		}

		/// <summary>The chart substream after the OBJ of a chart shape: read into a ChartContextState that the shape's client data writes back after its OBJ.</summary>
		private static ChartContextState EmbeddedChart(ShapeContainer drawing, TSheet sheet, WorkbookModel globals, int sheetIndex)
		{
			EscherRecord last = drawing;
			while (last is ShapeContainer && ((ShapeContainer)last).GetChildren().Count > 0) last = ((ShapeContainer)last).LastChild();
			ObjectRecord2 client = last as ObjectRecord2;
			if (client == null) return null;
			client.Chart = new ChartContextState(globals, null, sheetIndex);
			sheet.XlsCharts.Add(client.GetShapeRecord());
			return client.Chart;
		}

		/// <summary>
		/// Reads the Escher records of a drawing group (MSODRAWINGGROUP) or of a sheet's drawing (MSODRAWING) record into their containers; each record
		/// goes on where the one before it left off. Returns the outermost container, made by the first record.
		/// </summary>
		private static ShapeContainer ReadEscher(ShapeContainer root, DrawingParts drawings, WorksheetParts sheetParts, BiffRecord2 data)
		{
			int pos = 0;
			// The outermost container's header is taken from the start of the first record. Later
			// records go on into the same root.
			if (root == null)
			{
				RecordHeader2 header = new RecordHeader2();
				ByteBufferHelper.CopyRecordChain(ref data, ref pos, header.get_Data());
				root = new ShapeContainer(header, drawings, sheetParts, null);
			}
			root.ReadRecord(ref data, ref pos, false, false);
			for (data = data.fNextRecord; data != null; data = data.fNextRecord) //its CONTINUE records
			{
				// Each CONTINUE record's data starts at its own offset 0.
				pos = 0;
				root.ReadRecord(ref data, ref pos, false, false);
			}
			return root;
		}

		/// <summary>The pictures of a sheet's drawing: each shape that points (pib) at a picture of the BLIP store, at its client anchor.</summary>
		private void ReadPictures(TSheet sheet, DrawingParts drawings, WorksheetParts sheetParts)
		{
			if (sheetParts.formatInfo == null || drawings.chartDrawing == null) return;
			ObjectList2 shapes = sheetParts.formatInfo.GetChildren();
			for (int i = 0; i < shapes.Count; i++)
			{
				ShapeContainer shape = shapes[i] as ShapeContainer;
				EscherReader options = shape == null ? null : shape.GetChild<EscherReader>();
				ClientAnchorRecord2 anchor = shape == null ? null : shape.GetChild<ClientAnchorRecord2>();
				if (options == null || anchor == null) continue;
				long blip = options.ShapeOptions.AsLong(TShapeOption.pib, 0);
				// pib counts from 1 in the BLIP store; 0 or a value past its end has no picture.
				if (blip < 1 || blip > drawings.chartDrawing.get_Count()) continue;
				TShapeProperties p = new TShapeProperties();
				p.ShapeOptions = options.ShapeOptions;
				p.ShapeName = options.ShapeName;
				p.ObjectType = TObjectType.Picture;
				p.ShapeType = TShapeType.PictureFrame;
				TClientAnchor a = anchor.ToClientAnchor();
				// Rows and columns in the file count from 0, and the sheet's count from 1.
				p.Anchor = new TClientAnchor(a.AnchorType, a.Row1 + 1, a.Dy1, a.Col1 + 1, a.Dx1, a.Row2 + 1, a.Dy2, a.Col2 + 1, a.Dx2);
				MemoryStream image = new MemoryStream();
				TXlsImgType imageType = TXlsImgType.Unknown;
				((BlipRecord)drawings.chartDrawing.GetChildren()[(int)blip - 1]).WriteImage(image, ref imageType);
				// Jpeg keeps ".jpg"; other types take their lowercased name, such as ".png". Only
				// .png, .jpg and .jpeg are written back by SaveXls.
				FImages[p] = new object[] { image.ToArray(), imageType == TXlsImgType.Jpeg ? ".jpg" : "." + imageType.ToString().ToLowerInvariant() };
				sheet.Objects.Add(p);
			}
		}

		#region Write
		/// <summary>
		/// Writes the workbook as BIFF8: the globals through WorkbookModel, each sheet through its records, into the Workbook stream of a
		/// compound file that CompoundFileStream writes (and encrypts). They go to a RecordWriter first, to number the shared strings and
		/// the formats the sheets use and to know where the sheets start.
		/// </summary>
		private void SaveXls(Stream aStream)
		{
			SharedStringTable sst = new SharedStringTable();
			ChartBuildContext[] cells = new ChartBuildContext[FSheets.Count];
			DrawingParts drawings = new DrawingParts();
			ShapeContainer drawingGroup = new ShapeContainer(new RecordHeader2(0xF, (int)ErrorCode.ESCHERDGGCONTAINER, 0), drawings, new WorksheetParts(), null);
			drawingGroup.GetChildren().Add(new DrawingGroupIdTable(drawings, new WorksheetParts(), drawingGroup));
			ShapeContainer[] sheetDrawings = new ShapeContainer[FSheets.Count];
			FontList fonts = FormatsModel().GetFonts();
			for (int i = 0; i < FSheets.Count; i++)
			{
				cells[i] = CreateCells(i + 1, sst, fonts);
				sheetDrawings[i] = CreateXlsDrawing(FSheets[i], cells[i], drawings);
			}
			// An empty or null password writes the file without encryption.
			Rc4Encryption rc4 = string.IsNullOrEmpty(Protection.OpenPassword) ? null : new Rc4Encryption(Protection.OpenPassword, false);
			long[] sheetPos = new long[FSheets.Count];
			// The sheet positions are not known yet, so these globals go to a RecordWriter only to
			// measure where each sheet starts. The positions hold only if the globals built again
			// with the real positions come out the same length. Nothing added to XlsGlobals may
			// change size with sheetPos, and the drawing group must be added both times.
			WorkbookModel model = XlsGlobals(sst, sheetPos);
			for (int i = 0; i < FSheets.Count; i++) //the cells' tokens are parsed once: the second globals number the add-in names alike
				for (int r = 0; r < cells[i].Cells.Count; r++)
					for (int c = 0; c < cells[i].Cells[r].Count; c++)
						if (cells[i].Cells[r][c] is FormulaRecord) PointAtAddInNames(((FormulaRecord)cells[i].Cells[r][c]).Formula, model.GetExternSheets());
			AddDrawingGroup(model, drawingGroup, Array.Exists(sheetDrawings, d => d != null));
			RecordWriteContext context = new RecordWriteContext(this, model.get_Borders(), model, TXlsBiffVersion.Excel2007, TExcelFileErrorActions.None);
			RecordWriter w = new RecordWriter();
			// The measuring writer gets the same encryption as the file, so the measured positions
			// match what is written.
			w.GetEncryption().passwordStore = rc4;
			model.Write(w, context);
			for (int i = 0; i < FSheets.Count; i++)
			{
				sheetPos[i] = w.Position;
				WriteXlsSheet(w, context, FSheets[i], cells[i], sheetDrawings[i]);
			}
			// The globals are built again with the measured positions and written for real; the
			// sheets follow in the same order they were measured in.
			model = XlsGlobals(sst, sheetPos);
			AddDrawingGroup(model, drawingGroup, Array.Exists(sheetDrawings, d => d != null));
			context = new RecordWriteContext(this, model.get_Borders(), model, TXlsBiffVersion.Excel2007, TExcelFileErrorActions.None);
			using (CompoundFileStream cfb = new CompoundFileStream(new MemoryStream(EmptyCompoundFile("Workbook"))))
			{
				cfb.RemoveStreams(aStream, "Workbook", new string[0]);
				cfb.GetEncryption().passwordStore = rc4;
				model.Write(cfb, context);
				for (int i = 0; i < FSheets.Count; i++) WriteXlsSheet(cfb, context, FSheets[i], cells[i], sheetDrawings[i]);
			}
		}

		/// <summary>The globals of the file: the cell formats with their fonts and number formats, the names and the sheets formulas point to, the sheets at their positions, the shared strings.</summary>
		private WorkbookModel XlsGlobals(SharedStringTable sst, long[] sheetPos)
		{
			WorkbookModel Result = FormatsModel();
			Support.IIndexedItems definedNames = GetNamedRangeList();
			for (int i = 0; i < definedNames.GetCount(); i++)
			{
				string function;
				bool isFunction, isInvalid;
				Support.ParsedTokens tokens = GetNameTokens(i + 1, out function, out isFunction, out isInvalid);
				// Names go in the order of GetNamedRangeList, so the 1-based name index in the
				// tokens and the index i used below point at the same name.
				if (isFunction) Result.GetNamedRanges().Add(NameRecord.CreateNamedWithError(definedNames.GetNameAt(i), false));
				else if (tokens == null) Result.GetNamedRanges().Add(NameRecord.CreateNamed(definedNames.GetNameAt(i), definedNames.GetItemAt(i)));
				else Result.GetNamedRanges().Add(new NameRecord(0x18, tokens, 0, definedNames.GetNameAt(i), null, definedNames.GetItemAt(i), null, null, null, null, null));
			}
			for (int i = 0; i < ExternSheetCount(); i++)
			{
				int first, last;
				bool external;
				string file;
				GetXlsTokenReferenceParts(i, out first, out last, out external, out file);
				string[] names = GetExternalSheetNames(i);
				if (names != null) Result.GetExternSheets().GetOrAddExternalSheet(file, names[0], names[names.Length - 1]);
				else Result.GetExternSheets().AddSheet(FSheets.Count, first, last);
			}
			int sheetRef, nameIndex;
			for (int i = 0; i < definedNames.GetCount(); i++) //the add-in functions in the order of the names, after the sheet lists the tokens number
				if (Result.GetNamedRanges()[i].get_IsProcedure() && IsAddInFunction(definedNames.GetNameAt(i))) Result.GetExternSheets().FindOrAddNameRef(definedNames.GetNameAt(i), out sheetRef, out nameIndex);
			for (int i = 0; i < definedNames.GetCount(); i++) PointAtAddInNames(Result.GetNamedRanges()[i].Formula, Result.GetExternSheets());
			Result.Date1904 = FDates1904;
			// 0x200 >> 8 is 2, the value ReadXlsSheet takes as a chart sheet.
			for (int i = 0; i < FSheets.Count; i++) Result.AddSheetRecord(i + 1, new SheetInfo(sheetPos[i], FSheets[i].Chart != null ? 0x200 : 0, FSheets[i].Name));
			for (int i = 0; i < FSheets.Count; i++) Result.SetSheetVisibility(i, FSheets[i].Visible);
			Result.SharedStrings = sst;
			return Result;
		}

		/// <summary>An Analysis ToolPak function that XlsFile registers itself (EDATE...), not a function of the workbook.</summary>
		private bool IsAddInFunction(string function)
		{
			Support.UdfRegistration udf = function == null ? null : FindUdf(function);
			return udf != null && udf.Location == Support.TUserDefinedFunctionLocation.External;
		}

		/// <summary>
		/// The tokens calling an add-in function point at its EXTERNNAME of the add-in SUPBOOK, through that book's EXTERNSHEET entry, as Excel writes
		/// them: other readers take an internal function NAME for a macro. Other names, and functions of the workbook, keep their NAME.
		/// </summary>
		private void PointAtAddInNames(Support.ParsedTokens tokens, ExternSheetTable refs)
		{
			for (int i = 0; i < tokens.Count; i++)
			{
				Support.SheetNamedReference n = tokens.ItemAt(i) as Support.SheetNamedReference;
				string function;
				bool isFunction, isInvalid;
				if (n == null) continue;
				GetNameTokens(n.NameIndex, out function, out isFunction, out isInvalid);
				if (!IsAddInFunction(function)) continue;
				refs.FindOrAddNameRef(function, out n.SheetIndex, out n.NameIndex);
				// FindOrAddNameRef gives a 0-based index, and tokens count names from 1: the first
				// EXTERNNAME is written as 1.
				n.NameIndex++;
			}
		}

		/// <summary>
		/// The drawing of a sheet with comments or pictures: its patriarch group, a shape for each picture (AddXlsPicture) and, for each comment, the shape
		/// that CommentShape adds through the DrawingManager (OBJ and TXO in its client data) with the NOTE record in the sheet's comment list. Null when the sheet has neither.
		/// </summary>
		private ShapeContainer CreateXlsDrawing(TSheet sheet, ChartBuildContext cells, DrawingParts drawings)
		{
			// Pictures without an anchor or image, or whose extension BlipType gives 0 for, are
			// left out.
			List<TShapeProperties> pictures = sheet.Objects.FindAll(o => o.Anchor != null && FImages.ContainsKey(o) && BlipType((string)FImages[o][1]) > 0);
			if (sheet.Comments.Count == 0 && pictures.Count == 0 && sheet.XlsCharts.Count == 0) return null;
			WorksheetParts sheetParts = new WorksheetParts(FSheets.IndexOf(sheet), null, null, null, new AnchoredObjectList(), new ShapeList(), new ControlList(), new TitleObjectList(), new RadioGroupManager(), new ShapeIndex());
			ShapeContainer Result = new ShapeContainer(new RecordHeader2(0xF, (int)ErrorCode.ESCHERDGCONTAINER, 0), drawings, sheetParts, null);
			int drawingId;
			long firstShapeId;
			// Each sheet's drawing takes its own drawing id and range of shape ids from the group.
			drawings.drawingLayout.AllocateId(out drawingId, out firstShapeId);
			Result.GetChildren().Add(new DrawingGroupRecord(0, drawingId, firstShapeId, drawings, sheetParts, Result));
			ActiveShapeHolder patriarch = new ActiveShapeHolder(new RecordHeader2(0xF, (int)ErrorCode.ESCHERSPGRCONTAINER, 0), drawings, sheetParts, Result);
			Result.GetChildren().Add(patriarch);
			RowShapeContainer group = new RowShapeContainer(new RecordHeader2(0xF, (int)ErrorCode.ESCHERSPCONTAINER, 0), drawings, sheetParts, patriarch);
			patriarch.GetChildren().Add(group);
			group.GetChildren().Add(new GenericShapeRecord(new RecordHeader2(1, (int)ErrorCode.ESCHERSPGR, 16), drawings, sheetParts, group));
			group.GetChildren().Add(new DrawingShape(2, sheetParts.drawingInfo.AddImageReference(), drawings, sheetParts, group, true, false, true, false, false));
			for (int i = 0; i < pictures.Count; i++) AddXlsPicture(pictures[i], i + 1, drawings, sheetParts, patriarch, cells);
			int objectId = pictures.Count;
			foreach (ShapeContainer chart in sheet.XlsCharts)
			{
				chart.GetChild<DrawingShape>().ShapeId = sheetParts.drawingInfo.AddImageReference();
				ObjectRecord2 client = chart.GetChild<ObjectRecord2>();
				((DrawingObjectInfo)client.ObjectData).Obj.SetObjectId(++objectId); //after the pictures' OBJ ids; the comments take theirs after these
				sheetParts.plotInfo.Add(client);
				patriarch.GetChildren().Add(chart);
			}
			DrawingManager manager = new DrawingManager(drawings, sheetParts);
			foreach (KeyValuePair<int, SortedDictionary<int, TRichString>> row in sheet.Comments)
				foreach (KeyValuePair<int, TRichString> c in row.Value)
				{
					TImageProperties box = new TImageProperties();
					// The box runs from two rows above to two rows below the cell and two columns
					// across. A comment at row 5, column 3 gets rows 3 to 7 and columns 3 to 5;
					// row 1 stops at 0.
					box.Anchor = new TClientAnchor(TFlxAnchorType.DontMoveAndDontResize, Math.Max(0, row.Key - 2), 0, c.Key, 0, row.Key + 2, 0, c.Key + 2, 0);
					cells.Comments.AddNewShape(row.Key - 1, c.Key - 1, c.Value, string.Empty, manager, box, this, cells, false);
				}
			return Result;
		}

		/// <summary>The BLIP type of a picture by its extension (the Escher record type is 0xF018 on), 0 for one the BLIP store does not take here.</summary>
		private static int BlipType(string ext)
		{
			return ext == ".png" ? 6 : ext == ".jpg" || ext == ".jpeg" ? 5 : 0;
		}

		/// <summary>
		/// A picture in the sheet's drawing: its image in a BlipRecord of the BLIP store (made with the drawing group's first picture), and a shape
		/// (picture frame) whose properties point (pib) at it, with its client anchor and an OBJ record of a picture.
		/// </summary>
		private void AddXlsPicture(TShapeProperties picture, int objectId, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer patriarch, ChartBuildContext cells)
		{
			if (drawings.chartDrawing == null) drawings.drawingLayout.GetContainer().GetChildren().Add(new BlipStoreContainer(new RecordHeader2(0xF, (int)ErrorCode.ESCHERBSTORECONTAINER, 0), drawings, new WorksheetParts(), drawings.drawingLayout.GetContainer()));
			byte[] data = (byte[])FImages[picture][0];
			int type = BlipType((string)FImages[picture][1]);
			MemoryStream image = new MemoryStream();
			// Each picture gets a new random uid, so the same image added twice takes two store
			// entries. The uid goes first because the 16 bytes copied into the BSE are read from
			// the start of this buffer.
			image.Write(Guid.NewGuid().ToByteArray(), 0, 16);
			image.WriteByte(0xFF);
			image.Write(data, 0, data.Length);
			image.Position = 0;
			byte[] bse = new byte[36];
			bse[0] = bse[1] = (byte)type;
			Array.Copy(image.GetBuffer(), 0, bse, 2, 16);
			ByteBufferHelper.WriteUInt16(bse, 18, 0xFF);
			ByteBufferHelper.WriteUInt32(bse, 20, 8 + image.Length);
			// The BSE body is 36 bytes and is followed by the image record with its 8-byte header.
			// For a 1000-byte PNG, image.Length is 16 + 1 + 1000 = 1017, the size at offset 20 is
			// 1025, this record's length is 1061, and the image record's type is 0xF018 + 6 =
			// 0xF01E.
			BlipRecord blip = new BlipRecord(new RecordHeader2((type << 4) | 2, (int)ErrorCode.ESCHERBSE, 36 + 8 + image.Length), drawings, new WorksheetParts(), drawings.chartDrawing);
			blip.LoadImageData(bse, new RecordHeader2(type == 6 ? 0x6E0 : 0x46A, 0xF018 + type, image.Length), image);
			blip.IncrementUsage();
			drawings.chartDrawing.GetChildren().Add(blip);
			// The store's instance holds its BLIP count and is kept in step after each add.
			drawings.chartDrawing.Instance = (drawings.chartDrawing.get_Count() << 4) | 0xF;

			RowShapeContainer shape = new RowShapeContainer(new RecordHeader2(0xF, (int)ErrorCode.ESCHERSPCONTAINER, 0), drawings, sheetParts, patriarch);
			patriarch.GetChildren().Add(shape);
			shape.GetChildren().Add(new DrawingShape(((int)TShapeType.PictureFrame << 4) | 2, sheetParts.drawingInfo.AddImageReference(), drawings, sheetParts, shape, false, false, false, true, true));
			byte[] name = Encoding.Unicode.GetBytes((picture.ShapeName ?? "Picture " + objectId) + "\0");
			// Two fixed 6-byte entries come first, then the name's bytes as the complex data of
			// wzName. Its value is their length: "Picture 1\0" is 20 bytes, so properties is 32.
			// The instance 2 in the header is the count of these two entries.
			byte[] properties = new byte[12 + name.Length];
			ByteBufferHelper.WriteUInt16(properties, 0, 0x4000 | (int)TShapeOption.pib);
			// pib is the store's count after the add, that is, the 1-based index of this picture's
			// BLIP. ReadPictures takes it back as blip - 1.
			ByteBufferHelper.WriteUInt32(properties, 2, drawings.chartDrawing.get_Count());
			ByteBufferHelper.WriteUInt16(properties, 6, 0x8000 | (int)TShapeOption.wzName);
			ByteBufferHelper.WriteUInt32(properties, 8, name.Length);
			name.CopyTo(properties, 12);
			EscherReader options = new EscherReader(new RecordHeader2((2 << 4) | 3, (int)ErrorCode.ESCHEROPT, properties.Length), drawings, sheetParts, shape);
			options.Data = properties;
			options.DataPosition = properties.Length;
			shape.GetChildren().Add(options);
			TClientAnchor a = picture.Anchor;
			// The reverse of the +1 made in ReadPictures.
			shape.GetChildren().Add(ClientAnchorRecord2.FromClientAnchor(new TClientAnchor(a.AnchorType, a.Row1 - 1, a.Dy1, a.Col1 - 1, a.Dx1, a.Row2 - 1, a.Dy2, a.Col2 - 1, a.Dx2), new RecordHeader2(0, (int)ErrorCode.ESCHERCLIENTANCHOR, 18), drawings, sheetParts, shape, cells));
			ObjectRecord2 client = new ObjectRecord2(new RecordHeader2(0, (int)ErrorCode.ESCHERCLIENTDATA, 0), drawings, sheetParts, shape);
			shape.GetChildren().Add(client);
			byte[] obj = DrawingManager.CommonObj(4 + 18 + 4, TObjectType.Picture, objectId, 0x6011);
			client.ApplyProperties(new DrawingObjectInfo(new ObjectRecordList(obj.Length, obj, null, null)), false);
		}

		/// <summary>The drawing group goes in the globals' MSODRAWINGGROUP records when a sheet has a drawing.</summary>
		private void AddDrawingGroup(WorkbookModel model, ShapeContainer drawingGroup, bool used)
		{
			if (!used) return;
			RecordWriter w = new RecordWriter();
			WriteEscher(w, new RecordWriteContext(this, model.get_Borders(), model, TXlsBiffVersion.Excel2007, TExcelFileErrorActions.None), drawingGroup, (int)TokenKind.MsoDrawingGroup);
			byte[] records = w.ToByteArray();
			// Each record in the writer's output is a 2-byte id, a 2-byte length and then its
			// data. A record of 8224 bytes at 0 puts the next one at 8228.
			for (int pos = 0; pos < records.Length; pos += 4 + ByteBufferHelper.ReadUInt16(records, pos + 2))
			{
				byte[] data = new byte[ByteBufferHelper.ReadUInt16(records, pos + 2)];
				Array.Copy(records, pos + 4, data, 0, data.Length);
				model.GetDrawingGroupRecord().AddRecord(null, new BiffRecord2(ByteBufferHelper.ReadUInt16(records, pos), data), false);
			}
		}

		/// <summary>Writes the Escher records of a drawing in BIFF records of recordId (and CONTINUE) that break after each client data, for its OBJ or TXO.</summary>
		private static void WriteEscher(IBinaryWriter w, RecordWriteContext context, ShapeContainer root, int recordId)
		{
			ShapeContext breaks = new ShapeContext(recordId, 0x3C, w.Position);
			int recordPos = 0, streamPos = 0, clientRecords = 0;
			// 8224 bytes is the most data a BIFF8 record holds. The Escher data breaks there and
			// after each client data, and 0x3C is CONTINUE.
			root.ShiftPosition(ref recordPos, ref streamPos, ref clientRecords, breaks, 8224, 8224);
			// A last break covers what is left after the final client data.
			if (recordPos > 0) breaks.Add(recordPos, false);
			root.WriteTo(w, context, breaks);
		}

		/// <summary>
		/// A chart sheet writes its own substream. A worksheet goes from BOF to EOF with its
		/// columns, dimensions, rows, cells, drawing, comments, window and merged cells.
		/// </summary>
		private static void WriteXlsSheet(IBinaryWriter w, RecordWriteContext context, TSheet sheet, ChartBuildContext cells, ShapeContainer drawing)
		{
			if (sheet.Chart != null)
			{
				sheet.Chart.WriteChart(w, context, true);
				return;
			}
			BofRecord.CreateBiff8((int)TSheetType.Worksheet).WriteTo(w, context, 0);
			ColumnFormatCollection columns = new ColumnFormatCollection(context.Workbook, false);
			// A width of 0 writes the column as hidden.
			foreach (KeyValuePair<int, int> c in sheet.ColWidths) columns[c.Key - 1] = new ColumnFormat(c.Value, 0, c.Value == 0 ? 1 : 0, true);
			columns.WriteColumnsInRange(w, context, null);
			byte[] dimensions = new byte[14];
			// The largest 1-based row and column are written as they are; the first row and column
			// stay 0. Cells up to row 10, column 3 give 10 and 3.
			foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in sheet.Rows)
				foreach (int c in r.Value.Keys)
				{
					ByteBufferHelper.WriteUInt32(dimensions, 4, Math.Max(r.Key, ByteBufferHelper.ReadUInt32(dimensions, 4)));
					ByteBufferHelper.WriteUInt16(dimensions, 10, Math.Max(c, ByteBufferHelper.ReadUInt16(dimensions, 10)));
				}
			new DimensionsRecord(0x200, dimensions).WriteTo(w, context, 0);
			for (int row = 0; row < cells.Cells.Rows().Count; row++)
				if (cells.Cells.Rows().HasRow(row)) cells.Cells.Rows()[row].WriteTo(w, context, row);
			cells.Cells.WriteRange(w, context, null);
			if (drawing != null) WriteEscher(w, context, drawing, 0xEC);
			cells.Comments.WriteRange(w, context, null);
			SheetBlock window = new SheetBlock();
			window.EnsureSheetOptions(TSheetType.Worksheet);
			window.WriteSheet(w, context, false);
			MergeCellsRecord merged = new MergeCellsRecord();
			foreach (TXlsCellRange m in sheet.MergedCells) merged.MergeCells(m.Top - 1, m.Left - 1, m.Bottom - 1, m.Right - 1);
			merged.WriteRecords(w, context);
			new EofRecord().WriteTo(w, context, 0);
		}

		/// <summary>A compound file with one empty stream, for CompoundFileStream to write the stream into: header, FAT in sector 0, directory in sector 1.</summary>
		private static byte[] EmptyCompoundFile(string streamName)
		{
			byte[] Result = new byte[512 * 3];
			BinaryWriter b = new BinaryWriter(new MemoryStream(Result), Encoding.Unicode);
			b.Write(0xE11AB1A1E011CFD0UL); b.Write(new byte[16]); b.Write((ushort)0x3E); b.Write((ushort)3); b.Write((ushort)0xFFFE); b.Write((ushort)9); b.Write((ushort)6);
			// One FAT sector and the directory at sector 1; no mini FAT and no DIFAT sectors (-2,
			// count 0).
			b.Write(new byte[10]); b.Write(1); b.Write(1); b.Write(0); b.Write(4096); b.Write(-2); b.Write(0); b.Write(-2); b.Write(0);
			// Entries 0 to 108 fill the header's 109 DIFAT slots, the first pointing at sector 0.
			// Entries 109 onward are sector 0 itself, the FAT: sector 0 is marked as a FAT sector
			// (-3), sector 1 ends a one-sector chain (-2), and the rest are free.
			for (int i = 0; i < 128 + 109; i++) b.Write(i == 0 ? 0 : i == 109 ? -3 : i == 110 ? -2 : -1);
			foreach (string name in new string[] { "Root Entry", streamName, string.Empty, string.Empty })
			{
				byte[] n = Encoding.Unicode.GetBytes(name);
				// Each directory entry is 64 + 2 + 1 + 1 + 4 + 4 + 4 + 36 + 4 + 4 + 4 = 128 bytes,
				// so the four entries fill sector 1. The name length counts the 2-byte terminator.
				b.Write(n); b.Write(new byte[64 - n.Length]); b.Write((ushort)(n.Length == 0 ? 0 : n.Length + 2)); b.Write((byte)(n.Length == 0 ? 0 : name == streamName ? 2 : 5));
				// The root's child is entry 1, the stream. The stream starts at -2 with size 0,
				// which means empty.
				b.Write((byte)1); b.Write(-1); b.Write(-1); b.Write(name == "Root Entry" ? 1 : -1); b.Write(new byte[36]); b.Write(n.Length == 0 ? 0 : -2); b.Write(0); b.Write(0);
			}
			return Result;
		}
		#endregion
	}
}
