using System.Globalization;
using FlexCel.Pdf;

namespace Formatting
{
	/// <summary>
	/// A named resource of the pages (pattern, shading, image, graphic state), written once as an object.
	/// </summary>
	internal abstract class PdfResource
	{
		protected readonly int ResourceId;
		protected int ObjectNumber;
		private readonly TPdfToken prefix;

		protected PdfResource(int id, TPdfToken aPrefix)
		{
			ResourceId = id;
			prefix = aPrefix;
		}

		/// <summary>
		/// The name of the resource in the resource dictionary.
		/// </summary>
		protected virtual string Name
		{
			get { return PdfNames.GetString(prefix) + ResourceId.ToString(CultureInfo.InvariantCulture); }
		}

		/// <summary>
		/// Writes the entry of the resource dictionary, and numbers the object that WriteObject writes later.
		/// </summary>
		internal void WriteReference(PdfWriter2 writer, PdfDrawContext context)
		{
			ObjectNumber = context.NewObjectNumber(writer);
			PdfOperators.WriteLine(writer, Name + " " + ObjectMarkers.GetReference(ObjectNumber));
		}

		internal void WritePatternReference(PdfWriter2 writer, PdfDrawContext context)
		{
			WriteReference(writer, context);
		}
	}

	/// <summary>
	/// A tiling pattern used to fill.
	/// </summary>
	internal abstract class PatternBase : PdfResource
	{
		protected PatternBase(int id, TPdfToken aPrefix) : base(id, aPrefix)
		{
		}
	}

	/// <summary>
	/// How the colors of a gradient spread.
	/// </summary>
	internal enum GradientSource
	{
		/// <summary>Along a line (axial shading, type 2).</summary>
		Linear,
		/// <summary>From a center outwards (shading type 3).</summary>
		Radial
	}
}
