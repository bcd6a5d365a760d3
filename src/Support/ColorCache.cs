using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// A color as a record read it: the palette index it had, and the extended color that replaced it,
	/// so an unchanged color is written back with its own index.
	/// </summary>
	internal struct ColorCache
	{
		internal TExcelColor ExtendedColor;
		internal int Argb;
		/// <summary>
		/// The index as read, kept so an unchanged color is written back with it.
		/// </summary>
		internal int RawIndex;
		internal TDrawingColor ThemeColor;
	}
}
