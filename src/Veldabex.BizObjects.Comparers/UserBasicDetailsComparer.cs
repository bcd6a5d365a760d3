/*
 * Provides one shared comparer that treats two UserBasicDetails as equal when they have the same
 * runtime type and the same UserId, ignoring every other field. This lets a dictionary key on
 * users, as GetManagerUsers does with managers.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using Veldabex.Core.DTO;
using static WELRODOR.Utils.ValueEquality;
using static WELRODOR.Utils.HashUtilities;


namespace Veldabex.BizObjects.Comparers
{
    [ComVisible(true)]
    public static class UserBasicDetailsComparer
    {
        private static readonly IEqualityComparer<UserBasicDetails> UserIdComparerInstance =
            new UserBasicDetailsUserIdComparer();

        public static IEqualityComparer<UserBasicDetails> UserIdComparer => UserIdComparerInstance;

        private sealed class UserBasicDetailsUserIdComparer : IEqualityComparer<UserBasicDetails>
        {
            public bool Equals(UserBasicDetails x, UserBasicDetails y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                if (x.GetType() != y.GetType()) return false;
                return AreNullableIntsEqual(x.UserId, y.UserId);
            }

            public int GetHashCode(UserBasicDetails obj)
            {
                // Hashes UserId alone, matching Equals, so two details objects with different
                // names but the same id fall into the same bucket.
                return CombineHashCodes(
                    obj.UserId
                );
            }
        }
    }
}
