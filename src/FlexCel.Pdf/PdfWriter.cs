/*
 * Writes a PDF to a stream in one pass. BeginDoc writes the header. Each NewPage closes the
 * previous page's content stream and opens a new one in memory, and the drawing calls append
 * operators to it. EndDoc closes the last page and writes the page tree, catalog, info,
 * cross-reference table and trailer. Object numbers and offsets come from the draw context, and
 * fonts, patterns, images and annotations go through the page tree. The GraphicsContext members
 * forward to the same drawing methods while keeping a matrix of the rotations, so points can be
 * mapped.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using Formatting;

namespace FlexCel.Pdf
{
	/// <summary>
	/// Writes a PDF document page by page. Coordinates are points from the top left corner of the page; text is
	/// placed by the bottom of its line.
	/// </summary>
	public class PdfWriter : IDisposable, App.Spreadsheets.GraphicsContext
	{
		/// <summary>
		/// The stream given to BeginDoc. When signing, it receives nothing until EndDoc.
		/// </summary>
		private Stream output;
		/// <summary>
		/// Holds the whole file while signing; EndDoc passes its bytes to the signer along with
		/// output.
		/// </summary>
		private MemoryStream signedData;
		private PdfWriter2 file;
		private PdfDrawContext objects;
		private PdfPageTree pageTree;
		/// <summary>
		/// Writes into contentData, the operators of the open page. It is null when no page is
		/// open, which EndPage relies on.
		/// </summary>
		private PdfWriter2 content;
		private MemoryStream contentData;
		private int contentId;
		/// <summary>
		/// Used to turn top-down y values into the bottom-up y of annotations and pattern matrices.
		/// </summary>
		private float pageHeight;
		private int pageCount;
		/// <summary>
		/// Name of the font last selected in the current state. It is passed by ref to
		/// GetFontWithName and cleared whenever that state may be gone.
		/// </summary>
		private string lastFont;
		private TPdfSignature signature;

		private bool compress = true;
		private TFontEmbed fontEmbed = TFontEmbed.Embed;
		private TFontSubset fontSubset = TFontSubset.Subset;
		private TFontMapping fontMapping = TFontMapping.ReplaceStandardFonts;
		private string fallbackFonts = "Arial Unicode MS";
		private TPdfProperties properties = new TPdfProperties();

		/// <summary>Raised to get the data of a font to embed.</summary>
		public event GetFontDataEventHandler GetFontData;
		/// <summary>Raised to get the folder the fonts are in.</summary>
		public event GetFontFolderEventHandler GetFontFolder;
		/// <summary>Raised to decide whether a font is embedded.</summary>
		public event FontEmbedEventHandler FontEmbed;

		/// <summary>Deflate the page contents and the embedded fonts.</summary>
		public bool Compress { get { return compress; } set { compress = value; } }
		/// <summary>Whether embedded fonts carry only the used characters.</summary>
		public TFontSubset FontSubset { get { return fontSubset; } set { fontSubset = value; } }
		/// <summary>Title, author and the other document properties.</summary>
		public TPdfProperties Properties { get { return properties; } set { properties = value; } }

		/// <summary>
		/// Signs the document when it ends. Call before BeginDoc.
		/// </summary>
		public void Sign(TPdfSignature aSignature)
		{
			// BeginDoc reads this to choose where the file is written, so it must be set before
			// BeginDoc.
			signature = aSignature;
		}

		/// <summary>Pages written so far.</summary>
		public int PageCount { get { return pageCount; } }

		public void BeginDoc(Stream aOutput)
		{
			output = aOutput;
			Stream target = aOutput;
			if (signature != null)
			{
				signedData = new MemoryStream();
				target = signedData;
			}
			// All later writes go through file, whether it targets output or the memory copy.
			file = new PdfWriter2(target);
			objects = new PdfDrawContext();
			FontEventHandlers fontEvents = new FontEventHandlers(this, GetFontData, GetFontFolder, FontEmbed);
			// The page tree takes its object number before any page does. It gets the value of
			// compress now, so later changes to Compress reach only the page contents.
			pageTree = new PdfPageTree(objects.NewObjectNumber(file), fallbackFonts, compress, fontEvents);
			// The %PDF-1.6 header line, followed by a second comment line of bytes above 127.
			file.Write(new byte[] { (byte)'%', (byte)'P', (byte)'D', (byte)'F', (byte)'-', (byte)'1', (byte)'.', (byte)'6', 10, (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, 10 });
			pageCount = 0;
		}

		/// <summary>
		/// Starts a new page of width x height points.
		/// </summary>
		public void NewPage(float width, float height)
		{
			// Closes the open page first. On the first call no page is open, and EndPage returns
			// at once.
			EndPage();
			pageCount++;
			contentId = objects.NewObjectNumber(file);
			// Sizes are converted from points to hundredths of an inch, at 72 points per inch: 595
			// becomes about 826.4.
			pageTree.AddPage(objects.NewObjectNumber(file), contentId, new TPaperDimensions(width * 100f / 72f, height * 100f / 72f));
			contentData = new MemoryStream();
			content = new PdfWriter2(contentData);
			// Feeds the flip written next. With height 842, a point at y 0 lands at 842 in PDF
			// space, which is the top of the page.
			pageHeight = height;
			// A new content stream has no font selected yet.
			lastFont = null;
			//the page works top down, as the renderers do.
			PdfOperators.WriteLine(content, "1 0 0 -1 0 " + PdfFormat.FormatNumber(height) + " cm");
		}

		private void EndPage()
		{
			// No page is open, either before the first NewPage or after the last page was written.
			if (content == null) return;
			byte[] data = contentData.ToArray();
			// Compression happens before the Length entry is written, because Length must count
			// the stream bytes that follow.
			if (compress) data = PdfWriter2.CompressData(data);
			// The offset is recorded right before the object starts, so the xref points at it.
			objects.SetObjectOffset(contentId, file);
			ObjectMarkers.BeginObject(file, contentId);
			PdfSaveState.BeginDictionary(file);
			PdfSaveState.WriteEntry(file, TPdfToken.LengthName, data.Length);
			if (compress) StreamMarkers.WriteFilter(file);
			PdfSaveState.EndDictionary(file);
			StreamMarkers.BeginStream(file);
			file.Write(data);
			StreamMarkers.EndStream(file);
			ObjectMarkers.EndObject(file);
			// Marks the page closed, so a later EndPage call does nothing.
			content = null;
		}

		public void EndDoc()
		{
			// With no page drawn, an empty 595 by 842 point page is added so the document still
			// has one.
			if (pageCount == 0) NewPage(595, 842);
			EndPage();
			SignatureManager signatures = signature == null ? null : new SignatureManager(signature);
			pageTree.WritePageTree(file, objects, signatures);

			// The catalog's number is taken here, but the catalog is written after the signature
			// objects, since it refers to the AcroForm and permissions entries they produce.
			int catalogId = objects.NewObjectNumber(file);
			int permsId = -1;
			PdfCertificationWriter certification = new PdfCertificationWriter();
			if (signatures != null)
			{
				// The signature's page index, plus one, is used to look up the page object it is
				// placed on.
				signatures.WriteObjects(file, objects, pageTree.GetPageObjectId(SignatureManager.FindPageIndex(signature, pageCount) + 1));
				permsId = certification.EnsureCertificationId(file, objects, signatures.GetSignatureId(file, objects));
				certification.WriteCertification(file, objects, signatures.GetSignatureId(file, objects));
			}

			objects.SetObjectOffset(catalogId, file);
			ObjectMarkers.BeginObject(file, catalogId);
			PdfSaveState.BeginDictionary(file);
			PdfSaveState.WriteEntry(file, TPdfToken.TypeName, "/Catalog");
			PdfOperators.WriteLine(file, "/Pages " + ObjectMarkers.GetReference(pageTree.ObjectId));
			if (signatures != null)
			{
				PdfOperators.WriteLine(file, signatures.GetAcroForm(file, objects));
				PdfOperators.WriteLine(file, "/Perms " + ObjectMarkers.GetReference(permsId));
			}
			PdfSaveState.EndDictionary(file);
			ObjectMarkers.EndObject(file);

			PdfDocumentInfo info = new PdfDocumentInfo();
			// A null Properties writes the info of a new, empty TPdfProperties.
			info.WriteInfo(file, objects, properties ?? new TPdfProperties());

			// The offset is taken before the table is written, because startxref must give where
			// the table starts.
			long xref = file.Position;
			objects.WriteXRef(file);
			PdfOperators.WriteLine(file, "trailer");
			// /Size is the count of objects the draw context holds.
			PdfOperators.WriteLine(file, "<< /Size " + objects.Count.ToString(CultureInfo.InvariantCulture) + " /Root " + ObjectMarkers.GetReference(catalogId) + " /Info " + ObjectMarkers.GetReference(info.ObjectId) + " >>");
			PdfOperators.WriteLine(file, "startxref");
			PdfOperators.WriteLine(file, xref.ToString(CultureInfo.InvariantCulture));
			PdfOperators.Write(file, "%%EOF\n");

			// When signing, output receives data only here: the signer gets the whole file from
			// memory.
			if (signatures != null) signatures.Sign(signedData.ToArray(), output);
			file = null;
		}

		#region Drawing
		public void SaveState()
		{
			// Pushes the graphics state; each call needs a matching RestoreState in the same
			// content stream.
			PdfOperators.WriteLine(content, "q");
		}

		public void RestoreState()
		{
			PdfOperators.WriteLine(content, "Q");
			// Q also restores the font that was selected before the q, so the cached name no
			// longer holds.
			lastFont = null;
		}

		/// <summary>
		/// Rotates counterclockwise by angle degrees around (x, y).
		/// </summary>
		public void Rotate(float x, float y, float angle)
		{
			// The angle is negated because y runs down on this page. With angle 90 the matrix is 0
			// -1 1 0, which appears as a counterclockwise quarter turn.
			double a = -angle * Math.PI / 180;
			float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
			// Translating to (x, y), rotating and translating back keeps (x, y) in place.
			PdfOperators.WriteLine(content, "1 0 0 1 " + PdfFormat.FormatNumber(x) + " " + PdfFormat.FormatNumber(y) + " cm");
			PdfOperators.WriteLine(content, PdfFormat.FormatNumber(cos) + " " + PdfFormat.FormatNumber(sin) + " " + PdfFormat.FormatNumber(-sin) + " " + PdfFormat.FormatNumber(cos) + " 0 0 cm");
			PdfOperators.WriteLine(content, "1 0 0 1 " + PdfFormat.FormatNumber(-x) + " " + PdfFormat.FormatNumber(-y) + " cm");
		}

		public void IntersectClip(RectangleF rect)
		{
			// re W n adds the rectangle to the clip without painting. The clip only narrows, and
			// lasts until the next RestoreState.
			PdfOperators.WriteLine(content, PdfFormat.FormatRectangleSize(rect, false) + " re W n");
		}

		private void SetBrush(Brush brush, RectangleF bounds)
		{
			SolidBrush solid = brush as SolidBrush;
			if (solid != null)
			{
				PdfOperators.WriteLine(content, PdfFormat.ToString(solid.Color) + " rg");
				// The alpha command is written only for colors that are not fully opaque.
				if (solid.Color.A != 255) pageTree.WriteAlphaCommand(content, solid.Color.A, TPdfToken.CommandSetAlphaBrush, null, null);
				return;
			}
			HatchBrush hatch = brush as HatchBrush;
			if (hatch != null) { pageTree.WriteHatchBrush(content, hatch); return; }
			//patterns live in the default space of the page, which runs bottom up.
			string flip = "[1 0 0 -1 0 " + PdfFormat.FormatNumber(pageHeight) + "]";
			LinearGradientBrush linear = brush as LinearGradientBrush;
			if (linear != null) { pageTree.WriteLinearGradientBrush(content, linear, bounds, bounds, flip); return; }
			PathGradientBrush path = brush as PathGradientBrush;
			if (path != null) { pageTree.WritePathGradientBrush(content, path, bounds, bounds, path.CenterPoint, flip); return; }
			TextureBrush texture = brush as TextureBrush;
			// Places the tile origin at the top left of the bounds in bottom-up space, with y
			// flipped. A brush of any other kind writes nothing, so the previous fill stays in
			// use.
			if (texture != null) pageTree.WriteTextureBrush(content, texture, new float[] { 1, 0, 0, -1, bounds.Left, pageHeight - bounds.Top });
		}

		private void SetPen(Pen pen)
		{
			PdfOperators.WriteLine(content, PdfFormat.ToString(pen.Color) + " RG " + PdfFormat.FormatNumber(pen.Width) + " w");
			if (pen.DashStyle == DashStyle.Solid) PdfOperators.WriteLine(content, "[] 0 d");
			else
			{
				float[] dash = pen.DashPattern;
				// GDI+ gives dash lengths in multiples of the pen width, while PDF needs absolute
				// lengths: {3, 1} with width 2 becomes [6 2].
				for (int i = 0; i < dash.Length; i++) dash[i] *= pen.Width;
				PdfOperators.WriteLine(content, PdfFormat.ToString(dash, true) + " 0 d");
			}
		}

		private string Path(PointF[] points, bool bezier)
		{
			StringBuilder sb = new StringBuilder();
			// The first point is a moveto; after it, each point is a line, or each group of three
			// is a curve. With Béziers, 7 points give m and then two c; a leftover group of fewer
			// than three ends in l.
			sb.Append(PdfFormat.FormatNumber(points[0].X)).Append(' ').Append(PdfFormat.FormatNumber(points[0].Y)).Append(" m\n");
			for (int i = 1; i < points.Length; i += bezier ? 3 : 1)
			{
				int n = bezier ? Math.Min(3, points.Length - i) : 1;
				for (int k = 0; k < n; k++) sb.Append(PdfFormat.FormatNumber(points[i + k].X)).Append(' ').Append(PdfFormat.FormatNumber(points[i + k].Y)).Append(' ');
				sb.Append(bezier && n == 3 ? "c\n" : "l\n");
			}
			return sb.ToString();
		}

		private static RectangleF Bounds(PointF[] points)
		{
			// The box around the points, used as the area that gradient and texture brushes fill.
			float l = float.MaxValue, t = float.MaxValue, r = float.MinValue, b = float.MinValue;
			foreach (PointF p in points) { l = Math.Min(l, p.X); t = Math.Min(t, p.Y); r = Math.Max(r, p.X); b = Math.Max(b, p.Y); }
			return RectangleF.FromLTRB(l, t, r, b);
		}

		public void DrawPath(Pen pen, Brush brush, PointF[] points, bool bezier, bool closed)
		{
			// With fewer than two points, or with neither a pen nor a brush, nothing is written.
			if (points == null || points.Length < 2 || (pen == null && brush == null)) return;
			// Brush settings sit inside q/Q, so the fill doesn't carry over. Without a brush there
			// is no q/Q, and the pen's stroke settings stay active afterward.
			if (brush != null) { SaveState(); SetBrush(brush, Bounds(points)); }
			if (pen != null) SetPen(pen);
			PdfOperators.Write(content, Path(points, bezier));
			if (closed) PdfOperators.Write(content, "h ");
			// S only strokes, f only fills, and B fills and then strokes.
			PdfOperators.WriteLine(content, brush == null ? "S" : pen == null ? "f" : "B");
			if (brush != null) RestoreState();
		}

		public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
		{
			DrawPath(pen, null, new PointF[] { new PointF(x1, y1), new PointF(x2, y2) }, false, false);
		}

		public void DrawAndFillRectangle(Pen pen, Brush brush, float x, float y, float width, float height)
		{
			if (pen == null && brush == null) return;
			RectangleF r = new RectangleF(x, y, width, height);
			if (brush != null) { SaveState(); SetBrush(brush, r); }
			if (pen != null) SetPen(pen);
			PdfOperators.WriteLine(content, PdfFormat.FormatRectangleSize(r, false) + " re " + (brush == null ? "S" : pen == null ? "f" : "B"));
			if (brush != null) RestoreState();
		}

		/// <summary>
		/// Width and height of a text in points.
		/// </summary>
		public SizeF MeasureString(string text, Font font)
		{
			EmbeddableFont f = pageTree.GetFont(fontMapping, font, text, fontEmbed, fontSubset, false);
			//the font objects give the ascender as GetDescent and the descender as GetCapHeight.
			float height = (f.GetDescent() + Math.Abs(f.GetCapHeight())) * font.SizeInPoints / 1000f;
			// Metrics are in thousandths of the font size: 500 units at 12 points is 6 points.
			return new SizeF(f.MeasureString(text) * font.SizeInPoints / 1000f, height);
		}

		public float FontDescent(Font font)
		{
			EmbeddableFont f = pageTree.GetFont(fontMapping, font, string.Empty, fontEmbed, fontSubset, false);
			// The descender's size in points; the font object returns it from GetCapHeight, per
			// the note above.
			return Math.Abs(f.GetCapHeight()) * font.SizeInPoints / 1000f;
		}

		/// <summary>
		/// Draws text whose line ends (baseline plus descent) at y.
		/// </summary>
		public void DrawString(string text, Font font, Brush brush, float x, float y)
		{
			if (string.IsNullOrEmpty(text)) return;
			SaveState();
			// The brush gets the line box from y - size to y, as wide as the text.
			SetBrush(brush, new RectangleF(x, y - font.SizeInPoints, MeasureString(text, font).Width, font.SizeInPoints));
			PdfOperators.WriteLine(content, "BT");
			EmbeddableFont f = pageTree.GetFontWithName(content, fontMapping, font, text, fontEmbed, fontSubset, false, ref lastFont);
			// y is the bottom of the line, so the descent is taken off to find the baseline.
			float baseline = y - FontDescent(font);
			// The text matrix flips y back, so glyphs come out upright on the flipped page.
			PdfOperators.WriteLine(content, "1 0 0 -1 " + PdfFormat.FormatNumber(x) + " " + PdfFormat.FormatNumber(baseline) + " Tm");
			// The text goes out as a hex string of the bytes the font gives for it.
			PdfOperators.WriteLine(content, PdfFormat.FormatHexBytes(f.GetFontData(text), true) + " Tj");
			PdfOperators.WriteLine(content, "ET");
			RestoreState();
			if (font.Underline || font.Strikeout)
			{
				// The pen is size/15 wide, black unless the brush is solid. At 12 points that is a
				// 0.8 point line, drawn 1.2 points below the baseline for underline and 4 points
				// above it for strikeout.
				using (Pen pen = new Pen(brush is SolidBrush ? ((SolidBrush)brush).Color : Color.Black, font.SizeInPoints / 15f))
				{
					float w = MeasureString(text, font).Width;
					if (font.Underline) DrawLine(pen, x, baseline + font.SizeInPoints / 10f, x + w, baseline + font.SizeInPoints / 10f);
					if (font.Strikeout) DrawLine(pen, x, baseline - font.SizeInPoints / 3f, x + w, baseline - font.SizeInPoints / 3f);
				}
			}
		}

		public void DrawImage(Image image, RectangleF dest)
		{
			SaveState();
			// Maps the image's unit square so that y 0 goes to dest.Bottom and y 1 to dest.Top.
			// This undoes the page flip and keeps the image upright.
			PdfOperators.WriteLine(content, PdfFormat.FormatNumber(dest.Width) + " 0 0 " + PdfFormat.FormatNumber(-dest.Height) + " " + PdfFormat.FormatNumber(dest.Left) + " " + PdfFormat.FormatNumber(dest.Bottom) + " cm");
			pageTree.WriteImage(content, image, null, -1, false);
			RestoreState();
		}

		/// <summary>
		/// A link to url over the rectangle.
		/// </summary>
		public void Hyperlink(float x, float y, float width, float height, string url)
		{
			// Annotation rectangles aren't affected by the content flip, so y is turned to
			// bottom-up.
			pageTree.Hyperlink(x, pageHeight - y, width, height, url);
		}

		/// <summary>
		/// A comment over the rectangle.
		/// </summary>
		public void Comment(float x, float y, float width, float height, string text, TPdfCommentProperties commentProperties)
		{
			pageTree.Comment(x, pageHeight - y, width, height, text, commentProperties);
		}
		#endregion

		#region GraphicsContext (the shape renderer draws objects on the page through it)
		/// <summary>
		/// Mirrors the rotations written through the GraphicsContext so that Transform can map
		/// points. savedTransforms keeps one entry for each q it pushes.
		/// </summary>
		private readonly Matrix transform = new Matrix();
		private readonly System.Collections.Generic.Stack<float[]> savedTransforms = new System.Collections.Generic.Stack<float[]>();

		void App.Spreadsheets.GraphicsContext.BeginDrawing() { }
		void App.Spreadsheets.GraphicsContext.EndDrawing() { }

		void App.Spreadsheets.GraphicsContext.SaveTransform()
		{
			// SaveTransform and RestoreTransform must be paired; an unpaired restore pops an empty
			// stack and throws InvalidOperationException.
			savedTransforms.Push(transform.Elements);
			SaveState();
		}

		void App.Spreadsheets.GraphicsContext.RestoreTransform()
		{
			RestoreState();
			float[] m = savedTransforms.Pop();
			transform.Reset();
			// Reset followed by Multiply sets the matrix to the saved elements.
			transform.Multiply(new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]));
		}

		void App.Spreadsheets.GraphicsContext.Rotate(float x, float y, float angle)
		{
			Rotate(x, y, angle);
			// Uses the same negated angle as the Rotate operators, so the matrix matches the page.
			transform.RotateAt(-angle, new PointF(x, y));
		}

		FlexCel.Core.TPointF App.Spreadsheets.GraphicsContext.Transform(FlexCel.Core.TPointF point)
		{
			PointF[] p = { new PointF(point.X, point.Y) };
			transform.TransformPoints(p);
			return new FlexCel.Core.TPointF(p[0].X, p[0].Y);
		}

		void App.Spreadsheets.GraphicsContext.SetClip(RectangleF rect) { IntersectClip(rect); }

		/// <summary>
		/// The position is ignored; the size depends only on the text and the font.
		/// </summary>
		SizeF App.Spreadsheets.GraphicsContext.MeasureString(string text, Font font, FlexCel.Core.TPointF position) { return MeasureString(text, font); }

		void App.Spreadsheets.GraphicsContext.DrawLines(Pen pen, FlexCel.Core.TPointF[] points) { DrawPath(pen, null, ToPoints(points), false, false); }
		void App.Spreadsheets.GraphicsContext.DrawRectangle(Pen pen, float x, float y, float width, float height) { DrawAndFillRectangle(pen, null, x, y, width, height); }
		void App.Spreadsheets.GraphicsContext.FillRectangle(Brush brush, float x, float y, float width, float height) { DrawAndFillRectangle(null, brush, x, y, width, height); }
		void App.Spreadsheets.GraphicsContext.DrawAndFillBeziers(Pen pen, Brush brush, FlexCel.Core.TPointF[] points) { DrawPath(pen, brush, ToPoints(points), true, true); }
		void App.Spreadsheets.GraphicsContext.DrawAndFillPolygon(Pen pen, Brush brush, FlexCel.Core.TPointF[] points) { DrawPath(pen, brush, ToPoints(points), false, true); }

		void App.Spreadsheets.GraphicsContext.DrawImage(Image image, RectangleF destRect, RectangleF srcRect, long transparentColor, int brightness, int contrast, int gamma, Color shadowColor, Stream imageData)
		{
			// With a shadow color, a rectangle of that color is drawn in place of the image.
			if (shadowColor != Color.Empty) { using (Brush b = new SolidBrush(shadowColor)) DrawAndFillRectangle(null, b, destRect.X, destRect.Y, destRect.Width, destRect.Height); }
			else DrawImage(image, destRect);
		}

		void App.Spreadsheets.GraphicsContext.AddHyperLink(float x, float y, float width, float height, string url) { Hyperlink(x, y, width, height, url); }

		private static PointF[] ToPoints(FlexCel.Core.TPointF[] points)
		{
			PointF[] Result = new PointF[points.Length];
			for (int i = 0; i < points.Length; i++) Result[i] = new PointF(points[i].X, points[i].Y);
			return Result;
		}
		#endregion

		public void Dispose()
		{
			// Only the in-memory copy is disposed; output is left open.
			if (signedData != null) signedData.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
