/*
 * Implements IVoluntaryOverrideData by forwarding each call unchanged to static business-object
 * methods, so code such as the long-term override operation can work against the interface rather
 * than those static classes.
 */
using Veldabex.Core.Enums;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.VoluntaryOverride {
	[ComVisible(true)]
	public class VoluntaryOverrideDataShim : IVoluntaryOverrideData {
		public VoluntaryOverrideTrigger TriggerForVoluntaryOverride(int userId, Guid itemId) {
			return BOExpiredItems.TriggerForVoluntaryOverride(userId, itemId);
		}

		public void ExpireItem(int userId, Guid itemId) {
			// Passes userId in two argument positions and tags the status change with the
			// voluntary-override reason.
			BOExpiredItems.ExpireModuleItem(userId, itemId, BOExpiredItems.ExpirationAction.Expire, true, userId, StatusChangeReasons.VoluntaryOverrideOperation);
		}

		/// <summary>
		/// themesWithSessions is filled by the called method, not here.
		/// </summary>
		public bool DoesScormSessionExist(int userId, Guid itemId, out List<string> themesWithSessions) {
			return BOScormData.DoesScormSessionExistForUserAndItem(userId, itemId, out themesWithSessions);
		}

		public bool LockUserItem(int userId, params Guid[] itemIds) {
			return BOItems.LockUserItem(userId, itemIds);
		}

		public bool UnlockUserItem(int userId, params Guid[] itemIds) {
			return BOItems.UnlockUserItem(userId, itemIds);
		}

    public List<Guid> GetExpirableModuleItems(Guid moduleId, int userId) {
      return BOModules.GetExpirableModuleItems(moduleId, userId);
    }
	}
}
