using System;
using System.Globalization;

/// <summary>
/// Parsing and enum helpers that behave the same on every runtime the code was written for.
/// </summary>
internal static class RuntimeCompat
{
	/// <summary>
	/// Reads a number written in the culture given. False when the text isn't one.
	/// </summary>
	internal static bool TryParseNumber(string text, IFormatProvider culture, out double result)
	{
		return Double.TryParse(text, NumberStyles.Any, culture, out result);
	}

	/// <summary>
	/// Reads a date or time written in the current culture. False when the text isn't one.
	/// </summary>
	internal static bool TryParseDate(string text, out DateTime result)
	{
		return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);
	}

	internal static Array GetEnumValues(Type enumType)
	{
		return Enum.GetValues(enumType);
	}

	internal static string GetEnumName(Type enumType, object value)
	{
		return Enum.GetName(enumType, value);
	}

	/// <summary>An OLE currency value (an integer of 1/10000 units) as a decimal.</summary>
	internal static decimal ToDecimalFromCurrency(long value)
	{
		return decimal.FromOACurrency(value);
	}

	/// <summary>Reads an integer written without culture. False when the text isn't one.</summary>
	internal static bool TryParseInt(string text, out int result)
	{
		return Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
	}

	internal static bool TryParseLong(string text, out long result)
	{
		return Int64.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
	}

	/// <summary>Reads an integer written in hexadecimal without culture.</summary>
	internal static int ParseHexInt(string text)
	{
		return Int32.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
	}

	/// <summary>A buffer of the size given with the MD5 hash of data written at offset.</summary>
	internal static byte[] ComputeHashAt(byte[] data, int size, int offset)
	{
		byte[] result = new byte[size];
		using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
		{
			md5.ComputeHash(data).CopyTo(result, offset);
		}
		return result;
	}

	/// <summary>The line end of text files written here.</summary>
	internal static string GetNewLine()
	{
		return Environment.NewLine;
	}
}
