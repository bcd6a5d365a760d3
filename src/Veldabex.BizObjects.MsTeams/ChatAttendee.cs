using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Graph;

namespace Veldabex.BizObjects.MsTeams
{
    /// <summary>a member of a Teams chat of the platform: the platform user and his Azure AD account</summary>
    [ComVisible(true)]
    public class ChatAttendee
    {
        public int? VeldabexId { get; set; }
        public Guid? AzureAdId { get; set; }
        public string UserPrincipalName { get; set; }
        public bool IsOwner { get; set; }

        /// <returns>the member as Microsoft Graph adds it to a chat (bound by Azure AD id, else by user principal name)</returns>
        public AadUserConversationMember GetChatParticipantInfo()
        {
            // The Azure AD id wins. For example, an id gives users('<guid>'), and without one the
            // user principal name is used, as in users('<upn>').
            string user = AzureAdId.HasValue ? AzureAdId.Value.ToString() : UserPrincipalName;
            return new AadUserConversationMember
            {
                UserId = AzureAdId?.ToString(),
                Email = UserPrincipalName,
                Roles = IsOwner ? new List<string> { "owner" } : new List<string>(),
                AdditionalData = new Dictionary<string, object> { { "user@odata.bind", string.Format("https://graph.microsoft.com/v1.0/users('{0}')", user) } }
            };
        }
    }
}
