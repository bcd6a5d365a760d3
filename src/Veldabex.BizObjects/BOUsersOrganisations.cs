/*
 * Loads the organisation unit positions assigned to a user with Dapper, which maps each returned
 * row by column name onto OrgUnitPosition.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using Dapper;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the organisation units of the users</summary>
    [ComVisible(true)]
    public class BOUsersOrganisations
    {
        /// <returns>the organisation units the user is assigned to (sp_GetUserAssignedOrgUnitsPositions)</returns>
        public static List<OrgUnitPosition> GetUserAssignedOrgUnitsPositions(int userId)
        {
            using (var connection = Database.CreateConnection())
            {
                // The connection is opened explicitly before the query runs.
                connection.Open();
                // The anonymous object supplies the parameter userId, and ToList materialises the
                // rows before the using block disposes the connection.
                return connection.Query<OrgUnitPosition>("sp_GetUserAssignedOrgUnitsPositions", new { userId },
                    commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList();
            }
        }
    }
}
