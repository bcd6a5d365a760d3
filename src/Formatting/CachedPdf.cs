/*
 * Builds the page structure of a PDF file. PdfPageTree keeps the pages in order and passes font,
 * image, brush and transparency requests to one shared resource set. It attaches link and comment
 * annotations to the most recently added page. When saving, it writes the Pages dictionary, then
 * each page through PdfPageWriter followed by that page's annotation objects, and finally the
 * resource objects. PdfDocumentInfo writes the Info dictionary, and PdfCertificationWriter writes
 * a single DocMDP dictionary when a certificate object id is given.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using FlexCel.Core;
using FlexCel.Pdf;
using System.Reflection;
using Support;

namespace Formatting
{
	internal class PdfPageTree : PdfSaveState
	{
		/// <summary>
		/// Kept in page order, so 1-based page number n is stored at index n-1.
		/// </summary>
		private List<PdfPage> pageList;
		internal int ObjectId;
		/// <summary>
		/// One resource set serves every page; it is written inside the Pages dictionary and its
		/// objects come after all pages.
		/// </summary>
		private PdfResourceSet resources;

		internal PdfPageTree(int pages, string FontEncoding, bool vertical, FontEventHandlers font)
		{
			pageList = new List<PdfPage>();
			resources = new PdfResourceSet(FontEncoding, vertical, font);
			// The tree's object id comes from the caller; its byte offset is recorded only when
			// WritePageTree runs.
			ObjectId = pages;
		}

		internal void AddPage(int pageId, int parentId, TPaperDimensions paper)
		{
			// Each new page starts with an empty annotation list, so Hyperlink and Comment calls
			// made after this one land on it.
			pageList.Add(new PdfPage(pageId, new PdfPageContent(parentId, paper), new PdfAnnotationList()));
		}

		internal int GetPageObjectId(int pageNo)
		{
			// With 3 pages, pageNo 0 or 4 raises ErrCachedPageInexisting with the requested number
			// and the count; pageNo 3 returns the id of pageList[2].
			if (pageNo < 1 || pageNo > pageList.Count) PdfMessages.ThrowException(PdfErr.ErrCachedPageInexisting, pageNo, pageList.Count);
			return pageList[pageNo - 1].Id;
		}

		internal void WritePageTree(PdfWriter2 s, PdfDrawContext xf, SignatureManager objsf)
		{
			// The offset is recorded before any bytes of the object are written, so it points at
			// the object's start.
			xf.SetObjectOffset(ObjectId, s);
			ObjectMarkers.BeginObject(s, ObjectId);

			PdfSaveState.BeginDictionary(s);
				PdfSaveState.WriteEntry(s, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.PagesName));

				WriteKids(s, xf);
				PdfSaveState.WriteEntry(s, TPdfToken.CountName, pageList.Count);
				PdfOperators.WriteLine(s, PdfNames.GetString(TPdfToken.ResourcesName));
				resources.WriteResources(s, xf, true);
			PdfSaveState.EndDictionary(s);
			ObjectMarkers.EndObject(s);
			
			// Page objects follow the tree object; each receives its zero-based index and the
			// total count so annotation output can depend on position.
			int pageCount = pageList.Count;
			for (int i = 0; i < pageCount; i++)
			{
				PdfPage pg = pageList[i];
				PdfPageWriter.WritePage(s, ObjectId, pg, objsf, xf, i, pageCount);

				pg.Annotations.WriteObjects(s, xf);
			}

			// Resource objects are written last, after every page has had the chance to request
			// fonts, images and patterns.
			resources.WriteResourceObjects(s, xf);
		}

		private void WriteKids(PdfWriter2 s, PdfDrawContext xf)
		{
			// Kids lists page references in the same order as pageList, which sets the page order
			// in the document.
			PdfOperators.WriteLine(s, PdfNames.GetString(TPdfToken.KidsName) + " " + PdfNames.GetString(TPdfToken.OpenArray));
			for (int i = 0; i < pageList.Count; i++)
			{
				ObjectMarkers.WriteReference(s, pageList[i].Id);
			}
			PdfOperators.WriteLine(s, PdfNames.GetString(TPdfToken.CloseArray));
		}

		internal EmbeddableFont GetFontWithName(PdfWriter2 stream, TFontMapping fontMapping, Font Font, string FontName, TFontEmbed FontEmbed, TFontSubset FontSubset, bool canSetWordSpacing, ref string sourceFontFactory)
		{
			return resources.GetEmbeddedFont(stream, fontMapping, Font, FontName, FontEmbed, FontSubset, canSetWordSpacing, ref sourceFontFactory);
		}

		internal EmbeddableFont GetFont(TFontMapping fontMapping, Font Font, string FontName, TFontEmbed FontEmbed, TFontSubset FontSubset, bool canSetWordSpacing)
		{
			return resources.GetFont(fontMapping, Font, FontName, FontEmbed, FontSubset, canSetWordSpacing);
		}

		internal void WriteImage(PdfWriter2 stream, Image imgDct, Stream imgBnw, long imgBnwPos, bool BnwCompress)
		{
			resources.DrawImage(stream, imgDct, imgBnw, imgBnwPos, BnwCompress);
		}

		internal void WriteHatchBrush(PdfWriter2 stream, System.Drawing.Drawing2D.HatchBrush bHatch)
		{
			resources.AddHatchBrush(stream, bHatch.HatchStyle, bHatch.ForegroundColor);
		}
		internal void WriteTextureBrush(PdfWriter2 stream, TextureBrush tb, float[] relativeClipBounds)
		{
			resources.AddImagePattern(stream, tb.Image, relativeClipBounds);
		}

		private Color BlendColor(Color BaseColor, Color AlphaColor, float Factor)
		{
			// Linear interpolation per channel: with base R=0, target R=200 and Factor 0.25, R = 0
			// + 200*0.25 = 50.
			return ColorFactory.FromArgb((byte)(BaseColor.R + (AlphaColor.R - BaseColor.R) * Factor), (byte)(BaseColor.G + (AlphaColor.G - BaseColor.G) * Factor), (byte)(BaseColor.B + (AlphaColor.B - BaseColor.B) * Factor));
		}

		private System.Drawing.Drawing2D.ColorBlend CreateColorBlend(System.Drawing.Drawing2D.Blend blend, Color baseC, Color alphaC)
		{
			// At least two stops are produced. Only the first stop can take factor 0 and position
			// 0 as defaults, because both are reset to 1 after each stop. For example, a Factors
			// array of length 1 yields (0,0) then (1,1), a plain base-to-target blend.
			System.Drawing.Drawing2D.ColorBlend cb = new System.Drawing.Drawing2D.ColorBlend(Math.Max(blend.Factors.Length, 2));
			float factor = 0;
			float position = 0;
			for (int i = 0; i < cb.Colors.Length; i++)
			{
				if (blend.Factors.Length > 1 && i < blend.Factors.Length) factor = blend.Factors[i];
				if (blend.Positions.Length > 1 && i < blend.Positions.Length) position = blend.Positions[i];
				cb.Colors[i] = BlendColor(baseC, alphaC, factor);
				cb.Positions[i] = position;
				factor = 1;
				position = 1;
			}
			return cb;
		}

		internal void WriteLinearGradientBrush(PdfWriter2 stream, System.Drawing.Drawing2D.LinearGradientBrush lgb, RectangleF bounds, RectangleF relativeClipBounds, string softmask)
		{
			System.Drawing.Drawing2D.ColorBlend cb = null;
			// InterpolationColors is read only when Blend is null. An ArgumentException leaves cb
			// null, which sends control to the Blend fallback using the two LinearColors.
			try{ if (lgb.Blend == null) cb = lgb.InterpolationColors; } catch(ArgumentException){}
			if (cb == null) cb = CreateColorBlend(lgb.Blend, lgb.LinearColors[0], lgb.LinearColors[1]);

			int lastColor = cb.Colors.Length - 1;
			// If either end stop is not fully opaque, a two-stop grey gradient is built whose grey
			// levels equal the end alphas (alpha 128 gives grey 128). It is applied as an alpha
			// brush over bounds before the colour fill. Alphas of middle stops are not used.
			if (cb.Colors[0].A != 255 || cb.Colors[lastColor].A != 255)
			{
				System.Drawing.Drawing2D.ColorBlend cbA = new System.Drawing.Drawing2D.ColorBlend(2);
				cbA.Colors[0] = ColorFactory.FromArgb(cb.Colors[0].A, cb.Colors[0].A, cb.Colors[0].A);
				cbA.Positions[0] = 0;
				cbA.Colors[1] = ColorFactory.FromArgb(cb.Colors[lastColor].A, cb.Colors[lastColor].A, cb.Colors[lastColor].A);
				cbA.Positions[1] = 1;
				GradientShading alphaShader = resources.GetOrAddGradient(GradientSource.Linear, cbA, bounds, bounds.Location, relativeClipBounds, softmask);
				WriteAlphaCommand(stream, 255, TPdfToken.CommandSetAlphaBrush, alphaShader.GetFillCommand(), PdfFormat.FormatRectangleCorners(bounds, true));
			}
			resources.AddGradientFill(stream, GradientSource.Linear, cb, bounds, bounds.Location, relativeClipBounds, softmask);
		}

		internal void WritePathGradientBrush(PdfWriter2 stream, System.Drawing.Drawing2D.PathGradientBrush bPath, RectangleF bounds, RectangleF relativeClipBounds, PointF relativeCenter, string softmask)
		{
			System.Drawing.Drawing2D.ColorBlend cb = null;
			try { cb = bPath.InterpolationColors; }	catch (ArgumentException) { }
			// A missing or single-colour InterpolationColors falls back to a blend from
			// SurroundColors[0] toward CenterColor.
			if (cb == null || cb.Colors.Length == 1) cb = CreateColorBlend(bPath.Blend, bPath.SurroundColors[0], bPath.CenterColor);

			int lastColor = cb.Colors.Length - 1;
			if (cb.Colors[0].A != 255 || cb.Colors[lastColor].A != 255)
			{
				System.Drawing.Drawing2D.ColorBlend cbA = new System.Drawing.Drawing2D.ColorBlend(2);
				cbA.Colors[0] = ColorFactory.FromArgb(cb.Colors[0].A, cb.Colors[0].A, cb.Colors[0].A);
				cbA.Positions[0] = 0;
				cbA.Colors[1] = ColorFactory.FromArgb(cb.Colors[lastColor].A, cb.Colors[lastColor].A, cb.Colors[lastColor].A);
				cbA.Positions[1] = 1;
				// The alpha shading is centred on the brush's CenterPoint, while the colour fill
				// below uses relativeCenter.
				GradientShading alphaShader = resources.GetOrAddGradient(GradientSource.Radial, cbA, bounds, bPath.CenterPoint, relativeClipBounds, softmask);
				WriteAlphaCommand(stream, 255, TPdfToken.CommandSetAlphaBrush, alphaShader.GetFillCommand(), PdfFormat.FormatRectangleCorners(bounds, true));
			}
			
			resources.AddGradientFill(stream, GradientSource.Radial, cb, bounds, relativeCenter, relativeClipBounds, softmask);
		}

		internal void WriteAlphaCommand(PdfWriter2 stream, int alpha, TPdfToken st, string softMask, string Mask)
		{
			resources.DrawExtGState(stream, alpha, st, softMask, Mask);
		}

		internal void Hyperlink(float left, float top, float width, float height, string url)
		{
			// Annotations always go to the last added page; they are dropped when no page exists
			// yet.
			if (pageList.Count <= 0) return;
			pageList[pageList.Count - 1].Annotations.Add(new PdfLinkAnnotation(left, top, width, height, url));
		}

		internal void Comment(float left, float top, float width, float height, string text, TPdfCommentProperties properties)
		{
			if (pageList.Count <= 0) return;
			pageList[pageList.Count - 1].Annotations.Add(new PdfCommentAnnotation(left, top, width, height, text, properties));
		}


		/// <summary>
		/// Returns the page which contains a particular signature.
		/// </summary>
		internal PdfPage GetSignaturePage(TPdfSignature sig)
		{
			// FindPageIndex yields a zero-based index, used directly into pageList.
			int pageNo = SignatureManager.FindPageIndex(sig, pageList.Count);
			return pageList[pageNo];
		}

	}

	internal static class PdfPageWriter
	{
		internal static void WritePage(PdfWriter2 xr, int parentId, PdfPage pg, SignatureManager bm, PdfDrawContext xf, int pgIx, int pageCntCached)
		{
			xf.SetObjectOffset(pg.Id, xr);
			ObjectMarkers.BeginObject(xr, pg.Id);

			PdfSaveState.BeginDictionary(xr);
				PdfSaveState.WriteEntry(xr, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.PageName));
				PdfSaveState.WriteEntry(xr, TPdfToken.ParentName, ObjectMarkers.GetReference(parentId));
				PdfSaveState.WriteEntry(xr, TPdfToken.ContentsName, ObjectMarkers.GetReference(pg.Content.StreamId));
				// Each stored dimension is scaled by 72/100 to give the MediaBox in points, so a
				// width of 850 becomes 612.
				PdfSaveState.WriteEntry(xr, TPdfToken.MediaBoxName, PdfNames.GetString(TPdfToken.OpenArray) + "0 0 " + 
				                                   PdfFormat.FormatNumber(pg.Content.Dimensions.Width * 72f / 100f) + " " + 
												   PdfFormat.FormatNumber(pg.Content.Dimensions.Height * 72f / 100f) + PdfNames.GetString(TPdfToken.CloseArray));
				
				// The Annots entry is written only when the page has annotations for this page
				// index and count, including any the signature manager contributes.
				if (pg.Annotations.HasAnnotations(bm, pgIx, pageCntCached))
				{
					PdfSaveState.WriteEntry(xr, TPdfToken.AnnotsName, pg.Annotations.WriteReferences(xr, xf, bm, pgIx, pageCntCached));
				}

			PdfSaveState.EndDictionary(xr);
			ObjectMarkers.EndObject(xr);
		}
	}

	internal class PdfDocumentInfo : PdfSaveState
	{
		internal int ObjectId;

		internal void WriteInfo(PdfWriter2 stream, PdfDrawContext objf, TPdfProperties properties)
		{
			// Unlike the page tree, this object gets a fresh id registered at write time, so
			// calling WriteInfo again registers another object.
			ObjectId = objf.RegisterObject(stream);
			ObjectMarkers.BeginObject(stream, ObjectId);
				PdfSaveState.BeginDictionary(stream);
				// Null or empty properties are left out of the dictionary entirely.
				if (properties.Title != null && properties.Title.Length > 0) PdfSaveState.WriteTextEntry(stream, TPdfToken.TitleName, properties.Title);
				if (properties.Author != null && properties.Author.Length > 0) PdfSaveState.WriteTextEntry(stream, TPdfToken.AuthorName, properties.Author);
				if (properties.Subject != null && properties.Subject.Length > 0) PdfSaveState.WriteTextEntry(stream, TPdfToken.SubjectName, properties.Subject);
				if (properties.Keywords != null && properties.Keywords.Length > 0) PdfSaveState.WriteTextEntry(stream, TPdfToken.KeywordsName, properties.Keywords);
				if (properties.Creator != null && properties.Creator.Length > 0) PdfSaveState.WriteTextEntry(stream, TPdfToken.CreatorName, properties.Creator);
				string producer = PdfNames.GetString(TPdfToken.Producer);
				// The executing assembly's version is appended to the producer prefix.
				producer += Assembly.GetExecutingAssembly().GetName().Version.ToString();
				if (producer != null && producer.Length > 0) PdfSaveState.WriteTextEntry(stream, TPdfToken.ProducerName, producer);
				// The creation date is the local clock at the moment of writing.
				DateTime d = DateTime.Now;
				PdfSaveState.WriteEntry(stream, TPdfToken.CreationDateName, PdfDates.FormatDate(d));
				PdfSaveState.EndDictionary(stream);
			ObjectMarkers.EndObject(stream);
		}
	}

	internal class PdfCertificationWriter : PdfSaveState
	{
		/// <summary>
		/// -1 means no certification object has been registered yet.
		/// </summary>
		private int certId = -1;

		internal void WriteCertification(PdfWriter2 stream, PdfDrawContext objf, int p12certId)
		{
			// Without a certificate object id (negative p12certId), nothing is written.
			if (EnsureCertificationId(stream, objf, p12certId) < 0) return;

			objf.SetObjectOffset(certId, stream);
			ObjectMarkers.BeginObject(stream, certId);

				PdfSaveState.BeginDictionary(stream);

					PdfSaveState.WriteEntry(stream, TPdfToken.DocMDPName, ObjectMarkers.GetReference(p12certId));

				PdfSaveState.EndDictionary(stream);
			ObjectMarkers.EndObject(stream);
		}

		/// <summary>
		/// The number of the certification object, or -1 if there are no certificates
		/// </summary>
		internal int EnsureCertificationId(PdfWriter2 stream, PdfDrawContext objf, int p12certId)
		{
			if (p12certId < 0) return -1;

			// The id is registered once and reused on later calls, so it can be referenced before
			// WriteCertification writes the object.
			if (certId < 0) certId = objf.RegisterObject(stream);
			return certId;
		}
	}
}
