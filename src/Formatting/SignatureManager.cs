/*
 * Signs a PDF in two passes. While the file is written, WriteObjects writes the signature field
 * and the signature dictionary, leaving a blank /ByteRange and a run of zeros in /Contents and
 * recording their byte offsets. Once the whole file is in memory, Sign fills /ByteRange with the
 * spans outside /Contents, feeds those spans to the signer and writes the hex signature over the
 * zeros before copying the bytes out. Sign relies on WriteObjects having run first, because it
 * uses the offsets and length stored there.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using FlexCel.Pdf;

namespace Formatting
{
	/// <summary>
	/// Writes the signature field and the signature dictionary of a signed PDF, and signs the finished file: the
	/// signature covers the whole file but its /Contents, as /ByteRange says (PDF 1.7, 12.8).
	/// </summary>
	internal class SignatureManager
	{
		/// <summary>
		/// Room kept for each of the three numbers Sign writes into /ByteRange after the leading 0,
		/// plus one space for each.
		/// </summary>
		private const int ByteRangeWidth = 10;
		private readonly TPdfSignature signature;
		private readonly TPdfSigner signer;
		private int fieldId = -1;
		private int signatureId = -1;
		private long byteRangePosition = -1;
		private long contentsPosition = -1;
		private int contentsLength;

		internal SignatureManager(TPdfSignature aSignature)
		{
			signature = aSignature;
			// One signer serves the whole signing: WriteObjects asks it for a size estimate, and
			// Sign hashes with it, signs and disposes of it.
			signer = aSignature.SignerFactory.CreateSigner();
		}

		/// <summary>
		/// Index of the page that shows the signature: the page of a visible signature (the last page when it doesn't
		/// exist), else the first.
		/// </summary>
		internal static int FindPageIndex(TPdfSignature sig, int pageCount)
		{
			TPdfVisibleSignature visible = sig as TPdfVisibleSignature;
			// With 5 pages, an invisible signature gives 0, a visible one on page 3 gives 2, and
			// one on page 0 or 9 gives 4.
			if (visible == null || pageCount <= 0) return 0;
			if (visible.Page < 1 || visible.Page > pageCount) return pageCount - 1;
			return visible.Page - 1;
		}

		internal bool IsOnPage(int pageIndex, int pageCount)
		{
			return FindPageIndex(signature, pageCount) == pageIndex;
		}

		internal int GetFieldId(PdfWriter2 writer, PdfDrawContext context)
		{
			// Numbered on first request only, so the page's /Annots, the /AcroForm entry and the
			// field object all use the same number, whichever of them asks first.
			if (fieldId < 0) fieldId = context.NewObjectNumber(writer);
			return fieldId;
		}

		internal int GetSignatureId(PdfWriter2 writer, PdfDrawContext context)
		{
			if (signatureId < 0) signatureId = context.NewObjectNumber(writer);
			return signatureId;
		}

		internal string GetAcroForm(PdfWriter2 writer, PdfDrawContext context)
		{
			return "/AcroForm << /Fields [" + ObjectMarkers.GetReference(GetFieldId(writer, context)) + "] /SigFlags 3 >>";
		}

		/// <summary>
		/// Writes the signature field (a widget on its page) and the signature dictionary with room for the signature.
		/// </summary>
		internal void WriteObjects(PdfWriter2 writer, PdfDrawContext context, int pageId)
		{
			int field = GetFieldId(writer, context);
			int sig = GetSignatureId(writer, context);
			context.SetObjectOffset(field, writer);
			ObjectMarkers.BeginObject(writer, field);
			PdfSaveState.BeginDictionary(writer);
			PdfSaveState.WriteEntry(writer, TPdfToken.TypeName, "/Annot");
			PdfSaveState.WriteEntry(writer, TPdfToken.SubtypeName, "/Widget");
			PdfOperators.WriteLine(writer, "/FT /Sig /F 132");
			TPdfVisibleSignature visible = signature as TPdfVisibleSignature;
			string rect = visible == null ? "[0 0 0 0]" : PdfFormat.FormatRectangleCorners(visible.Rect, true);
			PdfOperators.WriteLine(writer, "/Rect " + rect);
			PdfOperators.WriteLine(writer, "/P " + ObjectMarkers.GetReference(pageId));
			PdfOperators.WriteLine(writer, "/T " + PdfSaveState.TextString(signature.Name));
			PdfOperators.WriteLine(writer, "/V " + ObjectMarkers.GetReference(sig));
			PdfSaveState.EndDictionary(writer);
			ObjectMarkers.EndObject(writer);

			// Two hex digits per byte, with 64 spare bytes over the estimate: an estimate of 1000
			// reserves 2128 digits.
			contentsLength = (signer.EstimateLength() + 64) * 2;
			context.SetObjectOffset(sig, writer);
			ObjectMarkers.BeginObject(writer, sig);
			PdfSaveState.BeginDictionary(writer);
			PdfSaveState.WriteEntry(writer, TPdfToken.TypeName, "/Sig");
			PdfOperators.WriteLine(writer, "/Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached");
			if (!string.IsNullOrEmpty(signature.Reason)) PdfOperators.WriteLine(writer, "/Reason " + PdfSaveState.TextString(signature.Reason));
			if (!string.IsNullOrEmpty(signature.Location)) PdfOperators.WriteLine(writer, "/Location " + PdfSaveState.TextString(signature.Location));
			if (!string.IsNullOrEmpty(signature.ContactInfo)) PdfOperators.WriteLine(writer, "/ContactInfo " + PdfSaveState.TextString(signature.ContactInfo));
			DateTime date = signature.SignDate == DateTime.MinValue ? DateTime.Now : signature.SignDate;
			PdfOperators.WriteLine(writer, "/M " + PdfDates.FormatDate(date));
			PdfOperators.WriteLine(writer, "/Reference [<< /Type /SigRef /TransformMethod /DocMDP /TransformParams << /Type /TransformParams /P "
				+ signature.GetPermissionLevel().ToString(CultureInfo.InvariantCulture) + " /V /1.2 >> >>]");
			PdfOperators.Write(writer, "/ByteRange ");
			// Position counts the bytes written to the output, so this is the offset in the
			// finished file where Sign patches the bytes in place.
			byteRangePosition = writer.Position;
			// The placeholder is 37 characters long, and Sign pads its text to the same width so
			// that no later byte moves.
			PdfOperators.WriteLine(writer, "[0 " + new string(' ', 3 * (ByteRangeWidth + 1)) + "]");
			PdfOperators.Write(writer, "/Contents ");
			contentsPosition = writer.Position;
			PdfOperators.WriteLine(writer, "<" + new string('0', contentsLength) + ">");
			PdfSaveState.EndDictionary(writer);
			ObjectMarkers.EndObject(writer);
		}

		/// <summary>
		/// Fills /ByteRange and /Contents of the finished file in data, and copies it to output.
		/// </summary>
		internal void Sign(byte[] data, Stream output)
		{
			long start = contentsPosition;
			// The angle brackets are left out of the signed bytes too, so end lies past the
			// closing '>': contents at 1000 with 2128 digits give the spans from 0 to 1000 and
			// from 3130 to the end.
			long end = contentsPosition + contentsLength + 2;
			string ranges = "0 " + start.ToString(CultureInfo.InvariantCulture) + " " + end.ToString(CultureInfo.InvariantCulture) + " " + (data.Length - end).ToString(CultureInfo.InvariantCulture);
			byte[] rangeBytes = Encoding.ASCII.GetBytes(("[" + ranges).PadRight(3 * (ByteRangeWidth + 1) + 3) + "]");
			Array.Copy(rangeBytes, 0, data, byteRangePosition, rangeBytes.Length);

			// Only the two spans named in /ByteRange are hashed, and /ByteRange has already been
			// filled in by then.
			signer.Write(data, 0, (int)start);
			signer.Write(data, (int)end, (int)(data.Length - end));
			byte[] sig = signer.GetSignature();
			signer.Dispose();
			string hex = PdfFormat.FormatHexBytes(sig, false);
			// A signature bigger than the reserved room can't be placed without moving every later
			// byte, so it is an error.
			if (hex.Length > contentsLength) PdfMessages.ThrowException(PdfErr.ErrSignatureTooLarge, sig.Length);
			byte[] hexBytes = Encoding.ASCII.GetBytes(hex);
			// Written just past '<', so a shorter signature leaves trailing zeros inside
			// /Contents.
			Array.Copy(hexBytes, 0, data, start + 1, hexBytes.Length);
			output.Write(data, 0, data.Length);
		}
	}
}
