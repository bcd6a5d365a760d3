/*
 * Builds a PDF uncolored tiling pattern from a GDI+ hatch style. The hatch is painted into an 8x8
 * bitmap, and each dark pixel becomes a 1x1 rectangle in the pattern cell. The pattern's color is
 * set where it is used, through a color space named /HatchCS. WriteColorSpace reserves that
 * space's object number and writes the resource entry, and WriteColorSpaceObject must later write
 * the [/Pattern /DeviceRGB] array under the same number. WriteHatchColor selects the space, then
 * the color and this pattern. CompareTo orders patterns by style only.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using FlexCel.Pdf;

namespace Formatting
{
	/// <summary>
	/// An uncolored 8x8 tiling pattern drawing a GDI+ hatch style; the color is given where it is used, in the
	/// [/Pattern /DeviceRGB] color space.
	/// </summary>
	internal class HatchPattern : PatternBase, IComparable
	{
		private const string ColorSpaceName = "/HatchCS";
		private readonly HatchStyle style;

		internal HatchPattern(int id, HatchStyle aStyle) : base(id, TPdfToken.PatternPrefix)
		{
			style = aStyle;
		}

		protected override string Name
		{
			get { return PdfNames.GetString(TPdfToken.PatternPrefix) + "H" + ResourceId.ToString(CultureInfo.InvariantCulture); }
		}

		internal void WriteHatchColor(PdfWriter2 writer, Color color)
		{
			// Selects /HatchCS as the fill color space, then sets the color components followed by
			// this pattern's name as the color.
			PdfOperators.WriteLine(writer, ColorSpaceName + " " + PdfNames.GetString(TPdfToken.Commandcs) + " " + PdfFormat.ToString(color) + " " + Name + " " + PdfNames.GetString(TPdfToken.Commandscn));
		}

		internal static int WriteColorSpace(PdfWriter2 writer, PdfDrawContext context)
		{
			int result = context.NewObjectNumber(writer);
			// Only the number and the resource entry are written here; the object itself is
			// written by WriteColorSpaceObject with the number returned.
			PdfOperators.WriteLine(writer, ColorSpaceName + " " + ObjectMarkers.GetReference(result));
			return result;
		}

		internal static void WriteColorSpaceObject(PdfWriter2 writer, PdfDrawContext context, int objectNumber)
		{
			context.SetObjectOffset(objectNumber, writer);
			ObjectMarkers.BeginObject(writer, objectNumber);
			PdfOperators.WriteLine(writer, PdfNames.GetString(TPdfToken.OpenArray) + PdfNames.GetString(TPdfToken.PatternName) + " " + PdfNames.GetString(TPdfToken.DeviceRGBName) + PdfNames.GetString(TPdfToken.CloseArray));
			ObjectMarkers.EndObject(writer);
		}

		/// <summary>
		/// The pattern cell: the pixels GDI+ paints with the hatch, as 1x1 rectangles.
		/// </summary>
		private byte[] GetContent()
		{
			StringBuilder sb = new StringBuilder();
			using (Bitmap bmp = new Bitmap(8, 8))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				using (HatchBrush brush = new HatchBrush(style, Color.Black, Color.White))
				{
					g.FillRectangle(brush, 0, 0, 8, 8);
				}
				for (int y = 0; y < 8; y++)
				{
					for (int x = 0; x < 8; x++)
					{
						// Pixels with brightness below 0.5 are the hatch lines, and only those
						// become rectangles.
						if (bmp.GetPixel(x, y).GetBrightness() < 0.5f)
						{
							// Bitmap rows run downward while PDF y runs upward, so the pixel at x
							// 2, y 0 becomes the rectangle "2 7 1 1".
							sb.Append(x.ToString(CultureInfo.InvariantCulture)).Append(' ').Append((7 - y).ToString(CultureInfo.InvariantCulture)).Append(" 1 1 ").Append(PdfNames.GetString(TPdfToken.CommandRectangle)).Append('\n');
						}
					}
				}
			}
			// A single fill paints every rectangle. The cell sets no color, since the color comes
			// from where the pattern is used.
			sb.Append(PdfNames.GetString(TPdfToken.CommandFillPath));
			return Encoding.ASCII.GetBytes(sb.ToString());
		}

		internal void WriteHatchObject(PdfWriter2 writer, PdfDrawContext context)
		{
			byte[] content = GetContent();
			context.SetObjectOffset(ObjectNumber, writer);
			ObjectMarkers.BeginObject(writer, ObjectNumber);
			PdfSaveState.BeginDictionary(writer);
			PdfSaveState.WriteEntry(writer, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.PatternName));
			PdfSaveState.WriteEntry(writer, TPdfToken.PatternTypeName, 1);
			// PaintType 2 makes the pattern uncolored, and TilingType 1 keeps the tile spacing
			// constant.
			PdfSaveState.WriteEntry(writer, TPdfToken.PaintTypeName, 2);
			PdfSaveState.WriteEntry(writer, TPdfToken.TilingTypeName, 1);
			PdfSaveState.WriteEntry(writer, TPdfToken.BBoxName, "[0 0 8 8]");
			// The steps equal the 8x8 bounding box, so the tiles meet edge to edge.
			PdfSaveState.WriteEntry(writer, TPdfToken.XStepName, 8);
			PdfSaveState.WriteEntry(writer, TPdfToken.YStepName, 8);
			// The cell uses only path operators, so its resource dictionary is empty.
			PdfSaveState.WriteEntry(writer, TPdfToken.ResourcesName, "<< >>");
			PdfSaveState.WriteEntry(writer, TPdfToken.LengthName, content.Length);
			PdfSaveState.EndDictionary(writer);
			StreamMarkers.BeginStream(writer);
			writer.Write(content);
			StreamMarkers.EndStream(writer);
			ObjectMarkers.EndObject(writer);
		}

		public int CompareTo(object obj)
		{
			HatchPattern other = obj as HatchPattern;
			if (other == null) return -1;
			// Only the style is compared, so two patterns with the same style compare as equal
			// whatever their ids.
			return style.CompareTo(other.style);
		}
	}
}
