using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>a user and a target group he is assigned to, as the target group import reads them</summary>
    [ComVisible(true)]
    public class UserTargetGroupDbRecord
    {
        /// <summary>
        /// UserId and UserName are required for every record. TargetGroupId is nullable, so a
        /// record can carry a user without a target group.
        /// </summary>
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int? TargetGroupId { get; set; }
    }

    /// <summary>a target group of a mandator by id and title</summary>
    [ComVisible(true)]
    public class MiniTargetGroupRecord
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }
}
