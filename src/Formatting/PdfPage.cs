/*
 * Models the pages of a PDF as plain holders (page object number, content stream number and size)
 * plus the annotations drawn on them. A page's PdfAnnotationList first takes object numbers for
 * its annotations from the shared PdfDrawContext while the page's /Annots array is written. The
 * annotation objects are written afterwards, each recording its byte offset in that same context
 * for the cross reference table. Each annotation writes the common /Type and /Rect entries and
 * leaves the entries of its kind to a subclass.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FlexCel.Pdf;

namespace Formatting
{
	/// <summary>
	/// Size of a PDF page in 1/100 inch.
	/// </summary>
	internal struct TPaperDimensions
	{
		internal readonly float Width;
		internal readonly float Height;

		internal TPaperDimensions(float aWidth, float aHeight)
		{
			Width = aWidth;
			Height = aHeight;
		}
	}

	/// <summary>
	/// A page of the page tree: its object, its content stream and its annotations.
	/// </summary>
	internal class PdfPage
	{
		internal readonly int Id;
		internal readonly PdfPageContent Content;
		internal readonly PdfAnnotationList Annotations;

		internal PdfPage(int aId, PdfPageContent aContent, PdfAnnotationList aAnnotations)
		{
			Id = aId;
			Content = aContent;
			Annotations = aAnnotations;
		}
	}

	/// <summary>
	/// The content stream object of a page and the page size.
	/// </summary>
	internal class PdfPageContent
	{
		internal readonly int StreamId;
		internal readonly TPaperDimensions Dimensions;

		internal PdfPageContent(int aStreamId, TPaperDimensions aDimensions)
		{
			StreamId = aStreamId;
			Dimensions = aDimensions;
		}
	}

	/// <summary>
	/// An annotation of a page, in PDF coordinates (points from the bottom left corner of the page).
	/// </summary>
	internal abstract class PdfAnnotation
	{
		protected readonly float Left, Top, Width, Height;
		/// <summary>
		/// Stays 0 until PdfAnnotationList.WriteReferences numbers the annotation, so references
		/// must be written before WriteObject runs.
		/// </summary>
		internal int ObjectId;

		protected PdfAnnotation(float aLeft, float aTop, float aWidth, float aHeight)
		{
			Left = aLeft; Top = aTop; Width = aWidth; Height = aHeight;
		}

		protected string Rect
		{
			get
			{
				// PDF rectangles give the lower left and then the upper right corner, with y
				// growing upwards, so Top is the upper edge and Top - Height the lower one: Left
				// 72, Top 700, Width 100 and Height 20 give [72 680 172 700].
				return PdfNames.GetString(TPdfToken.OpenArray) + PdfFormat.FormatNumber(Left) + " " + PdfFormat.FormatNumber(Top - Height) + " "
					+ PdfFormat.FormatNumber(Left + Width) + " " + PdfFormat.FormatNumber(Top) + PdfNames.GetString(TPdfToken.CloseArray);
			}
		}

		internal void WriteObject(PdfWriter2 writer, PdfDrawContext context)
		{
			// The offset is taken before the object header so that the cross reference entry
			// points at the "n 0 obj" line.
			context.SetObjectOffset(ObjectId, writer);
			ObjectMarkers.BeginObject(writer, ObjectId);
			PdfSaveState.BeginDictionary(writer);
			PdfSaveState.WriteEntry(writer, TPdfToken.TypeName, "/Annot");
			PdfOperators.WriteLine(writer, "/Rect " + Rect);
			WriteEntries(writer);
			PdfSaveState.EndDictionary(writer);
			ObjectMarkers.EndObject(writer);
		}

		protected abstract void WriteEntries(PdfWriter2 writer);
	}

	internal class PdfLinkAnnotation : PdfAnnotation
	{
		private readonly string url;

		internal PdfLinkAnnotation(float aLeft, float aTop, float aWidth, float aHeight, string aUrl) : base(aLeft, aTop, aWidth, aHeight)
		{
			url = aUrl;
		}

		protected override void WriteEntries(PdfWriter2 writer)
		{
			PdfSaveState.WriteEntry(writer, TPdfToken.SubtypeName, "/Link");
			PdfOperators.WriteLine(writer, "/Border [0 0 0]");
			PdfOperators.WriteLine(writer, "/A << /S /URI /URI " + PdfSaveState.TextString(url) + " >>");
		}
	}

	internal class PdfCommentAnnotation : PdfAnnotation
	{
		private readonly string text;
		private readonly TPdfCommentProperties properties;

		internal PdfCommentAnnotation(float aLeft, float aTop, float aWidth, float aHeight, string aText, TPdfCommentProperties aProperties) : base(aLeft, aTop, aWidth, aHeight)
		{
			text = aText;
			properties = aProperties;
		}

		protected override void WriteEntries(PdfWriter2 writer)
		{
			// Without properties the annotation is a plain text note, and only its subtype and
			// contents are written.
			TPdfCommentType kind = properties == null ? TPdfCommentType.Text : properties.CommentType;
			PdfSaveState.WriteEntry(writer, TPdfToken.SubtypeName, "/" + kind.ToString());
			PdfSaveState.WriteTextEntry(writer, TPdfToken.ContentsName, text);
			if (properties == null) return;
			if (kind == TPdfCommentType.Text && properties.Icon != TPdfCommentIcon.NoIcon) PdfOperators.WriteLine(writer, "/Name /" + properties.Icon.ToString());
			PdfOperators.WriteLine(writer, "/CA " + PdfFormat.FormatNumber(properties.Opacity));
			// A text note shows its background color as /C, while other kinds use /C for the line
			// and, below, /IC for the interior.
			PdfOperators.WriteLine(writer, "/C [" + PdfFormat.ToString(kind == TPdfCommentType.Text ? properties.BackgroundColor : properties.LineColor) + "]");
			if (kind != TPdfCommentType.Text) PdfOperators.WriteLine(writer, "/IC [" + PdfFormat.ToString(properties.BackgroundColor) + "]");
		}
	}

	/// <summary>
	/// The annotations of a page. The signature field is added to the page the signature is on.
	/// </summary>
	internal class PdfAnnotationList
	{
		private readonly List<PdfAnnotation> annotations = new List<PdfAnnotation>();

		internal void Add(PdfAnnotation annotation)
		{
			annotations.Add(annotation);
		}

		internal bool HasAnnotations(SignatureManager signatures, int pageIndex, int pageCount)
		{
			// True when the page needs an /Annots entry, because it has its own annotations or it
			// is the page that carries the signature field.
			return annotations.Count > 0 || (signatures != null && signatures.IsOnPage(pageIndex, pageCount));
		}

		internal string WriteReferences(PdfWriter2 writer, PdfDrawContext context, SignatureManager signatures, int pageIndex, int pageCount)
		{
			StringBuilder sb = new StringBuilder(PdfNames.GetString(TPdfToken.OpenArray));
			foreach (PdfAnnotation a in annotations)
			{
				// Numbers are handed out here in list order, so two annotations after object 9
				// yield "[10 0 R 11 0 R ]", and WriteObjects then writes the objects under those
				// numbers.
				a.ObjectId = context.NewObjectNumber(writer);
				sb.Append(ObjectMarkers.GetReference(a.ObjectId)).Append(' ');
			}
			if (signatures != null && signatures.IsOnPage(pageIndex, pageCount))
			{
				// The SignatureManager keeps the field number once it is made, so this reference
				// matches the field object it writes later.
				sb.Append(ObjectMarkers.GetReference(signatures.GetFieldId(writer, context))).Append(' ');
			}
			return sb.Append(PdfNames.GetString(TPdfToken.CloseArray)).ToString();
		}

		internal void WriteObjects(PdfWriter2 writer, PdfDrawContext context)
		{
			foreach (PdfAnnotation a in annotations) a.WriteObject(writer, context);
		}
	}
}
