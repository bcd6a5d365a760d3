/*
 * Writes a PDF ExtGState resource that sets a transparency and can carry a luminosity soft mask.
 * WriteCommand puts "/GS<id> gs" into a content stream, and WriteObject writes the dictionary
 * object that this name refers to. When softMask is not empty, the mask is written as a separate
 * Form XObject right after the dictionary, under an object number reserved while the dictionary is
 * still open. CompareTo orders states by value, operation, softMask and maskBox.
 */
using System;
using System.Globalization;
using System.Text;
using FlexCel.Pdf;

namespace Formatting
{
	/// <summary>
	/// A graphic state with a transparency: operation is the alpha entry (e.g. /ca), value 0..255. With a soft mask,
	/// softMask holds the commands that paint the mask and maskBox its bounding box.
	/// </summary>
	internal class ExtGState : PdfResource, IComparable
	{
		private readonly int value;
		private readonly TPdfToken operation;
		private readonly string softMask;
		private readonly string maskBox;

		internal ExtGState(int id, int aValue, TPdfToken aOperation, string aSoftMask, string aMaskBox) : base(id, TPdfToken.ExtGStateName)
		{
			value = aValue;
			operation = aOperation;
			softMask = aSoftMask;
			maskBox = aMaskBox;
		}

		protected override string Name
		{
			get { return "/GS" + ResourceId.ToString(CultureInfo.InvariantCulture); }
		}

		internal void WriteCommand(PdfWriter2 writer)
		{
			PdfOperators.WriteLine(writer, Name + " gs");
		}

		internal void WriteObject(PdfWriter2 writer, PdfDrawContext context)
		{
			context.SetObjectOffset(ObjectNumber, writer);
			ObjectMarkers.BeginObject(writer, ObjectNumber);
			PdfSaveState.BeginDictionary(writer);
			PdfSaveState.WriteEntry(writer, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.ExtGStateName));
			// The 0..255 value is scaled to 0..1, so 255 writes 1 and 51 writes 0.2.
			PdfOperators.WriteLine(writer, PdfNames.GetString(operation) + " " + PdfFormat.FormatNumber(value / 255.0));
			int maskObject = -1;
			if (!string.IsNullOrEmpty(softMask))
			{
				// The mask needs its object number now, because the /SMask reference goes inside
				// this dictionary. The mask object itself can only start after this one ends.
				maskObject = context.NewObjectNumber(writer);
				PdfOperators.WriteLine(writer, "/SMask << /Type /Mask /S /Luminosity /G " + ObjectMarkers.GetReference(maskObject) + " >>");
			}
			PdfSaveState.EndDictionary(writer);
			ObjectMarkers.EndObject(writer);
			if (maskObject < 0) return;

			// Length is the byte count of the ASCII mask commands.
			byte[] content = Encoding.ASCII.GetBytes(softMask);
			context.SetObjectOffset(maskObject, writer);
			ObjectMarkers.BeginObject(writer, maskObject);
			PdfSaveState.BeginDictionary(writer);
			PdfSaveState.WriteEntry(writer, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.XObjectName));
			PdfSaveState.WriteEntry(writer, TPdfToken.SubtypeName, "/Form");
			PdfSaveState.WriteEntry(writer, TPdfToken.BBoxName, maskBox);
			PdfOperators.WriteLine(writer, "/Group << /S /Transparency /CS /DeviceRGB >>");
			PdfSaveState.WriteEntry(writer, TPdfToken.LengthName, content.Length);
			PdfSaveState.EndDictionary(writer);
			StreamMarkers.BeginStream(writer);
			writer.Write(content);
			StreamMarkers.EndStream(writer);
			ObjectMarkers.EndObject(writer);
		}

		public int CompareTo(object obj)
		{
			ExtGState other = obj as ExtGState;
			// Anything that is not an ExtGState compares as -1.
			if (other == null) return -1;
			int result = value.CompareTo(other.value);
			if (result != 0) return result;
			result = operation.CompareTo(other.operation);
			if (result != 0) return result;
			result = string.CompareOrdinal(softMask, other.softMask);
			if (result != 0) return result;
			return string.CompareOrdinal(maskBox, other.maskBox);
		}
	}
}
