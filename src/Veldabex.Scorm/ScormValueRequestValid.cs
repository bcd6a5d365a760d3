/*
 * Sets _strValue to "true" or "false" by calling the stored procedure sp_ScormRequestValid with
 * the course ID, an identifier and _mode. A nonzero return from GetDataSetRows means true. Mode 0
 * takes the identifier from the "target" parameter found for this Name; any other mode uses
 * Data.RefID.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace Veldabex.Scorm
{
	/// <summary>
	/// Valore per flag di navigabilità
	/// </summary>
	internal class ScormValueRequestValid : ScormValue
	{
		private int _mode = 0;

		internal ScormValueRequestValid(
			ScormData oData,
			ScormVariable oVar,
			string strSCORMVarName,
			int mode) : base(oData, oVar, strSCORMVarName)
		{
			_mode = mode;
		}


		internal override void Read()
		{
			Veldabex.DataAccess.DbAccess db = new Veldabex.DataAccess.DbAccess();
			DataSet ds = new DataSet();

			try
			{
				List<SqlParameter> par = new List<SqlParameter>();
				par.Add(new SqlParameter("@theme_id", Data.CourseID));

				if (_mode == 0)
				//Cerco il parametro identificativo target tra i parametri della FindType
				{
					string strTarget = ScormType.GetParameterValue(this.Name, "target");

					// With no target the flag is "false" and no query runs, but the finally block
					// still closes the connection.
					if (strTarget == null) //se non c'è il target devo restituire sempre false
					{
						_strValue = "false";
						return;
					}

					par.Add(new SqlParameter("@identifier", strTarget));
				}
				else
				{
					par.Add(new SqlParameter("@identifier", Data.RefID));
				}


				par.Add(new SqlParameter("@mode", _mode));

				// Only the returned count decides the flag; the rows in the DataSet are never
				// read.
				int nRet = db.GetDataSetRows(out ds, "sp_ScormRequestValid", par);

				if (nRet != 0)
				{
					_strValue = "true";
				}
				else
				{
					_strValue = "false";
				}
			}
			finally
			{
				// ds is reassigned through the out parameter, so it is checked for null before
				// Dispose.
				if (ds != null) ds.Dispose();
				db.CloseConnection();
			}
		}
	}
}
