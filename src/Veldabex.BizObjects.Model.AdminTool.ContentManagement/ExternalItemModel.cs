using System;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>an external item (a learning content held outside the platform) as the admin tool edits it</summary>
    [Serializable]
    public class ExternalItemModel : ItemModel
    {
        /// <summary>
        /// both dates are optional, null when not set.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string LearningTarget { get; set; }
        public string Organizer { get; set; }
        public string CourseUnits { get; set; }
        public string Location { get; set; }

        /// <summary>after saving: the model as it is now counts as unchanged</summary>
        public void ResetChanges()
        {
            InitPageData(null, false);
        }
    }
}
