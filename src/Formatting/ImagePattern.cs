/*
 * Writes an image as a PDF tiling pattern. WritePatternColor emits the operators that select this
 * pattern, by its resource id, as the current fill color. WritePatternObject writes the pattern
 * dictionary and a content stream that scales and draws the image, then the image object itself.
 * The pattern cell uses the image's pixel size for both bounding box and step, and the supplied
 * matrix places it on the page.
 */
using System;
using System.Text;
using System.Drawing;
using System.Globalization;
using FlexCel.Pdf;


namespace Formatting
{
   internal class ImagePattern: PatternBase, IComparable
	{
		private ImageResource image;
		private int width;
		private int height;
		private float[] matrix;


		/// <summary>
		/// Width and height are read once from the image; aMatrix is stored by reference, not
		/// copied.
		/// </summary>
		public ImagePattern(int aIndex, System.Drawing.Image aImg, float[] aMatrix): base(aIndex, TPdfToken.PatternPrefix)
		{
			width = aImg.Width;
			height = aImg.Height;

			matrix = aMatrix;
			image = new ImageResource(aImg, 0, null, -1L, false);
		}

		public void WritePatternColor(PdfWriter2 aStream)
		{
			PdfOperators.WriteLine(aStream, PdfNames.GetString(TPdfToken.PatternName) + " " + PdfNames.GetString(TPdfToken.Commandcs) + " " + PdfNames.GetString(TPdfToken.PatternPrefix) + ResourceId.ToString(CultureInfo.InvariantCulture) + " " + PdfNames.GetString(TPdfToken.Commandscn));
		}

		/// <summary>
		/// The content is built before the object starts so the Length entry can give its byte
		/// count; the image object is written only after this object ends, since PDF objects cannot
		/// nest and the resources merely reference it.
		/// </summary>
		public void WritePatternObject(PdfWriter2 aStream, PdfDrawContext aRDic)
		{
			byte[] buf = GetPatternContent();
			aRDic.SetObjectOffset(ObjectNumber, aStream);

			ObjectMarkers.BeginObject(aStream, ObjectNumber);
			PdfSaveState.BeginDictionary(aStream);
			PdfSaveState.WriteEntry(aStream, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.PatternName));
			// In the PDF model, PatternType 1 is a tiling pattern, PaintType 1 a colored one, and
			// TilingType 2 spaces tiles without distortion.
			PdfSaveState.WriteEntry(aStream, TPdfToken.PatternTypeName, Convert.ToString(1));
			PdfSaveState.WriteEntry(aStream, TPdfToken.PaintTypeName, Convert.ToString(1));
			PdfSaveState.WriteEntry(aStream, TPdfToken.TilingTypeName, Convert.ToString(2));

			PdfSaveState.WriteEntry(aStream, TPdfToken.BBoxName, string.Format(CultureInfo.InvariantCulture, "[0 0 {0} {1}]", width, height));

			PdfSaveState.WriteEntry(aStream, TPdfToken.XStepName, PdfFormat.FormatNumber(width));
			PdfSaveState.WriteEntry(aStream, TPdfToken.YStepName, PdfFormat.FormatNumber(height));

			PdfSaveState.WriteEntry(aStream, TPdfToken.MatrixName, PdfFormat.ToString(matrix, true));
			PdfSaveState.WriteEntry(aStream, TPdfToken.LengthName, buf.Length);
			PdfOperators.WriteLine(aStream, PdfNames.GetString(TPdfToken.ResourcesName));
			PdfSaveState.BeginDictionary(aStream);
			PdfOperators.WriteLine(aStream, PdfNames.GetString(TPdfToken.XObjectName));
			PdfSaveState.BeginDictionary(aStream);

			image.WriteReference(aStream, aRDic);
			PdfSaveState.EndDictionary(aStream);
			PdfSaveState.EndDictionary(aStream);
			PdfSaveState.EndDictionary(aStream);
			StreamMarkers.BeginStream(aStream);

			aStream.Write(buf);

			StreamMarkers.EndStream(aStream);
			ObjectMarkers.EndObject(aStream);

			image.WriteObject(aStream, aRDic);
		}


		/// <summary>
		/// An object that is not an ImagePattern is ordered by comparing type GUIDs; otherwise
		/// matrix entries decide in order, and the image breaks ties. The other matrix must be at
		/// least as long as this one.
		/// </summary>
		public int CompareTo(object o)
		{
			ImagePattern x = o as ImagePattern;

			if (x == null) return o.GetType().GUID.CompareTo(this.GetType().GUID);

			for (int i = 0; i < matrix.Length; i++)
			{
				int res = matrix[i].CompareTo(x.matrix[i]);
				if (res != 0) return res;
			}

			return image.CompareTo(x.image);
		}

		/// <summary>
		/// The cm operator scales the unit square to the image size before Do draws it; a 100 by 50
		/// image gives "100 0 0 50 0 0 cm". The image prefix plus 0 must match the name listed in
		/// the XObject resources.
		/// </summary>
		private byte[] GetPatternContent()
		{
			string s = String.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5} cm", width, 0, 0, height, 0, 0);

			s += " " + PdfNames.GetString(TPdfToken.ImgPrefix) + "0" + " " + PdfNames.GetString(TPdfToken.CommandDo);
			return Encoding.UTF8.GetBytes(s);
		}
	}
}
