/*
 * COM-visible storage contract for three kinds of qualification data: the qualification itself,
 * its assigned items and its target groups. Each kind has a matching pair of methods to create and
 * remove a temporary version.
 */
using System;
using System.Runtime.InteropServices;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Defines how to interact with storage of Qualifications 
    /// </summary>
    [ComVisible(true)]
    public interface IQualificationData
    {
        /// <summary>
        /// Only this read takes a user and an optional version; the assigned-item and target-group
        /// reads take just the id.
        /// </summary>
        Qualification GetQualification(Guid id,IAppUser appUser, int? version);

        Result<Qualification> CreateTempVersion(Qualification qualification);

        bool RemoveTempVersion(Guid id, int version);

        QualificationItems GetQualificationAssignedItems(Guid id);

        Result<QualificationItems> CreateAssignedItemsTempVersion(QualificationItems qualificationItems);

        bool RemoveAssignedItemsTempVersion(Guid id, int version);

        QualificationTargetGroups GetQualificationTargetGroups(Guid id);

        Result<QualificationTargetGroups> CreateTargetGroupsTempVersion(QualificationTargetGroups qualificationTargetGroups);

        bool RemoveTargetGroupsTempVersion(Guid id, int version);

    }
}
