using System;
using System.Collections.Generic;
using Microsoft.Graph;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Compares Teams chat members when the wanted membership is diffed against the chat's:
    /// by Azure AD user id, or by e-mail address for members without one. Both ignore case.
    /// </summary>
    public static class ChatMemberComparer
    {
        public static readonly IEqualityComparer<AadUserConversationMember> UserIdComparer =
            new KeyComparer(member => member.UserId);

        public static readonly IEqualityComparer<AadUserConversationMember> EmailComparer =
            new KeyComparer(member => member.Email);

        private sealed class KeyComparer : IEqualityComparer<AadUserConversationMember>
        {
            private readonly Func<AadUserConversationMember, string> _key;

            public KeyComparer(Func<AadUserConversationMember, string> key)
            {
                _key = key;
            }

            public bool Equals(AadUserConversationMember x, AadUserConversationMember y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                return string.Equals(_key(x) ?? string.Empty, _key(y) ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(AadUserConversationMember obj)
            {
                return obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(_key(obj) ?? string.Empty);
            }
        }
    }
}
