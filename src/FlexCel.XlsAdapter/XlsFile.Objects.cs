using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using FlexCel.Core;
using Support;
using XlsRecords;
using ZipPackageWriter = XlsRecords.ZipPackageWriter;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// Shapes, images, charts and form controls of the sheets, as read from the drawings and ctrlProps parts of an xlsx file.
	/// </summary>
	public partial class XlsFile
	{
		private const string RelDrawing = RelNs + "/drawing";
		private const long EmusPerPixel = 9525;
		private const long EmusPerPoint = 12700;

		/// <summary>Data and file extension of the pictures.</summary>
		private Dictionary<TShapeProperties, object[]> FImages = new Dictionary<TShapeProperties, object[]>();

		/// <summary>The charts of the graphic frames, with their chart part as read.</summary>
		private Dictionary<TShapeProperties, XlsChart> FCharts = new Dictionary<TShapeProperties, XlsChart>();

		public override int ObjectCount { get { return Active.Objects.Count; } }

		/// <summary>The comment (note) of a cell of the active sheet, or null when it has none.</summary>
		internal TRichString GetComment(int row, int col)
		{
			SortedDictionary<int, TRichString> rowComments;
			TRichString Result;
			return Active.Comments.TryGetValue(row, out rowComments) && rowComments.TryGetValue(col, out Result) ? Result : null;
		}

		/// <summary>Sets the comment of a cell of the active sheet; null or an empty text removes it.</summary>
		internal void SetComment(int row, int col, TRichString text)
		{
			SetComment(Active, row, col, text);
		}

		private static void SetComment(TSheet sheet, int row, int col, TRichString text)
		{
			if (!sheet.Comments.ContainsKey(row)) sheet.Comments[row] = new SortedDictionary<int, TRichString>();
			if (text != null && text.Value.Length > 0) sheet.Comments[row][col] = text;
			else if (sheet.Comments[row].Remove(col) && sheet.Comments[row].Count == 0) sheet.Comments.Remove(row);
		}

		public override TShapeProperties GetObjectProperties(int objectIndex, bool GetShapeOptions)
		{
			if (objectIndex < 1 || objectIndex > Active.Objects.Count) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, objectIndex, Active.Objects.Count);
			return Active.Objects[objectIndex - 1];
		}

		public override byte[] GetImage(int objectIndex, string objectPath)
		{
			object[] image;
			return FImages.TryGetValue(GetObjectProperties(objectIndex, false), out image) ? (byte[])image[0] : null;
		}

		public override void SetImage(int objectIndex, byte[] data)
		{
			TShapeProperties o = GetObjectProperties(objectIndex, false);
			object[] image;
			string ext = data.Length > 3 && data[0] == 0x89 && data[1] == 'P' ? ".png" : data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8 ? ".jpg" : FImages.TryGetValue(o, out image) ? (string)image[1] : ".png";
			FImages[o] = new object[] { data, ext };
		}

		public override void DeleteObject(int objectIndex)
		{
			GetObjectProperties(objectIndex, false);
			RemoveObject(Active, objectIndex - 1);
		}

		/// <summary>Moves the objects anchored from row on or below by rowShift rows; when rowShift is below 0, removes those in the rows it takes away.</summary>
		private void ShiftObjects(TSheet sheet, int row, int rowShift)
		{
			for (int i = sheet.Objects.Count - 1; i >= 0; i--)
			{
				TClientAnchor a = sheet.Objects[i].Anchor;
				if (a == null || a.Row1 < row) continue;
				if (rowShift < 0 && a.Row1 < row - rowShift) { RemoveObject(sheet, i); continue; }
				a.Row2 += rowShift;
				a.Row1 += rowShift;
			}
		}

		private void RemoveObject(TSheet sheet, int i)
		{
			TShapeProperties o = sheet.Objects[i];
			sheet.Objects.RemoveAt(i);
			FImages.Remove(o);
			FCharts.Remove(o);
			FControls.Remove(o);
		}

		/// <summary>Copies the objects anchored inside rows [top, bottom] count times, each copy right below the one before, from destRow on.</summary>
		private void CopyObjects(TSheet sheet, int top, int bottom, int destRow, int count)
		{
			List<TShapeProperties> source = sheet.Objects.FindAll(o => o.Anchor != null && o.Anchor.Row1 >= top && o.Anchor.Row2 <= bottom);
			for (int k = 0; k < count; k++)
				foreach (TShapeProperties o in source)
				{
					TShapeProperties c = CopyObject(o);
					int offset = destRow + k * (bottom - top + 1) - top;
					c.Anchor.Row2 += offset;
					c.Anchor.Row1 += offset;
					sheet.Objects.Add(c);
				}
		}

		/// <summary>A copy of the object for a copied sheet, with its control data.</summary>
		private TShapeProperties CopyObject(TShapeProperties o)
		{
			TShapeProperties Result = o.Clone();
			TControlData c;
			if (FControls.TryGetValue(o, out c)) FControls[Result] = c;
			object[] image;
			if (FImages.TryGetValue(o, out image)) FImages[Result] = image;
			XlsChart chart;
			if (FCharts.TryGetValue(o, out chart)) FCharts[Result] = chart;
			return Result;
		}

		/// <summary>The anchors measure against the rows and columns of the sheet: it is the active one while its drawings are read.</summary>
		private void ReadDrawings(PackageReader pr, WorkbookReader rd, string sheetPart, TSheet sheet)
		{
			int active = FActiveSheet;
			FActiveSheet = FSheets.IndexOf(sheet) + 1;
			try
			{
				foreach (TextRun r in pr.GetRelationshipsOfType(sheetPart, RelDrawing))
				{
					string drawingPart = PackageUris.Combine(sheetPart, r.FontName);
					using (XmlReader xr = OpenXml(pr, drawingPart)) ReadDrawingXml(xr, sheet, pr, rd, drawingPart);
				}
			}
			finally
			{
				FActiveSheet = active;
			}
			ReadControls(pr, sheetPart, sheet);
		}

		/// <summary>Reads the cell anchored objects (twoCellAnchor) of a drawing part; TClientAnchor makes the offsets (in EMUs: whole pixels of a column, points of a row) the 1/1024 of a column and 1/255 of a row.</summary>
		private void ReadDrawingXml(XmlReader xr, TSheet sheet, PackageReader pr, WorkbookReader rd, string drawingPart)
		{
			TShapeProperties shape = null;
			int[] pos = new int[8]; // col, colOff, row, rowOff of "from", then of "to".
			int side = 0;
			TFlxAnchorType at = TFlxAnchorType.MoveAndResize;
			while (xr.Read())
			{
				if (xr.NodeType == XmlNodeType.EndElement && xr.LocalName == "twoCellAnchor" && shape != null)
				{
					shape.Anchor = new TClientAnchor(at, pos[2] + 1, FromEmus(pos[3], EmusPerPoint), pos[0] + 1, FromEmus(pos[1], EmusPerPixel),
						pos[6] + 1, FromEmus(pos[7], EmusPerPoint), pos[4] + 1, FromEmus(pos[5], EmusPerPixel), this);
					sheet.Objects.Add(shape);
					shape = null;
					continue;
				}
				if (xr.NodeType != XmlNodeType.Element) continue;
				switch (xr.LocalName)
				{
					case "twoCellAnchor":
						shape = new TShapeProperties();
						shape.ShapeOptions = new TShapeOptionList();
						string editAs = xr.GetAttribute("editAs");
						at = editAs == "absolute" ? TFlxAnchorType.DontMoveAndDontResize : editAs == "oneCell" ? TFlxAnchorType.MoveAndDontResize : TFlxAnchorType.MoveAndResize;
						break;
					case "from": side = 0; break;
					case "to": side = 4; break;
					case "col": pos[side] = ReadInt(xr); break;
					case "colOff": pos[side + 1] = ReadInt(xr); break;
					case "row": pos[side + 2] = ReadInt(xr); break;
					case "rowOff": pos[side + 3] = ReadInt(xr); break;
					case "pic": if (shape != null && shape.ShapeName == null) { shape.ObjectType = TObjectType.Picture; shape.ShapeType = TShapeType.PictureFrame; } break;
					case "chart":
						if (shape == null) break;
						shape.ObjectType = TObjectType.Chart;
						shape.ShapeType = TShapeType.HostControl; // as the Escher shape of a chart in an xls
						string chartId = xr.GetAttribute("id", RelNs);
						if (chartId == null) break;
						FCharts[shape] = new XlsChart(this, rd, PackageUris.Combine(drawingPart, pr.GetRelationship(drawingPart, chartId).FontName), FSheets.IndexOf(sheet) + 1);
						break;
					case "blip":
						string embed = xr.GetAttribute("embed", RelNs);
						if (shape == null || embed == null) break;
						string media = PackageUris.Combine(drawingPart, pr.GetRelationship(drawingPart, embed).FontName);
						using (Stream data = pr.GetPart(media).GetStream())
						using (MemoryStream ms = new MemoryStream())
						{
							data.CopyTo(ms);
							FImages[shape] = new object[] { ms.ToArray(), Path.GetExtension(media).ToLowerInvariant() };
						}
						break;
					case "custGeom":
						if (shape != null && !xr.IsEmptyElement) shape.SetExtensionData(CustomGeometryReader.Read(xr));
						break;
					case "cNvPr":
						if (shape == null || shape.ShapeName != null) break;
						shape.ShapeName = xr.GetAttribute("name");
						shape.Visible = !XmlBool(xr.GetAttribute("hidden"));
						break;
					case "clientData":
						if (shape != null && xr.GetAttribute("fPrintsWithSheet") != null) shape.Print = XmlBool(xr.GetAttribute("fPrintsWithSheet"));
						break;
				}
			}
		}

		private bool HasPictures(TSheet sheet)
		{
			return sheet.Objects.Exists(o => FImages.ContainsKey(o) || FCharts.ContainsKey(o));
		}

		/// <summary>The &lt;drawing&gt; of a sheet with pictures, at the end of the sheet part.</summary>
		private void WriteDrawingRef(XlsRecords.ZipPackageWriter zw, TSheet sheet)
		{
			if (!HasPictures(sheet)) return;
			zw.WriteStartElement("drawing");
			zw.WriteAttribute("r", "id", RelNs, "rIdDrawing1");
			zw.WriteEndElement();
		}

		/// <summary>Writes the pictures of the sheet as a drawing part with its images.</summary>
		private void WriteDrawings(ZipPackageWriter zw, string sheetPart, TSheet sheet, int sheetNumber)
		{
			int active = FActiveSheet;
			FActiveSheet = sheetNumber; // the anchors measure against its rows and columns
			try
			{
				WriteDrawingPart(zw, sheetPart, sheet, sheetNumber);
			}
			finally
			{
				FActiveSheet = active;
			}
		}

		private void WriteDrawingPart(ZipPackageWriter zw, string sheetPart, TSheet sheet, int sheetNumber)
		{
			PackageWriter pw = zw.Package;
			if (!HasPictures(sheet)) return;
			const string XdrNs = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
			const string ANs = "http://schemas.openxmlformats.org/drawingml/2006/main";
			string drawingPart = "/xl/drawings/drawing" + Str(sheetNumber) + ".xml";
			Dictionary<string, object[]> images = new Dictionary<string, object[]>();
			Dictionary<string, XlsChart> charts = new Dictionary<string, XlsChart>();
			pw.AddRelationship(sheetPart, "../drawings/drawing" + Str(sheetNumber) + ".xml", SheetVisibility.Internal, RelDrawing, "rIdDrawing1");
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.CloseOutput = false;
			settings.Encoding = new System.Text.UTF8Encoding(false);
			using (XmlWriter xw = XmlWriter.Create(pw.CreatePart(drawingPart, "application/vnd.openxmlformats-officedocument.drawing+xml").GetStream(), settings))
			{
				xw.WriteStartDocument(true);
				xw.WriteStartElement("xdr", "wsDr", XdrNs);
				xw.WriteAttributeString("xmlns", "a", null, ANs);
				xw.WriteAttributeString("xmlns", "r", null, RelNs);
				int n = 0;
				foreach (TShapeProperties o in sheet.Objects)
				{
					object[] image;
					XlsChart chart;
					if (FCharts.TryGetValue(o, out chart) && o.Anchor != null)
					{
						n++;
						string chartPart = "chart" + Str(sheetNumber) + "_" + Str(n) + ".xml";
						pw.AddRelationship(drawingPart, "../charts/" + chartPart, SheetVisibility.Internal, RelNs + "/chart", "rId" + Str(n));
						charts.Add(chartPart, chart);
						WriteChartFrame(xw, XdrNs, ANs, o, n);
						continue;
					}
					if (!FImages.TryGetValue(o, out image) || o.Anchor == null) continue;
					n++;
					string media = "image" + Str(sheetNumber) + "_" + Str(n) + (string)image[1];
					pw.AddRelationship(drawingPart, "../media/" + media, SheetVisibility.Internal, RelNs + "/image", "rId" + Str(n));
					images.Add(media, image);

					TClientAnchor a = o.Anchor;
					xw.WriteStartElement("twoCellAnchor", XdrNs);
					if (a.AnchorType != TFlxAnchorType.MoveAndResize) xw.WriteAttributeString("editAs", a.AnchorType == TFlxAnchorType.MoveAndDontResize ? "oneCell" : "absolute");
					WriteAnchorSide(xw, XdrNs, "from", a.Row1, a.Dy1Points(this), a.Col1, a.Dx1Points(this));
					WriteAnchorSide(xw, XdrNs, "to", a.Row2, a.Dy2Points(this), a.Col2, a.Dx2Points(this));
					xw.WriteStartElement("pic", XdrNs);
					xw.WriteStartElement("nvPicPr", XdrNs);
					xw.WriteStartElement("cNvPr", XdrNs);
					xw.WriteAttributeString("id", Str(n + 1));
					xw.WriteAttributeString("name", o.ShapeName ?? "Picture " + Str(n));
					if (!o.Visible) xw.WriteAttributeString("hidden", "1");
					xw.WriteEndElement();
					xw.WriteElementString("cNvPicPr", XdrNs, string.Empty);
					xw.WriteEndElement();
					xw.WriteStartElement("blipFill", XdrNs);
					xw.WriteStartElement("blip", ANs);
					xw.WriteAttributeString("embed", RelNs, "rId" + Str(n));
					xw.WriteEndElement();
					xw.WriteStartElement("stretch", ANs);
					xw.WriteElementString("fillRect", ANs, string.Empty);
					xw.WriteEndElement();
					xw.WriteEndElement();
					xw.WriteStartElement("spPr", XdrNs);
					xw.WriteStartElement("prstGeom", ANs);
					xw.WriteAttributeString("prst", "rect");
					xw.WriteElementString("avLst", ANs, string.Empty);
					xw.WriteEndElement();
					xw.WriteEndElement();
					xw.WriteEndElement();
					xw.WriteStartElement("clientData", XdrNs);
					if (!o.Print) xw.WriteAttributeString("fPrintsWithSheet", "0");
					xw.WriteEndElement();
					xw.WriteEndElement();
				}
				xw.WriteEndDocument();
			}
			foreach (KeyValuePair<string, object[]> image in images) // after the drawing: the package has one part open at a time, and closes it
			{
				byte[] data = (byte[])image.Value[0];
				pw.CreatePart("/xl/media/" + image.Key, "image/" + ((string)image.Value[1]).Substring(1).Replace("jpg", "jpeg")).GetStream().Write(data, 0, data.Length);
			}
			foreach (KeyValuePair<string, XlsChart> chart in charts)
			{
				zw.CreatePart("/xl/charts/" + chart.Key, "application/vnd.openxmlformats-officedocument.drawingml.chart+xml");
				chart.Value.Write(zw, this, sheetNumber);
				zw.ClosePart();
			}
		}

		/// <summary>The graphic frame of a chart in a drawing part, pointing at its chart part by rId&lt;n&gt;.</summary>
		private void WriteChartFrame(XmlWriter xw, string xdrNs, string aNs, TShapeProperties o, int n)
		{
			const string CNs = "http://schemas.openxmlformats.org/drawingml/2006/chart";
			TClientAnchor a = o.Anchor;
			xw.WriteStartElement("twoCellAnchor", xdrNs);
			if (a.AnchorType != TFlxAnchorType.MoveAndResize) xw.WriteAttributeString("editAs", a.AnchorType == TFlxAnchorType.MoveAndDontResize ? "oneCell" : "absolute");
			WriteAnchorSide(xw, xdrNs, "from", a.Row1, a.Dy1Points(this), a.Col1, a.Dx1Points(this));
			WriteAnchorSide(xw, xdrNs, "to", a.Row2, a.Dy2Points(this), a.Col2, a.Dx2Points(this));
			xw.WriteStartElement("graphicFrame", xdrNs);
			xw.WriteAttributeString("macro", string.Empty);
			xw.WriteStartElement("nvGraphicFramePr", xdrNs);
			xw.WriteStartElement("cNvPr", xdrNs);
			xw.WriteAttributeString("id", Str(n + 1));
			xw.WriteAttributeString("name", o.ShapeName ?? "Chart " + Str(n));
			if (!o.Visible) xw.WriteAttributeString("hidden", "1");
			xw.WriteEndElement();
			xw.WriteElementString("cNvGraphicFramePr", xdrNs, string.Empty);
			xw.WriteEndElement();
			xw.WriteStartElement("xfrm", xdrNs);
			xw.WriteStartElement("off", aNs); xw.WriteAttributeString("x", "0"); xw.WriteAttributeString("y", "0"); xw.WriteEndElement();
			xw.WriteStartElement("ext", aNs); xw.WriteAttributeString("cx", "0"); xw.WriteAttributeString("cy", "0"); xw.WriteEndElement();
			xw.WriteEndElement();
			xw.WriteStartElement("graphic", aNs);
			xw.WriteStartElement("graphicData", aNs);
			xw.WriteAttributeString("uri", CNs);
			xw.WriteStartElement("c", "chart", CNs);
			xw.WriteAttributeString("id", RelNs, "rId" + Str(n));
			xw.WriteEndElement();
			xw.WriteEndElement();
			xw.WriteEndElement();
			xw.WriteEndElement();
			xw.WriteStartElement("clientData", xdrNs);
			if (!o.Print) xw.WriteAttributeString("fPrintsWithSheet", "0");
			xw.WriteEndElement();
			xw.WriteEndElement();
		}

		private static void WriteAnchorSide(XmlWriter xw, string xdrNs, string side, int row, float dyPoints, int col, float dxPoints)
		{
			xw.WriteStartElement(side, xdrNs);
			xw.WriteElementString("col", xdrNs, Str(col - 1));
			xw.WriteElementString("colOff", xdrNs, ((long)Math.Round(dxPoints * EmusPerPoint)).ToString(CultureInfo.InvariantCulture));
			xw.WriteElementString("row", xdrNs, Str(row - 1));
			xw.WriteElementString("rowOff", xdrNs, ((long)Math.Round(dyPoints * EmusPerPoint)).ToString(CultureInfo.InvariantCulture));
			xw.WriteEndElement();
		}

		private static int ReadInt(XmlReader xr)
		{
			return (int)Math.Min(int.MaxValue, Convert.ToInt64(xr.ReadString().Trim(), CultureInfo.InvariantCulture));
		}

		private static int FromEmus(long emus, long emusPerUnit)
		{
			return (int)Math.Round(emus / (double)emusPerUnit);
		}

		private const string RelCtrlProp = RelNs + "/ctrlProp";

		private class TControlData
		{
			internal TCheckboxState Checked;
			internal string Link;
			internal string InputRange;
			internal int Sel;
			internal int Val;
			internal TSpinProperties Spin;
		}

		private Dictionary<TShapeProperties, TControlData> FControls = new Dictionary<TShapeProperties, TControlData>();

		/// <summary>Reads the controls of the sheet (&lt;control name r:id&gt;) and gives each to the drawing object of the same name.</summary>
		private void ReadControls(PackageReader pr, string sheetPart, TSheet sheet)
		{
			if (pr.GetRelationshipsOfType(sheetPart, RelCtrlProp).Length == 0) return;
			List<string[]> controls = new List<string[]>();
			using (XmlReader xr = OpenXml(pr, sheetPart))
				while (xr.Read())
					if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "control")
						controls.Add(new string[] { xr.GetAttribute("name"), xr.GetAttribute("id", RelNs) });
			foreach (string[] control in controls)
			{
				TShapeProperties shape = sheet.Objects.Find(o => o.ShapeName == control[0]);
				if (shape == null || control[1] == null) continue;
				using (XmlReader xr = OpenXml(pr, PackageUris.Combine(sheetPart, pr.GetRelationship(sheetPart, control[1]).FontName)))
				{
					while (xr.Read() && !(xr.NodeType == XmlNodeType.Element && xr.LocalName == "formControlPr")) { }
					if (xr.EOF) continue;
					TControlData c = new TControlData();
					string st = xr.GetAttribute("checked");
					c.Checked = st == "Checked" ? TCheckboxState.Checked : st == "Mixed" ? TCheckboxState.Indeterminate : TCheckboxState.Unchecked;
					c.Link = xr.GetAttribute("fmlaLink");
					c.InputRange = xr.GetAttribute("fmlaRange");
					c.Sel = XmlInt(xr.GetAttribute("sel"), 0);
					c.Val = XmlInt(xr.GetAttribute("val"), 0);
					c.Spin = new TSpinProperties(XmlInt(xr.GetAttribute("min"), 0), XmlInt(xr.GetAttribute("max"), 100), XmlInt(xr.GetAttribute("inc"), 1), XmlInt(xr.GetAttribute("page"), 10), XmlInt(xr.GetAttribute("dx"), 16));
					switch (xr.GetAttribute("objectType"))
					{
						case "CheckBox": shape.ObjectType = TObjectType.CheckBox; break;
						case "Radio": shape.ObjectType = TObjectType.OptionButton; break;
						case "List": shape.ObjectType = TObjectType.ListBox; break;
						case "Drop": shape.ObjectType = TObjectType.ComboBox; break;
						case "Spin": shape.ObjectType = TObjectType.Spinner; break;
						case "Scroll": shape.ObjectType = TObjectType.ScrollBar; break;
					}
					FControls[shape] = c;
				}
			}
		}

		private static int XmlInt(string v, int defaultValue)
		{
			return v == null ? defaultValue : Convert.ToInt32(v, CultureInfo.InvariantCulture);
		}

		private TControlData Control(int objectIndex)
		{
			TControlData Result;
			return FControls.TryGetValue(GetObjectProperties(objectIndex, false), out Result) ? Result : new TControlData();
		}

		/// <summary>Value of the cell a control is linked to, null when it has no link.</summary>
		private object LinkedValue(TControlData c)
		{
			if (string.IsNullOrEmpty(c.Link)) return null;
			TCellAddress a = new TCellAddress(c.Link);
			int sheet = string.IsNullOrEmpty(a.Sheet) ? ActiveSheet : GetSheetIndex(a.Sheet, true);
			int XF = -1;
			return GetCellValue(sheet, a.Row, a.Col, ref XF);
		}

		public override ExcelChart GetChart(int objectIndex, string objectPath)
		{
			XlsChart Result;
			return FCharts.TryGetValue(GetObjectProperties(objectIndex, false), out Result) ? Result : null;
		}

		public override TCheckboxState GetCheckboxState(int objectIndex, string objectPath)
		{
			TControlData c = Control(objectIndex);
			object v = LinkedValue(c);
			if (v is bool) return (bool)v ? TCheckboxState.Checked : TCheckboxState.Unchecked;
			if (v is TFlxFormulaErrorValue) return TCheckboxState.Indeterminate;
			return c.Checked;
		}

		public override bool GetRadioButtonState(int objectIndex, string objectPath)
		{
			return Control(objectIndex).Checked == TCheckboxState.Checked;
		}

		public override int GetObjectSelection(int objectIndex, string objectPath)
		{
			TControlData c = Control(objectIndex);
			object v = LinkedValue(c);
			return v is double ? (int)(double)v : c.Sel;
		}

		public override TCellAddressRange GetObjectInputRange(int objectIndex, string objectPath)
		{
			string r = Control(objectIndex).InputRange;
			if (string.IsNullOrEmpty(r)) return null;
			string[] refs = r.Split(':');
			TCellAddress first = new TCellAddress(refs[0]);
			TCellAddress last = new TCellAddress(refs[refs.Length - 1]);
			if (string.IsNullOrEmpty(last.Sheet)) last.Sheet = first.Sheet;
			return new TCellAddressRange(first, last);
		}

		public override TSpinProperties GetObjectSpinProperties(int objectIndex, string objectPath)
		{
			return Control(objectIndex).Spin ?? new TSpinProperties(0, 100, 1, 10);
		}

		public override int GetObjectSpinValue(int objectIndex, string objectPath)
		{
			TControlData c = Control(objectIndex);
			object v = LinkedValue(c);
			return v is double ? (int)(double)v : c.Val;
		}
	}
}
