/*
 * Sets _strValue to the zero-based position of the current item (Data.RefID) within the course
 * structure. It counts the course rows whose sortOrder is not greater than that item's sortOrder,
 * then subtracts one. Errors are rethrown as SCORM error 101, and the command and connection are
 * released in finally.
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
	/// Gestisce la proprietà sco_position
	/// </summary>
	internal class ScormValueScoPosition : ScormValue
	{
		internal ScormValueScoPosition(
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
				// For example, with sortOrders 10, 20 and 30 and the current item at 20, two rows
				// are counted, giving 1. If the identifier is not found, the subquery yields NULL,
				// no row matches, and the result is -1.
				oCmd = new SqlCommand(
				"select count(*)-1 as scoPosition" +
				" from tblThemeStructures" +
				" where tblThemeStructures.theme_id=@theme_id" +
				" and tblThemeStructures.sortOrder<=(select tblThemeStructures.sortOrder" +
													" from tblThemeStructures" +
													" where tblThemeStructures.theme_id=@theme_id and tblThemeStructures.identifier=@identifier)", oCon);

				oCmd.CommandType = CommandType.Text;
				oCmd.Parameters.Add(new SqlParameter("@theme_id", SqlDbType.UniqueIdentifier));
				oCmd.Parameters["@theme_id"].Value = Data.CourseID;
				oCmd.Parameters.Add(new SqlParameter("@identifier", SqlDbType.NVarChar));
				oCmd.Parameters["@identifier"].Value = Data.RefID;

				int iScoPosition = (int)oCmd.ExecuteScalar();
				_strValue = iScoPosition.ToString();
			}
			catch (Exception e)
			{
				throw ScormError.MakeException(101, "Error get sco position: " + e.Message);
			}
			finally
			{
				if (oCmd != null) oCmd.Dispose();
				if (oCon != null) oCon.Close();
			}
		}
	}
}
