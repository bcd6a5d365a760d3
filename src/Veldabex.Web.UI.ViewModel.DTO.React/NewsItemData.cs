using System;

namespace Veldabex.Web.UI.ViewModel.DTO.React
{
    /// <summary>A news item of a tile of the learner desktop (sp_TileNews).</summary>
    [Serializable]
    public class NewsItemData
    {
        public string id { get; set; }
        public string titleForLearner { get; set; }
        public DateTime? startdate { get; set; }
        public string info { get; set; }
        public Guid? foto_file_id { get; set; }
        public string link { get; set; }
        public string localizedDate { get; set; }
        public string imageSource { get; set; }
    }

    /// <summary>The component of the learner desktop the news are shown in.</summary>
    public enum NewsComponentType
    {
        Tile
    }
}
