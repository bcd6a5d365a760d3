using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core.Enums;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects
{

    /// <summary>
    /// This interface defines the models and functions to access data sources containing User-TargetGroup relations
    /// </summary>
    [ComVisibleAttribute(true)]
    public interface IUserTargetGroupImportDataSource
    {
        /// <summary>
        /// Returns all users assigned to target groups by their user names
        /// </summary>
        /// <param name="mandatorId"></param>
        /// <param name="userNames"></param>
        /// <returns></returns>
        List<UserTargetGroupDbRecord> GetUsersAndTargetGroupsByUserName(Guid mandatorId, List<string> userNames, int? defaultForLibrary = 0);

        /// <summary>
        /// Returns all target groups for the current mandator
        /// </summary>
        /// <param name="mandatorId"></param>
        /// <returns></returns>
        List<MiniTargetGroupRecord> GetTargetGroupListForMandator(Guid mandatorId, int? defaultForLibrary = null);

        /// <summary>
        /// Removes the user from a target group
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="targetGroupId"></param>
        void RemoveUserFromTargetGroup(int userId, int targetGroupId, TgAssignmentType removingType, int? removingExecutedBy);

        /// <summary>
        /// Creates a new Target Group
        /// </summary>
        /// <param name="targetGroupTitle"></param>
        /// <param name="mandatorId"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        void CreateTargetGroup(string targetGroupTitle, Guid mandatorId, int ownerId);

        /// <summary>
        /// Assigns the user to the target group
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="targetGroupId"></param>
        void AssignUserToTargetGroup(int userId, int targetGroupId, TgAssignmentType addingType, int? addingExecutedBy);

    }
}
