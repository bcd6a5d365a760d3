using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.VoluntaryOverride
{
    /// <summary>what a voluntary override (a user expiring his own passed item to do it again) reads and changes</summary>
    [ComVisible(true)]
    public interface IVoluntaryOverrideData
    {
        VoluntaryOverrideTrigger TriggerForVoluntaryOverride(int userId, Guid itemId);
        void ExpireItem(int userId, Guid itemId);
        bool DoesScormSessionExist(int userId, Guid itemId, out List<string> themesWithSessions);
        /// <summary>
        /// Takes several items in one call; VoluntaryOverrideManager reads false as "already locked
        /// for this user".
        /// </summary>
        bool LockUserItem(int userId, params Guid[] itemIds);
        bool UnlockUserItem(int userId, params Guid[] itemIds);
        /// <summary>
        /// Returns the item ids of the module that this user may expire.
        /// </summary>
        List<Guid> GetExpirableModuleItems(Guid moduleId, int userId);
    }
}

namespace Veldabex.BizObjects.VoluntaryOverride
{
    /// <summary>whether a user may expire his status of an item himself (the value of fn_GetVoluntaryOverrideTrigger)</summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum VoluntaryOverrideTrigger
    {
        /// <summary>
        /// Only None is declared, but an enum variable can still hold any other integer the
        /// function returns.
        /// </summary>
        None = 0
    }
}
