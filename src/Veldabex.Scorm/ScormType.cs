using System;

namespace Veldabex.Scorm
{
	/// <summary>
	/// Tipo di una variabile SCORM
	/// </summary>
	internal class ScormType
	{
		// Restituisce il valore del parametro {strParam=valore} contenuto nel nome, altrimenti null
		internal static string GetParameterValue(string strName, string strParam)
		{
			string strStart = "{" + strParam + "=";
			int index = strName.IndexOf(strStart);

			if (index == -1)
				return null;

			index += strStart.Length;
			int iEnd = strName.IndexOf("}", index);

			if (iEnd == -1)
				return null;

			return strName.Substring(index, iEnd - index);
		}
	}
}
