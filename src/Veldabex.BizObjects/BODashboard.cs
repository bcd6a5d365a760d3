/*
 * Stores and finds each user's dashboard layout as an XML file of class DashBoardXml through
 * BOFiles, and runs the stored procedures that fill dashboard tiles. LoadDashBoard finds the
 * stored file id, and SaveDashBoard writes the binaries under that id or a new one.
 * ReadTileContent adds badge, total and record-limit parameters to a caller's procedure call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Web;
using Veldabex.BizObjects.Constants;
using Veldabex.ConfigurationSections;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public class BODashBoard
    {
        public const string FILENAME = "DashBoard.xml";
        const string MIMETYPE = "text/xml";

        /// <summary>
        /// This gets the id of the user's stored dashboard file.
        /// </summary>
        /// <returns></returns>
        public static Guid LoadDashBoard(AppUser user)
        {
            Guid id = Guid.Empty;
            int totalRecords = 0;
            // Requests page 0 with one record of the user's DashBoardXml files, so only the first
            // match is used; Guid.Empty is returned when none exists.
            DataTable dt = BOFiles.GetFilesForMandator(user.MandantId, 0, 1, ref totalRecords, BOFiles.FileClasses.DashBoardXml, user.UserId);
            if(dt!=null && dt.Rows.Count > 0)
            {
                id = WELRODOR.Utils.CommonHelper.GetGuid(dt.Rows[0]["id"]);
            }
            return id;
        }

        /// <summary>
        /// This stores the user's dashboard file, as a new file or over the existing one.
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static Guid SaveDashBoard(Guid? fileId, byte[] binaries, AppUser user)
        {
            // All of the user's DashBoardXml files are deleted first, before either branch below
            // runs.
            BOFiles.DeleteUserFileClasses(user.UserId, BOFiles.FileClasses.DashBoardXml);

            Guid id;
            // A null or Guid.Empty fileId uploads a new file under a fresh Guid; any other id
            // updates that file in place.
            if (!fileId.HasValue || fileId.HasValue && fileId.Value == Guid.Empty)
            {
                id = BOFiles.UploadNewFile(user.MandantId, Guid.NewGuid(), FILENAME, FILENAME, FILENAME, MIMETYPE, BOFiles.FileClasses.DashBoardXml, binaries, String.Empty, user.UserId);
            }
            else
            {
                id = fileId.Value;
                BOFiles.UpdateExistingFile(user.MandantId, id, FILENAME, FILENAME, FILENAME, MIMETYPE, BOFiles.FileClasses.DashBoardXml, binaries, String.Empty, user.UserId);
            }
            return id;
        }

        public static DataSet ReadTileContent(string command, List<SqlParameter> paramList, int maxEntries, out int totalRecords, out int badgeNumber)
        {
            DataSet ds = null;
            badgeNumber = -1;
            totalRecords = maxEntries;

            using (DbAccess dbaccess = new DbAccess())
            {
                var badgeValue = new SqlParameter("@badgeValue", SqlDbType.Int);
                badgeValue.Direction = ParameterDirection.InputOutput;
                paramList.Add(badgeValue);

                var allRecords = new SqlParameter("@totalRecords", SqlDbType.Int);
                allRecords.Direction = ParameterDirection.InputOutput;
                paramList.Add(allRecords);

                paramList.Add(new SqlParameter("@records", maxEntries));

                ds = dbaccess.GetDataSetRows(command, paramList);
                if(badgeValue != null)
                    badgeNumber = Int32.Parse(badgeValue.Value.ToString());
                if(allRecords != null)
                    totalRecords = int.Parse(allRecords.Value.ToString());
                
            }
            return ds;
        }
    }
}
