/*
 * Sets _strValue to the number of tblThemeStructures rows for the current course, minus one, as a
 * string. For example, 5 structure rows give "4" and no rows give "-1". Any failure is rethrown as
 * SCORM error 101 with the original message, and the command and connection are released in
 * finally.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Web;

using Veldabex.DataAccess;

namespace Veldabex.Scorm
{
	/// <summary>
	/// Gestisce la proprietà sco_count
	/// </summary>
	internal class ScormValueScoCount : ScormValue
	{
		internal ScormValueScoCount(
			ScormData oData,
			ScormVariable oVar,
			string strSCORMVarName) : base(oData, oVar, strSCORMVarName) { }

		internal override void Read()
		{
			SqlConnection oCon = Database.CreateConnection();
			SqlCommand oCmd = null;

			try
			{
				oCon.Open();

				oCmd = new SqlCommand(
				"select count(*)-1 as scoCount"+
				" from tblThemeStructures"+
				" where tblThemeStructures.theme_id=@theme_id", oCon);

				oCmd.CommandType = CommandType.Text;
				oCmd.Parameters.Add(new SqlParameter("@theme_id", SqlDbType.UniqueIdentifier));
				oCmd.Parameters["@theme_id"].Value = Data.CourseID;

				// count(*) yields an int, so this cast from ExecuteScalar matches the result type.
				int iScoCount = (int)oCmd.ExecuteScalar();
				_strValue = iScoCount.ToString();
			}
			catch (Exception e)
			{
				throw ScormError.MakeException(101, "Error get sco count: " + e.Message);
			}
			finally
			{
				if (oCmd != null) oCmd.Dispose();
				if (oCon != null) oCon.Close();
			}
		}
	}
}
