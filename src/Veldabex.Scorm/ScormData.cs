/*
 * Holds a course ID and an SCO reference ID and answers reads of a small fixed set of computed
 * SCORM variables. GetValue hands the requested name to CreateValue, which drops any ".{...}"
 * parameter suffix to pick a ScormValue subclass and passes along the full name and this
 * ScormData. It then reads that object's Value, which checks the read through the variable and
 * fills itself on first access.
 */
using System;

namespace Veldabex.Scorm
{
	/// <summary>
	/// Dati SCORM di uno SCO: tema (corso) e identificativo dello SCO nella struttura del tema
	/// </summary>
	public class ScormData
	{
		private Guid _guidCourseID = Guid.Empty;
		private string _strRefID = null;

		public ScormData(Guid guidCourseID, string strRefID)
		{
			_guidCourseID = guidCourseID;
			_strRefID = strRefID;
		}

		public Guid CourseID
		{
			get { return _guidCourseID; }
		}

		public string RefID
		{
			get { return _strRefID; }
		}

		// Restituisce il valore di una variabile calcolata dal database
		public string GetValue(string strSCORMVarName)
		{
			return CreateValue(strSCORMVarName).Value;
		}

		private ScormValue CreateValue(string strSCORMVarName)
		{
			string strVarName = strSCORMVarName;
			// A name like "X.{param=...}" is cut at ".{" so the switch sees only the bare variable
			// name, while the untrimmed name still becomes the value's Name.
			int index = strVarName.IndexOf(".{");
			if (index != -1)
				strVarName = strVarName.Substring(0, index);

			ScormVariable oVar = new ScormVariable(null, strVarName, Guid.Empty, -1, true, true, false, true, Guid.Empty, null);

			switch (strVarName)
			{
				case ScormVariable.CMI_INS_SCO_COUNT:
					return new ScormValueScoCount(this, oVar, strSCORMVarName);
				case ScormVariable.CMI_INS_SCO_POSITION:
					return new ScormValueScoPosition(this, oVar, strSCORMVarName);
				case ScormVariable.CMI_INS_NAV_REQUESTVALID_CHOICE:
					// The last argument, 0, 1 or 2, is the only thing that tells the three
					// navigation-request variables apart inside ScormValueRequestValid.
					return new ScormValueRequestValid(this, oVar, strSCORMVarName, 0);
				case ScormVariable.CMI_INS_NAV_REQUESTVALID_CONTINUE:
					return new ScormValueRequestValid(this, oVar, strSCORMVarName, 1);
				case ScormVariable.CMI_INS_NAV_REQUESTVALID_PREVIOUS:
					return new ScormValueRequestValid(this, oVar, strSCORMVarName, 2);
				default:
					// Any name outside these five cases, after trimming, ends here with the
					// exception ScormError.MakeException builds for 401.
					throw ScormError.MakeException(401);
			}
		}
	}
}
