/*
 * Names each item type with an explicit number, so the values stay fixed even if members are
 * reordered; All takes 0 and UnknownScorable takes 13.
 */
using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>types of the items (learning contents) of tblItems.itemType_id</summary>
    [ComVisible(true)]
    public enum ItemType
    {
        All = 0,
        Test = 1,
        Document = 2,
        Theme = 3,
        Forum = 4,
        DataExchangeArea = 5,
        Training = 6,
        TrainingTitle = 7,
        Module = 8,
        Poll = 9,
        Video = 10,
        EduOffer = 11,
        Feedback = 12,
        UnknownScorable = 13
    }
}
