/*
 * An exception that carries a SCORM 1.2 error code. Its constructor is private, so instances come
 * only from the internal MakeException factories. The one-argument factory takes its message from
 * GetErrorString, so the message is the standard description of the code, while the two-argument
 * one lets the caller give its own text.
 */
using System;

namespace Veldabex.Scorm
{
	/// <summary>
	/// Errore SCORM 1.2 con il suo codice
	/// </summary>
	public class ScormError : Exception
	{
		// Codice di errore SCORM 1.2
		public int Code { get; private set; }

		private ScormError(int iCode, string strMessage) : base(strMessage)
		{
			Code = iCode;
		}

		internal static ScormError MakeException(int iCode)
		{
			return MakeException(iCode, GetErrorString(iCode));
		}

		internal static ScormError MakeException(int iCode, string strMessage)
		{
			return new ScormError(iCode, strMessage);
		}

		// Descrizione standard del codice di errore SCORM 1.2
		public static string GetErrorString(int iCode)
		{
			switch (iCode)
			{
				case 0: return "No error";
				case 101: return "General exception";
				case 201: return "Invalid argument error";
				case 202: return "Element cannot have children";
				case 203: return "Element not an array - cannot have count";
				case 301: return "Not initialized";
				case 401: return "Not implemented error";
				case 402: return "Invalid set value, element is a keyword";
				case 403: return "Element is read only";
				case 404: return "Element is write only";
				case 405: return "Incorrect data type";
				// Any code outside the listed set, for example 999, gets "Unknown error" rather
				// than throwing.
				default: return "Unknown error";
			}
		}
	}
}
