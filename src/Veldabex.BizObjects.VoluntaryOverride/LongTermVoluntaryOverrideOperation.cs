/*
 * Runs a voluntary override as a long-term operation: Run expires one item for one user, reports
 * the outcome through the feedback delegate, and unlocks the locked items in a finally block
 * whether the expiry succeeded or threw.
 */
using log4net;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.VoluntaryOverride {
	[ComVisible(true)]
	public class LongTermVoluntaryOverrideOperation : LongTermOperationBase {
		readonly IVoluntaryOverrideData _data;
		readonly int _userId;
		readonly Guid _itemId;
		readonly List<Guid> _lockedItemIds;

		static readonly ILog Log = LogManager.GetLogger(typeof(VoluntaryOverrideManager));

		public LongTermVoluntaryOverrideOperation(IVoluntaryOverrideData data, int userId, Guid itemId, List<Guid> lockedItemIds = null) {
			_data = data;
			_userId = userId;
			_itemId = itemId;
			// When no list is given, only the overridden item itself is unlocked afterward.
			_lockedItemIds = lockedItemIds ?? new List<Guid> { itemId };
		}

		public override void Run(LongTermOperationFeedbackDelegate feedback) {
			try {
				_data.ExpireItem(_userId, _itemId);
				feedback(this, true, 100, null, true);
			} catch (Exception e) {
				Log.Error($"Unhandled exception occurred attempting voluntary override for user '{_userId}' and item '{_itemId}'", e);
				// Reports completion with the exception message and a false flag instead of
				// rethrowing, so the caller learns of the failure only through feedback.
				feedback(this, true, 100, e.Message, false);
			} finally {
				_data.UnlockUserItem(_userId, _lockedItemIds.ToArray());
			}
		}
	}
}
