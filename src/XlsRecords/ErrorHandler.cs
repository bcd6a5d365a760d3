using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	/// <summary>
	/// Raises the errors of the xls/xlsx engine.
	/// </summary>
	internal static class ErrorHandler
	{
		internal static string GetString(XlsErr err, params object[] args)
		{
			return FlxMessages.MessageFromName(err.ToString(), args);
		}

		internal static void ThrowException(XlsErr err, params object[] args)
		{
			throw new FlexCelException(GetString(err, args));
		}
	}
}
