using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.VoluntaryOverride
{
    /// <summary>what a voluntary override (a user expiring his own passed item to do it again) reads and changes</summary>
    [ComVisible(true)]
    public interface IVoluntaryOverrideData
    {
        void ExpireItem(int userId, Guid itemId);
        bool DoesScormSessionExist(int userId, Guid itemId, out List<string> themesWithSessions);
        bool LockUserItem(int userId, params Guid[] itemIds);
        bool UnlockUserItem(int userId, params Guid[] itemIds);
        List<Guid> GetExpirableModuleItems(Guid moduleId, int userId);
    }
}
