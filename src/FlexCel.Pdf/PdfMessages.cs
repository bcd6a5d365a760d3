using System;
using System.Globalization;

namespace FlexCel.Pdf
{
	/// <summary>
	/// Errors of the PDF engine.
	/// </summary>
	public enum PdfErr
	{
		/// <summary>The font file can't be found or read.</summary>
		CannotReadFontFile,
		/// <summary>A value can't be blank.</summary>
		CanNotBeBlank,
		/// <summary>A value is not in the enumeration.</summary>
		InvalidEnumValue,
		/// <summary>The cached page doesn't exist.</summary>
		ErrCachedPageInexisting,
		/// <summary>The image is not a valid PNG.</summary>
		ErrInvalidPngImage,
		/// <summary>The font file is not a TrueType font.</summary>
		ErrInvalidFont,
		/// <summary>The signature is larger than the room kept for it.</summary>
		ErrSignatureTooLarge
	}

	/// <summary>
	/// An error of the PDF engine.
	/// </summary>
	public class FlexCelPdfException : Exception
	{
		private readonly PdfErr errorCode;

		/// <summary>Creates an exception with the message and code of the error.</summary>
		public FlexCelPdfException(string message, PdfErr aErrorCode) : base(message)
		{
			errorCode = aErrorCode;
		}

		/// <summary>The code of the error.</summary>
		public PdfErr ErrorCode { get { return errorCode; } }
	}

	internal static class PdfMessages
	{
		private static string GetString(PdfErr err)
		{
			switch (err)
			{
				case PdfErr.CannotReadFontFile: return "Can't read the font file for font \"{0}\".";
				case PdfErr.CanNotBeBlank: return "The value \"{0}\" can't be blank or contain dots.";
				case PdfErr.InvalidEnumValue: return "Invalid value: {0}.";
				case PdfErr.ErrCachedPageInexisting: return "Page {0} doesn't exist. There are {1} pages.";
				case PdfErr.ErrInvalidPngImage: return "The image is not a valid PNG image.";
				case PdfErr.ErrInvalidFont: return "The font file \"{0}\" is not a valid TrueType font.";
				case PdfErr.ErrSignatureTooLarge: return "The signature ({0} bytes) is larger than the room kept for it.";
			}
			return err.ToString();
		}

		internal static void ThrowException(PdfErr err, params object[] args)
		{
			throw new FlexCelPdfException(string.Format(CultureInfo.CurrentCulture, GetString(err), args), err);
		}
	}
}
