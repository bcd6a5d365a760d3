using System;

namespace Veldabex.Scorm
{
	/// <summary>
	/// Valore di una variabile SCORM: letto alla prima richiesta con Read()
	/// </summary>
	internal abstract class ScormValue
	{
		protected string _strValue = null;
		private ScormData _oData = null;
		private ScormVariable _oVar = null;
		private string _strName = null;

		internal ScormValue(
			ScormData oData,
			ScormVariable oVar,
			string strSCORMVarName)
		{
			_oData = oData;
			_oVar = oVar;
			_strName = strSCORMVarName;
		}

		internal ScormData Data
		{
			get { return _oData; }
		}

		// Nome completo richiesto dallo SCO, con gli eventuali parametri
		internal string Name
		{
			get { return _strName; }
		}

		internal string Value
		{
			get
			{
				if (_strValue == null)
				{
					_oVar.ValidateRead();
					Read();
				}
				return _strValue;
			}
		}

		internal abstract void Read();
	}
}
