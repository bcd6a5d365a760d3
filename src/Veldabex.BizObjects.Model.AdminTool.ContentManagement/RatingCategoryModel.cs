using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>a rating category as the admin tool creates and edits it</summary>
    [ComVisible(true)]
    public class RatingCategoryModel
    {
        /// <summary>
        /// Guid.Empty until an id is set.
        /// </summary>
        public Guid Id { get; set; }
    }
}
