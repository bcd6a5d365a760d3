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

	/// <summary>The line end of text files written here.</summary>
	internal static string GetNewLine()
	{
		return Environment.NewLine;
	}
}
