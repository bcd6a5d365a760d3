using System;

namespace FlexCel.Pdf
{
	/// <summary>
	/// Whether the fonts embedded in the PDF file carry only the characters used, or all of them.
	/// </summary>
	public enum TFontSubset
	{
		/// <summary>Only the characters used are embedded.</summary>
		Subset,
		/// <summary>The whole font is embedded.</summary>
		DontSubset
	}

	/// <summary>
	/// Which fonts are embedded in the PDF file.
	/// </summary>
	public enum TFontEmbed
	{
		/// <summary>Every font is embedded.</summary>
		Embed,
		/// <summary>No font is embedded, except those that the font file says must be.</summary>
		None,
		/// <summary>Only symbol fonts are embedded.</summary>
		OnlySymbolFonts
	}

	/// <summary>
	/// Which fonts are replaced by the 14 standard fonts every PDF reader has.
	/// </summary>
	public enum TFontMapping
	{
		/// <summary>Arial, Times New Roman and Courier New are replaced by Helvetica, Times and Courier.</summary>
		ReplaceStandardFonts,
		/// <summary>Every font is replaced by the nearest standard font.</summary>
		ReplaceAllFonts,
		/// <summary>No font is replaced.</summary>
		DontReplaceFonts
	}

	/// <summary>
	/// Kind of a PDF comment annotation.
	/// </summary>
	public enum TPdfCommentType
	{
		/// <summary>A note with an icon.</summary>
		Text,
		/// <summary>A rectangle drawn on the page.</summary>
		Square,
		/// <summary>An ellipse drawn on the page.</summary>
		Circle
	}

	/// <summary>
	/// Icon of a collapsed PDF comment.
	/// </summary>
	public enum TPdfCommentIcon
	{
		/// <summary>Comment icon.</summary>
		Comment,
		/// <summary>Help icon.</summary>
		Help,
		/// <summary>Insert icon.</summary>
		Insert,
		/// <summary>Key icon.</summary>
		Key,
		/// <summary>New paragraph icon.</summary>
		NewParagraph,
		/// <summary>Note icon.</summary>
		Note,
		/// <summary>Paragraph icon.</summary>
		Paragraph,
		/// <summary>No icon.</summary>
		NoIcon
	}

	/// <summary>
	/// What can be changed in a signed PDF without breaking the signature.
	/// </summary>
	public enum TPdfAllowedChanges
	{
		/// <summary>No change.</summary>
		None,
		/// <summary>Filling forms, page templates and signing.</summary>
		FillingForms_PageTemplates_Signing,
		/// <summary>Filling forms, page templates, signing and annotations.</summary>
		FillingForms_PageTemplates_Signing_Annotations
	}
}
