namespace FlexCel.Render
{
	/// <summary>
	/// Format of the images an HTML export writes.
	/// </summary>
	public enum THtmlImageFormat
	{
		/// <summary>PNG images.</summary>
		Png,
		/// <summary>GIF images.</summary>
		Gif,
		/// <summary>JPEG images.</summary>
		Jpeg
	}

	/// <summary>
	/// How the image files of an HTML export are named.
	/// </summary>
	public enum TImageNaming
	{
		/// <summary>After the HTML file, the sheet and a number.</summary>
		Default,
		/// <summary>With a new GUID each.</summary>
		Guid
	}
}

namespace App.Spreadsheets
{
	/// <summary>
	/// Kind of a file an HTML export writes.
	/// </summary>
	internal enum FileKind
	{
		html,
		css,
		image
	}
}
