/*
 * Supplies two shared equality comparers for Microsoft Graph AAD chat members: one keyed on
 * UserId, one on Email, both compared ordinally ignoring case. Each is a MemberComparer that pairs
 * a key selector with a string comparer, so the same Equals and GetHashCode logic serves both
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Graph;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>the same chat member by Azure AD user id, or by e-mail (user principal name, any case)</summary>
    [ComVisible(true)]
    public static class ChatMemberComparer
    {
        public static IEqualityComparer<AadUserConversationMember> UserIdComparer { get; } = new MemberComparer(member => member.UserId, StringComparer.OrdinalIgnoreCase);

        public static IEqualityComparer<AadUserConversationMember> EmailComparer { get; } = new MemberComparer(member => member.Email, StringComparer.OrdinalIgnoreCase);

        private sealed class MemberComparer : IEqualityComparer<AadUserConversationMember>
        {
            private readonly Func<AadUserConversationMember, string> _key;
            private readonly StringComparer _comparer;

            public MemberComparer(Func<AadUserConversationMember, string> key, StringComparer comparer)
            {
                _key = key;
                _comparer = comparer;
            }

            public bool Equals(AadUserConversationMember x, AadUserConversationMember y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                string keyX = _key(x), keyY = _key(y);
                // A null or empty key never matches, even another empty key, so members without an
                // id or mail are never treated as duplicates. Only the same reference, caught
                // above, still counts as equal.
                return !string.IsNullOrEmpty(keyX) && _comparer.Equals(keyX, keyY);
            }

            public int GetHashCode(AadUserConversationMember obj)
            {
                string key = _key(obj);
                // Every keyless member hashes to 0. This stays consistent with Equals, which only
                // needs equal members to share a hash.
                return string.IsNullOrEmpty(key) ? 0 : _comparer.GetHashCode(key);
            }
        }
    }
}
