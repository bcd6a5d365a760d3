using System;
using System.Collections.Generic;
using Veldabex.Core.Enums;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>A video of the content management.</summary>
    [Serializable]
    public class VideoModel : ItemModel
    {
        public VideoPlatformType? PlatformTypeInfo { get; set; }
        public string EmbeddingCode { get; set; }
        public int ThresholdPercent { get; set; }
        public int DurationSeconds { get; set; }
        public string LearningObjective { get; set; }
        public string CustomPropertiesJson { get; set; }
    }

    /// <summary>A document of the content management.</summary>
    [Serializable]
    public class DocumentModel : ItemModel
    {
    }

    /// <summary>A theme (web based training) of the content management.</summary>
    [Serializable]
    public class ThemeModel : ItemModel
    {
    }

    /// <summary>An entry of the library or the documents.</summary>
    [Serializable]
    public class LibraryEntryModel
    {
        public string Title { get; set; }
        public string TitleForLearners { get; set; }
        public string Href { get; set; }
        public string Description { get; set; }
        public Guid? SelectedTopicId { get; set; }
        public Guid? SelectedMediaId { get; set; }
        public int? LanguageId { get; set; }
        public List<int> AssignedTargetGroupIDsDst { get; set; } = new List<int>();
    }
}
