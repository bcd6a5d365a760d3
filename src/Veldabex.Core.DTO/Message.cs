using System.Runtime.InteropServices;

namespace Veldabex.Core.DTO
{
    /// <summary>a message (news, announcement) as sp_GetMessageNonLocalized and sp_UpdateMessage return it</summary>
    [ComVisible(true)]
    public class Message
    {
    }
}
