using System;

namespace FlexCel.Pdf
{
	/// <summary>Handler for the GetFontData event.</summary>
	public delegate void GetFontDataEventHandler(object sender, GetFontDataEventArgs e);

	/// <summary>Handler for the GetFontFolder event.</summary>
	public delegate void GetFontFolderEventHandler(object sender, GetFontFolderEventArgs e);

	/// <summary>Handler for the FontEmbed event.</summary>
	public delegate void FontEmbedEventHandler(object sender, FontEmbedEventArgs e);
}
