using System;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// A link of the content management (sp_GetLinksWithUser).
    /// </summary>
    [Serializable]
    public class LinkModel : ItemModel
    {
    }

    /// <summary>
    /// What a link tag leads to, and whether the user may open it (sp_GetLinkDetailsByTag).
    /// </summary>
    [Serializable]
    public class LinkDetails
    {
        public bool IsAccessible { get; set; }
        public Guid LinkedObjectId { get; set; }
        public Veldabex.Core.Enums.LinkedObjectType LinkedObjectType { get; set; }
        public bool IsLinkGenerated { get; set; }
        public bool IsInfoLinkGenerated { get; set; }
        public bool IsEduCatalogItemAndUnassigned { get; set; }
    }
}
