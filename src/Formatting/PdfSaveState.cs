using System.Globalization;
using System.Text;
using FlexCel.Pdf;

namespace Formatting
{
	/// <summary>
	/// Base of the objects that write themselves as PDF dictionaries, with the helpers that write the entries.
	/// </summary>
	internal class PdfSaveState
	{
		internal static void BeginDictionary(PdfWriter2 writer)
		{
			PdfOperators.WriteLine(writer, "<<");
		}

		internal static void EndDictionary(PdfWriter2 writer)
		{
			PdfOperators.WriteLine(writer, ">>");
		}

		internal static void WriteEntry(PdfWriter2 writer, TPdfToken key, string value)
		{
			PdfOperators.WriteLine(writer, PdfNames.GetString(key) + " " + value);
		}

		internal static void WriteEntry(PdfWriter2 writer, TPdfToken key, int value)
		{
			WriteEntry(writer, key, value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Writes a text string: literal when it is ASCII, else UTF-16BE with its byte order mark.
		/// </summary>
		internal static void WriteTextEntry(PdfWriter2 writer, TPdfToken key, string text)
		{
			WriteEntry(writer, key, TextString(text));
		}

		internal static string TextString(string text)
		{
			StringBuilder sb = new StringBuilder();
			bool ascii = true;
			foreach (char c in text) if (c > 126) ascii = false;
			if (!ascii)
			{
				sb.Append("<FEFF");
				foreach (char c in text) sb.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
				return sb.Append(">").ToString();
			}
			sb.Append("(");
			foreach (char c in text)
			{
				if (c == '(' || c == ')' || c == '\\') sb.Append('\\');
				if (c == '\r') { sb.Append("\\r"); continue; }
				if (c == '\n') { sb.Append("\\n"); continue; }
				sb.Append(c);
			}
			return sb.Append(")").ToString();
		}
	}

	/// <summary>
	/// Writes the start and end of indirect objects and references to them.
	/// </summary>
	internal static class ObjectMarkers
	{
		internal static void BeginObject(PdfWriter2 writer, int objectNumber)
		{
			PdfOperators.WriteLine(writer, objectNumber.ToString(CultureInfo.InvariantCulture) + " 0 obj");
		}

		internal static void EndObject(PdfWriter2 writer)
		{
			PdfOperators.WriteLine(writer, "endobj");
		}

		internal static string GetReference(int objectNumber)
		{
			return objectNumber.ToString(CultureInfo.InvariantCulture) + " 0 R";
		}

		internal static void WriteReference(PdfWriter2 writer, int objectNumber)
		{
			PdfOperators.WriteLine(writer, GetReference(objectNumber));
		}
	}

	/// <summary>
	/// Writes operators and other text to the PDF stream.
	/// </summary>
	internal static class PdfOperators
	{
		internal static void Write(PdfWriter2 writer, string s)
		{
			writer.Write(s);
		}

		internal static void WriteLine(PdfWriter2 writer, string s)
		{
			writer.Write(s + "\n");
		}
	}

	/// <summary>
	/// Writes the start and end of PDF streams.
	/// </summary>
	internal static class StreamMarkers
	{
		internal static void WriteFilter(PdfWriter2 writer)
		{
			PdfOperators.WriteLine(writer, "/Filter /FlateDecode");
		}

		internal static void BeginStream(PdfWriter2 writer)
		{
			PdfOperators.WriteLine(writer, "stream");
		}

		internal static void BeginStream(PdfWriter2 writer, int lengthObjectNumber, bool compress)
		{
			BeginStream(writer, lengthObjectNumber, compress, -1);
		}

		/// <summary>
		/// Writes the dictionary of a stream whose length is written later in object lengthObjectNumber. length1 is the
		/// uncompressed length of an embedded font file, or -1.
		/// </summary>
		internal static void BeginStream(PdfWriter2 writer, int lengthObjectNumber, bool compress, int length1)
		{
			PdfSaveState.BeginDictionary(writer);
			PdfSaveState.WriteEntry(writer, TPdfToken.LengthName, ObjectMarkers.GetReference(lengthObjectNumber));
			if (length1 >= 0) PdfOperators.WriteLine(writer, "/Length1 " + length1.ToString(CultureInfo.InvariantCulture));
			if (compress) WriteFilter(writer);
			PdfSaveState.EndDictionary(writer);
			BeginStream(writer);
		}

		internal static void EndStream(PdfWriter2 writer)
		{
			PdfOperators.WriteLine(writer, "\nendstream");
		}
	}
}
