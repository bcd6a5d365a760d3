using System;
using System.Globalization;
using System.Xml;
using FlexCel.Core;
using Support;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// Shapes, images and charts of the sheets, as read from the drawings of an xlsx file.
	/// </summary>
	public partial class XlsFile
	{
		private const string RelDrawing = RelNs + "/drawing";
		private const long EmusPerPixel = 9525;
		private const long EmusPerPoint = 12700;

		public override int ObjectCount { get { return Active.Objects.Count; } }

		public override TShapeProperties GetObjectProperties(int objectIndex, bool GetShapeOptions)
		{
			if (objectIndex < 1 || objectIndex > Active.Objects.Count) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, objectIndex, Active.Objects.Count);
			return Active.Objects[objectIndex - 1];
		}

		private void ReadDrawings(PackageReader pr, string sheetPart, TSheet sheet)
		{
			foreach (TextRun r in pr.GetRelationshipsOfType(sheetPart, RelDrawing))
				using (XmlReader xr = OpenXml(pr, PackageUris.Combine(sheetPart, r.FontName))) ReadDrawingXml(xr, sheet);
		}

		/// <summary>Reads the cell anchored objects (twoCellAnchor) of a drawing part; offsets in EMUs become the 1/1024 of a column and 1/255 of a row of TClientAnchor.</summary>
		private void ReadDrawingXml(XmlReader xr, TSheet sheet)
		{
			TShapeProperties shape = null;
			int[] pos = new int[8]; // col, colOff, row, rowOff of "from", then of "to".
			int side = 0;
			TFlxAnchorType at = TFlxAnchorType.MoveAndResize;
			while (xr.Read())
			{
				if (xr.NodeType == XmlNodeType.EndElement && xr.LocalName == "twoCellAnchor" && shape != null)
				{
					shape.Anchor = new TClientAnchor(at, pos[2] + 1, RowOffset(sheet, pos[2] + 1, pos[3]), pos[0] + 1, ColOffset(sheet, pos[0] + 1, pos[1]),
						pos[6] + 1, RowOffset(sheet, pos[6] + 1, pos[7]), pos[4] + 1, ColOffset(sheet, pos[4] + 1, pos[5]));
					sheet.Objects.Add(shape);
					shape = null;
					continue;
				}
				if (xr.NodeType != XmlNodeType.Element) continue;
				switch (xr.LocalName)
				{
					case "twoCellAnchor":
						shape = new TShapeProperties();
						string editAs = xr.GetAttribute("editAs");
						at = editAs == "absolute" ? TFlxAnchorType.DontMoveAndDontResize : editAs == "oneCell" ? TFlxAnchorType.MoveAndDontResize : TFlxAnchorType.MoveAndResize;
						break;
					case "from": side = 0; break;
					case "to": side = 4; break;
					case "col": pos[side] = ReadInt(xr); break;
					case "colOff": pos[side + 1] = ReadInt(xr); break;
					case "row": pos[side + 2] = ReadInt(xr); break;
					case "rowOff": pos[side + 3] = ReadInt(xr); break;
					case "pic": if (shape != null && shape.ShapeName == null) shape.ObjectType = TObjectType.Picture; break;
					case "chart": if (shape != null) shape.ObjectType = TObjectType.Chart; break;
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

		private static int ReadInt(XmlReader xr)
		{
			return (int)Math.Min(int.MaxValue, Convert.ToInt64(xr.ReadString().Trim(), CultureInfo.InvariantCulture));
		}

		private int ColOffset(TSheet sheet, int col, long emus)
		{
			int w;
			if (!sheet.ColWidths.TryGetValue(col, out w)) w = DefaultColWidth;
			if (w <= 0) return 0;
			double px = w / ExcelMetrics.ColMult(this);
			return (int)Math.Min(1024, Math.Round(emus / (double)EmusPerPixel / px * 1024));
		}

		private static int RowOffset(TSheet sheet, int row, long emus)
		{
			int h;
			if (!sheet.RowHeights.TryGetValue(row, out h)) h = DefaultRowHeight;
			if (h <= 0) return 0;
			return (int)Math.Min(255, Math.Round(emus / (double)EmusPerPoint * 20 / h * 255));
		}
	}
}
